/*
 * Holds the program's options as public fields that XmlSerializer reads and writes, so each field
 * initializer is also the value used when the XML lacks that element. Paths can be stored relative
 * to a source tree root: TransformPathToRelative prefixes them with SourceTreeRootMarker,
 * TransformPathToAbsolute reverses this, and both pick the root through GetActiveSourceTreeRoot.
 * GenerateLicFile writes the user name and serial to a licence file and skips the write when the
 * file already holds them. MergeFrom overlays fields named in an import file, and Upgrade migrates
 * values saved by older program versions, stamping Version so a later call with the same version
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using BelraVex.ObmeRix.CommonTypes;
using System.Linq;


namespace BelraVex.ObmeRix
{
    public class ApplicationSettings
    {
        public string[] Filters = new string[] { };

        /// <summary>
        /// File name patterns; Upgrade keeps only the ones SettingsUtils.IsMaskPatternSupported
        /// accepts and moves any containing a slash into PathMasks.
        /// </summary>
        public string[] FileMasks =
            new[]
                {
                    "*.tlh",
                    "*.tli"
                };

        /// <summary>
        /// Path fragments written with backslash separators; MergeFrom unions imported entries with
        /// these instead of replacing them.
        /// </summary>
        public string[] PathMasks =
            new[]
                {
                    "\\boost\\",
                    "\\zlib\\",
                    "\\png\\",
                    "\\libpng\\",
                    "\\pnglib\\",
                    "\\freetype\\",
                    "\\ImageMagick\\",
                    "\\jpeglib\\",
                    "\\libxml\\",
                    "\\libxslt\\",
                    "\\tifflib\\",
                    "\\wxWidgets\\",
                    "\\libtiff\\",
                    "\\mesa\\",
                    "\\cximage\\",
                    "\\bzip2-",
                    "\\bzip2\\" 
                };
        
        /// <summary>
        /// Space-separated button names; the 4.60 upgrade step appends one more name to this
        /// string.
        /// </summary>
        public string UncheckedButtons = "toolstrip_L3Warnings toolStripButton_OP toolStripButton_64";

        public bool FalseAlarmsEnabled;
        /// <summary>
        /// Compared with field names in MergeFrom so that this one string field is merged as a set
        /// of codes rather than overwritten; it must stay equal to the field name below.
        /// </summary>
        private const string DisableDetectableErrorsName = "DisableDetectableErrors";
        /// <summary>
        /// Space-separated codes, each followed by a space including the last, because
        /// SettingsUtils.ModifyDetactableErrors looks codes up as "CODE " and restores that
        /// trailing space after every change.
        /// </summary>
        public string DisableDetectableErrors = "V001 V122 V126 V201 V202 V203 V2001 V2002 V2003 V2004 V2005 V2006 V2007 V2008 V2009 V2010 V2011 V2012 V2013 V2501 V2502 V2503 V2504 V2505 V2506 V2507 V2508 V2509 V2510 V2511 V2512 V2513 V2514 V2515 V2516 V2517 V2518 V2519 V2520 V2521 V2522 V2523 V2524 V2525 ";   
        
        public bool EnableSuppressedMessagesInStatistics;
        public bool AutoloadUnrealEngineLog;

        public string UserName                    = string.Empty;
        public string SerialNumber                = string.Empty;

        /// <summary>
        /// Version that last ran Upgrade on these settings; an empty string is treated as 0.0,
        /// which makes every upgrade step run.
        /// </summary>
        public string Version = string.Empty;

        public string InstallDir = string.Empty;

        public SerializableDictionary<AnalyzerType, List<uint>> StatisticsFilter = new SerializableDictionary<AnalyzerType, List<uint>>();

        public bool Disable64BitAnalysis;
        public bool DisableGAAnalysis;
        public bool DisableOPAnalysis;
        public bool DisableGAAnalysisCs;

        public bool PerformPreBuildStep;
        public bool PerformTFVCCheckout;
        public bool AutoSettingsImport;

        public bool NoNoise;
        /// <summary>
        /// Rewritten by Upgrade for settings older than 4.50 and again at or below 6.21.
        /// </summary>
        public PreprocessorOptions Preprocessor;

        public bool UseSolutionDirAsSourceTreeRoot;
        /// <summary>
        /// A const is static, so it is neither serialized nor reached by the instance-field
        /// reflection in MergeFrom.
        /// </summary>
        public const string SourceTreeRootMarker = "|?|";
        
        public bool RemoveIntermediateFiles = true;
        public bool IncrementalAnalysis = true;
        public bool UseSolutionFolderAsInitial = true;
        public bool DisableCSAnalysis = true;
        public bool DisableMISRAAnalysis = true;
        /// <summary>
        /// Math.Max keeps at least one thread even if ProcessorCount were to report zero.
        /// </summary>
        public int ThreadCount = Math.Max(1, Environment.ProcessorCount);
        public bool CheckForNewVersions = true;
        public SaveModifiedLogStates SaveModifiedLog;
        public string TypesForNonLargeArrays = string.Empty;
        public bool DisplayCWE;
        public bool SaveProjectGroupStatistics;
        public TraceMode TraceModeEVBENOR;
        public IntegratedHelpLanguage HelpLanguage;
        public bool DontCloseAfterAnalysis;
        /// <summary>
        /// Used only while UseSolutionDirAsSourceTreeRoot is false; the 5.6 upgrade step gives a
        /// non-empty value a trailing separator.
        /// </summary>
        public string SourceTreeRoot = string.Empty;
		// пишем настройки в отдельный класс для более читабельного кода
        public ColumnStates ColumnStates = new ColumnStates();
        // показывать или нет иконку в системном трее
        public bool ShowEVBENORTrayIcon = true;

        public IncrementalDepthLevels IncrementalDepthLevel = IncrementalDepthLevels.Show_Level1_and_Level2;
        public string SafeTypes = string.Empty;
        public bool SaveAfterEachMarkAsFalseAlarm = true;

        public AnalysisTimeout AnalysisTimeout = AnalysisTimeout.After_10_minutes;
        public IncrementalAnalysisTimeout IncrementalAnalysisTimeout = IncrementalAnalysisTimeout.After_2_minutes;
        
        /// <summary>
        /// Turns an absolute path under the active root into a marker-prefixed form, falling back
        /// to the input whenever no relative form can be built.
        /// </summary>
        public string TransformPathToRelative(string absolutePath, string solutionDir = null)
        {
            // Blank input and already marked paths come back unchanged, so applying the method
            // twice gives the same result as applying it once.
            if (string.IsNullOrWhiteSpace(absolutePath) || absolutePath.StartsWith(SourceTreeRootMarker))
                return absolutePath;

            // получаем актуальное значение строки
            var sourceRoot = GetActiveSourceTreeRoot(solutionDir: solutionDir);
            // With no usable root (an empty SourceTreeRoot, or a null or empty solutionDir in
            // solution mode) the absolute path is kept.
            if (string.IsNullOrWhiteSpace(sourceRoot))
                return absolutePath;
            // а вот становка слэша как был в исходном варианте нужна
            // как еще мы сопоставим строки вида D:\\ и D:, где во второй нет заверашющего слэша

            var lastChar = sourceRoot[sourceRoot.Length - 1];
            if (lastChar != Path.DirectorySeparatorChar)
                sourceRoot += Path.DirectorySeparatorChar;
            string resultPath;
            // Whenever PathUtils.ConstructRelativePath reports failure the absolute path is
            // returned unchanged.
            if (!PathUtils.ConstructRelativePath(sourceRoot, absolutePath, out resultPath))
                return absolutePath;

            // Example: root D:\src and relative part a\b.cpp give |?|\a\b.cpp, the separator after
            // the marker being added here.
            return SourceTreeRootMarker + Path.DirectorySeparatorChar + resultPath;
        }

        /// <summary>
        /// The solution folder when UseSolutionDirAsSourceTreeRoot is set, else SourceTreeRoot.
        /// </summary>
        public string GetActiveSourceTreeRoot(string solutionDir)
        {
            return UseSolutionDirAsSourceTreeRoot ? solutionDir : SourceTreeRoot;
        }

        /// <summary>
        /// Inverse of TransformPathToRelative: marked paths are rebuilt from the active root,
        /// others are just made absolute.
        /// </summary>
        public string TransformPathToAbsolute(string relativePath, string solutionDir = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(relativePath))
                    return relativePath;

                // только верхний регист совпадет
                if (relativePath.StartsWith(SourceTreeRootMarker, StringComparison.InvariantCultureIgnoreCase))
                {
                    var sourceRoot = GetActiveSourceTreeRoot(solutionDir);
                    // The root's trailing separator is trimmed because the stored form keeps its
                    // own separator after the marker, e.g. |?|\a\b.cpp with root D:\src\ becomes
                    // D:\src\a\b.cpp; Replace swaps every occurrence of the marker.
                    var result = relativePath.Replace(SourceTreeRootMarker, sourceRoot.TrimEnd(Path.DirectorySeparatorChar));

                    // With an empty root the result stays as \a\b.cpp and is not passed to
                    // FileInfo.
                    if (!string.IsNullOrWhiteSpace(sourceRoot))
                    {
                        result = new FileInfo(result).FullName;
                    }

                    return result;
                }

                // Unmarked paths are resolved by FileInfo, so a relative one is taken against the
                // process's current directory.
                return new FileInfo(relativePath).FullName;
            }
            catch (ArgumentException)
            {
                // When FileInfo rejects the path with an ArgumentException, the marker is removed
                // and the rest returned as is.
                return relativePath.Replace(SourceTreeRootMarker, string.Empty);
            }
        }

        /// <summary>
        /// Make .lic file with given license definitions from settings
        /// </summary>
        /// <param name="licenseFilePath"></param>
        public void GenerateLicFile(string licenseFilePath)
        {
            // If either credential is empty, the licence file is deleted instead of written.
            if (UserName.Length == 0 ||
                SerialNumber.Length == 0)
            {
                File.Delete(licenseFilePath);
                return;
            }
            // Encoding.UTF8 carries a byte-order-mark preamble, which StreamWriter writes first
            // and IsLicenseFileRelevant expects to find.
            var licenseEncoding = Encoding.UTF8;
            // Rewrites only when the file is missing or differs, leaving a matching file
            // untouched.
            if (!IsLicenseFileRelevant(licenseFilePath, licenseEncoding))
            {
                // FileMode.Create truncates an existing file before the two lines are written.
                using (var licenceStream = new StreamWriter(new FileStream(licenseFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite),
                    licenseEncoding))
                {
                    licenceStream.WriteLine(UserName);
                    licenceStream.WriteLine(SerialNumber);
                    licenceStream.Close();
                }
            }
        }
        
        /// <summary>
        /// Returns true only if the file starts with the encoding's preamble and then holds exactly
        /// two non-blank lines equal to UserName and SerialNumber.
        /// </summary>
        private bool IsLicenseFileRelevant(string licenseFilePath, Encoding licenseEncoding)
        {
            if (!File.Exists(licenseFilePath))
                return false;

            var bytes = File.ReadAllBytes(licenseFilePath);
            var preamble = licenseEncoding.GetPreamble();
            // A file no longer than the preamble cannot hold any credentials.
            if (bytes.Length == 0 || bytes.Length <= preamble.Length)
                return false;

            for (var i = 0; i < preamble.Length; i++)
            {
                if (preamble[i] != bytes[i])
                    return false;
            }

            // Splitting on '\n' and trimming also removes the '\r' of CRLF endings, and blank
            // lines are dropped before counting.
            var settingsPair = licenseEncoding.GetString(
                bytes
                .ToList()
                .Skip(preamble.Length)
                .ToArray()
                )
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
            // Extra or missing lines, e.g. a name with no serial, make the file count as outdated.
            if (settingsPair.Count != 2)
                return false;

            var licenseName = settingsPair[0];
            var licenseSerial = settingsPair[1];
            // String.Equals here is ordinal and case-sensitive, so a change in letter case alone
            // triggers a rewrite.
            return UserName.Equals(licenseName) && SerialNumber.Equals(licenseSerial);
        }

        // Merges given secondary settings to this settings
        public void MergeFrom(ApplicationSettings settingsToMerge, IEnumerable<string> specifiedNodes)
        {
            // Reflection covers public instance fields only, so constants and properties are never
            // merged.
            var fields = settingsToMerge.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Only fields whose names match an element present in the import file (ignoring case)
            // are touched, so defaults of the imported object do not override local values.
            var specifiedFields = fields.Where(@field => specifiedNodes.Any(node => node.Equals(@field.Name, StringComparison.InvariantCultureIgnoreCase)));
            foreach (var field in specifiedFields)
            {
                if (field.FieldType.IsArray && field.FieldType.HasElementType)
                {
                    // Merge arrays
                    var type = field.FieldType.GetElementType();
                    // The cast works for reference-type arrays such as string[] through array
                    // covariance; an array of value types gives null and is left unmerged.
                    var currentItems = field.GetValue(this) as object[];
                    var itemsToMerge = field.GetValue(settingsToMerge) as object[];
                    if (currentItems != null && itemsToMerge != null && type != null)
                    {
                        var objectList = new List<object>(currentItems);
                        objectList.AddRange(itemsToMerge);
                        // Current items come first and duplicates are removed, e.g. {"*.tlh"}
                        // merged with {"*.tlh", "*.h"} gives {"*.tlh", "*.h"}.
                        objectList = objectList.Distinct().ToList();
                        // A typed array is built because SetValue cannot store an object[] into a
                        // string[] field.
                        var outputArray = Array.CreateInstance(type, objectList.Count);
                        for (var i = 0; i < outputArray.Length; i++)
                            outputArray.SetValue(objectList[i], i);
                        field.SetValue(this, outputArray);
                    }
                }
                else if (field.Name == DisableDetectableErrorsName)
                {
                    // Imported codes are added to the disabled set one by one; codes disabled
                    // locally stay disabled.
                    var currentCodes = field.GetValue(this) as string;
                    var codesToMerge = field.GetValue(settingsToMerge) as string;
                    if (currentCodes != null && codesToMerge != null)
                    {
                        var codes = codesToMerge.Split(' ');
                        foreach (var code in codes)
                            SettingsUtils.ModifyDetactableErrors(ref currentCodes, code.Trim(), false);
                        field.SetValue(this, currentCodes);
                    }
                }
                else
                    field.SetValue(this, field.GetValue(settingsToMerge));
            }
        }

        /// <summary>
        /// Runs each migration step whose threshold lies above the stored version, in ascending
        /// order; steps are cumulative, so settings with an empty Version pass through all of them.
        /// </summary>
        public void Upgrade(Version currentEVBENORVersion)
        {
            // Prepare version first
            var settingVersion = new Version(0, 0);
            // The Version constructor throws on a string it cannot parse.
            if (!string.IsNullOrEmpty(Version))
                settingVersion = new Version(Version);

            // Don't upgrade same versions
            if (settingVersion == currentEVBENORVersion)
                return;

            // Version is stamped before the steps run; SettingsUtils.LoadSettings does not save
            // afterwards, so the stamp persists only once the settings are saved.
            Version = currentEVBENORVersion.ToString();

            // Each ModifyDetactableErrors call with false adds the code to the disabled list if
            // absent. Example: stored 5.18 and current 6.30 run only the 5.20, 5.23, 6.16, 6.21
            // and 6.27 blocks, because the 5.18 test is strict.
            if (settingVersion < new Version(4, 36))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V001", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V122", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V126", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V201", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V202", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V203", false);

                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2001", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2002", false);
            }

            if (settingVersion < new Version(4, 37))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2003", false);
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2004", false);
            }

            if (settingVersion < new Version(4, 38))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2005", false);
            }

            if (settingVersion < new Version(4, 50))
            {
                Preprocessor = PreprocessorOptions.VisualCPPAfterClang;
            }

            if (settingVersion < new Version(4, 51))
            {
#pragma warning disable 612                
                // Existing path masks are carried over, and file masks that contain a slash are
                // moved over to them.
                var newPathMasks = new List<string>(PathMasks);
                var newFileMasks = new List<string>();
                foreach (var fileMask in FileMasks)
                {
                    if (SettingsUtils.IsMaskPatternSupported(fileMask))
                    {
                        if (fileMask.Contains("/") || fileMask.Contains("\\"))
                            newPathMasks.Add(fileMask);
                        else
                            newFileMasks.Add(fileMask);
                    }
                }
                // Iterating backwards keeps indexes valid while RemoveAt shifts later items; empty
                // entries are kept.
                for (var i = newPathMasks.Count - 1; i >= 0; i--)
                {
                    var pathMask = newPathMasks[i];
                    if (!string.IsNullOrEmpty(pathMask) && !SettingsUtils.IsMaskPatternSupported(pathMask))
                        newPathMasks.RemoveAt(i);
                }
                FileMasks = newFileMasks.ToArray();
                PathMasks = newPathMasks.ToArray();
#pragma warning restore 612
            }
            
            if (settingVersion < new Version(4, 52))
            {
                // Appends without checking whether the entry is already present.
                var newPathMask = new string[PathMasks.Length + 1];
                PathMasks.CopyTo(newPathMask, 0);
                newPathMask[PathMasks.Length] = "\\wxWidgets\\";
                PathMasks = newPathMask;
            }

            if (settingVersion < new Version(4, 55))
            {
                var newPathMask = new string[PathMasks.Length + 1];
                PathMasks.CopyTo(newPathMask, 0);
                newPathMask[PathMasks.Length] = "\\libtiff\\";
                PathMasks = newPathMask;
            }

            if (settingVersion < new Version(4, 60))
            {
                // TrimEnd avoids a double space before the appended name, which keeps its own
                // trailing space.
                UncheckedButtons = UncheckedButtons.TrimEnd(' ') + " toolStripButton_OP ";
            }

            if (settingVersion < new Version(4, 70))             
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2006", false);
            }

            if (settingVersion < new Version(4, 75))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2007", false);
            }

            if (settingVersion < new Version(5, 0))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2008", false);
            }

            if (settingVersion < new Version(5, 4))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2009", false);
            }

            if (settingVersion < new Version(5, 6))
            {
                // Add ending slashes to source tree roots; an empty root stays empty
                if (!string.IsNullOrEmpty(SourceTreeRoot))
                {
                    if (!SourceTreeRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        SourceTreeRoot += Path.DirectorySeparatorChar;
                    }
                }
            }

            if (settingVersion < new Version(5, 17))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2010", false);
            }

            if (settingVersion < new Version(5, 18))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2011", false);
            }

            if (settingVersion < new Version(5, 20))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2012", false);
            }

            if (settingVersion < new Version(5, 23))
            {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2013", false);
            }

            // This block uses <=, so it also runs for settings saved at exactly 6.16; passing true
            // removes the code from the disabled list.
            if (settingVersion <= new Version(6, 16)) {
                SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V1006", true);
            }
            // Both Clang-based choices are mapped to VisualCPP; any other value is left as it is.
            if (settingVersion <= new Version(6, 21)) {
	            switch (Preprocessor) {
		            case PreprocessorOptions.Clang:
		            case PreprocessorOptions.VisualCPPAfterClang:
			            Preprocessor = PreprocessorOptions.VisualCPP;
			            break;
	            }
            }

            if (settingVersion < new Version(6, 27)) {
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2501", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2502", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2503", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2504", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2505", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2506", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2507", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2508", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2509", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2510", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2511", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2512", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2513", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2514", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2515", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2516", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2517", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2518", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2519", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2520", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2521", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2522", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2523", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2524", false);
	            SettingsUtils.ModifyDetactableErrors(ref DisableDetectableErrors, "V2525", false);
            }
        }
    }
}
