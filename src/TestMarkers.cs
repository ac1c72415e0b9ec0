using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix
{
    public class TestMarkers
    {
        /// <summary>
        /// Базовая строка маркера тестирования
        /// </summary>
        public const string CommonTestMarker = "#D118DD8#";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.SolutionAnalysis.EnumHierarchyItemsFlat
        /// </summary>
        public const string EnumHierarchyItemsFlat = CommonTestMarker + "-1 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.SolutionAnalysis.WalkSolutionFolders
        /// </summary>
        public const string WalkSolutionFolders = CommonTestMarker + "-2 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.SolutionAnalysis.NormalizePath
        /// </summary>
        public const string NormalizePath = CommonTestMarker + "-3 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.CLMonitoring.GenerateCompilerCommandLine
        /// </summary>
        public const string GenerateCompilerCommandLine = CommonTestMarker + "-4 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.CLMonitoring.ProcessAnalyzerOutput
        /// </summary>
        public const string ProcessAnalyzerOutput = CommonTestMarker + "-5 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.SolutionFileSplitter.SplitDirectoriesOrFiles
        /// </summary>
        public const string SplitDirectoriesOrFiles = CommonTestMarker + "-6 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.Analysis.NeedExcludeFileByFileAndDirMasks
        /// </summary>
        public const string NeedExcludeFileByFileAndDirMasks = CommonTestMarker + "-7 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.Analysis.VCToolsetIsSupported
        /// </summary>
        public const string VCToolsetIsSupported = CommonTestMarker + "-8 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.CLMonitoring.ProcessFile
        /// </summary>
        public const string ProcessFiles = CommonTestMarker + "-9 ";

        /// <summary>
        /// Маркер для тестирования функции ObmeRix.Integration.CLMonitoring.TransformCommandLine_VCPPtoCLang
        /// </summary>
        public const string TransformCommandLine_VCPPtoCLan = CommonTestMarker + "-10 ";
    }
}
