using System.Collections.Generic;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// One source file of a recorded compiler launch, with the command line that preprocesses it.
    /// </summary>
    public class PreprocessedFileInfo
    {
        public string SourceFileName { get; set; }
        public string PreprocessedFileName { get; set; }
        public string PreprocessorCommandLine { get; set; }
        public string PreprocessorImageLine { get; set; }
        public string WorkingDir { get; set; }
        public int OwnerPID { get; set; }
        public SerializableDictionary<string, string> Environment { get; set; }
        public List<string> IncludeDirs { get; set; }
        /// <summary>
        /// The .pch path of a /Yu launch, else empty.
        /// </summary>
        public string UsePrecompiledHeaderKey { get; set; }
        public CLMonitoringPreprocessor preprocessor { get; set; }
    }
}
