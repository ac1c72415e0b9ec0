using System;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// Carries the result of one monitoring run to MonitoringCompleted handlers.
    /// </summary>
    public class MonitoringCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Both collections are stored as given, not copied.
        /// </summary>
        public MonitoringCompletedEventArgs(List<PreprocessedFileInfo> preprocessedFiles, Dictionary<string, List<string>> precompiledHeaderIncludes)
        {
            PreprocessedFiles = preprocessedFiles;
            PrecompiledHeaderIncludes = precompiledHeaderIncludes;
        }
        /// <summary>
        /// Gets the monitored preprocessed files.
        /// </summary>
        /// <value>The monitored preprocessed files.</value>
        public List<PreprocessedFileInfo> PreprocessedFiles { get; private set; }

        /// <summary>
        /// Gets compilation units paired with the files they compile
        /// </summary>
        /// <value>Pairs preprocessed file and compilation units it is included into.</value>
        public Dictionary<string, List<string>> PrecompiledHeaderIncludes { get; private set; }
    }
}
