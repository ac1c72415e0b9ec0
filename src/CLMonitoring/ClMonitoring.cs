/*
 * Watches each process id reported by QueryInformationProcess.GetProcessIds from a background
 * thread, picks out compiler invocations by executable name, and records each one's working
 * directory, command line (with response files expanded in place) and environment. After a stop
 * request it turns them into preprocessing jobs handed out through MonitoringCompleted.
 * StartMonitoring launches PerformMonitoring and blocks until that thread sets the monitoring
 * flag; StopMonitoring sets the stop flag and an optional dump path, which the loop reads later.
 * Every newly seen process id gets its own thread running QueryProcessEnvironment, which filters
 * by parent, image, response-file success and user, then appends to the shared list under a lock.
 * Once those threads are joined, the loop optionally writes per-process logs and a gzip XML dump,
 * removes duplicate invocations and calls ParsePreprocessorInfo, which is static so that a list
 * loaded by ReadCompilationDump can be processed the same way.
 */
using Microsoft.Win32;
using BelraVex.ObmeRix.CommonTypes;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using static BelraVex.ObmeRix.CLMonitoring.QueryInformationProcess;

namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// Starts the monitoring of compiler process invocations. Stops on user request. Provides the result of the monitoring 
    /// to the users and logs. Supports the possibility to save the final result in file dump. 
    /// Provides the result of the dump to the users and logs.
    /// </summary>
    public class ClMonitoring
    {
        /// <summary>
        /// Snapshot of one captured process as kept in the shared list. It is written to and read
        /// from dumps through XmlSerializer and consumed by ParsePreprocessorInfo.
        /// </summary>
        [Serializable]
        public class CompilerProcessInfo
        {
            public int Pid { get; set; }
            public string CurrentDirectory { get; set; }
            /// <summary>
            /// For entries that passed response-file expansion this holds the expanded form;
            /// entries kept with incomplete data hold whatever was read from the process.
            /// </summary>
            public string CommandLine { get; set; }
            /// <summary>
            /// Full path of the executable, with a short 8.3 name already replaced by its long form
            /// when that lookup succeeded.
            /// </summary>
            public string ImageLine { get; set; }
            public CLMonitoringPreprocessor Preprocessor { get; set; }
            /// <summary>
            /// Built with a case-insensitive comparer by QueryProcessEnvironment, so "Include" and
            /// "INCLUDE" name the same variable there.
            /// </summary>
            public SerializableDictionary<string, string> Environment { get; set; }
            /// <summary>
            /// Command line as read from the process before response files were expanded. The
            /// six-argument constructor leaves it empty, and LoggingEnvironment writes it next to
            /// the expanded form.
            /// </summary>
            public string CommandLineOrigin { get; set; }
            /// <summary>
            /// Not reachable from outside the class, so callers must use the constructors that set
            /// every field.
            /// </summary>
            private CompilerProcessInfo() { }
            public CompilerProcessInfo(int id, string cd, string cmd, string img, CLMonitoringPreprocessor preprocessor, SerializableDictionary<string, string> environmentVariables)
            {
                Pid = id;
                CurrentDirectory = cd;
                CommandLine = cmd;
                ImageLine = img;
                Preprocessor = preprocessor;
                Environment = environmentVariables;
                CommandLineOrigin = string.Empty;
            }
            /// <summary>
            /// Used when intermediate files are kept, so that the unexpanded command line survives
            /// for the per-process logs.
            /// </summary>
            public CompilerProcessInfo(int id, string cd, string cmd, string img, CLMonitoringPreprocessor preprocessor, SerializableDictionary<string, string> environmentVariables, string log_cmd)
            {
                Pid = id;
                CurrentDirectory = cd;
                CommandLine = cmd;
                ImageLine = img;
                Preprocessor = preprocessor;
                Environment = environmentVariables;
                CommandLineOrigin = log_cmd;
            }
        }

        public delegate void MonitoringCompletedEventHandler(object sender, MonitoringCompletedEventArgs e);
        /// <summary>
        /// Raised on the monitoring thread, not on the thread that called StopMonitoring, once
        /// every collected invocation has been turned into preprocessing jobs. It is not raised
        /// when PerformMonitoring fails before reaching that point.
        /// </summary>
        public event MonitoringCompletedEventHandler MonitoringCompleted;

        /// <summary>
        /// Raised on the monitoring thread with null event data before the monitoring flag is set,
        /// so StartMonitoring is still waiting while its handlers run.
        /// </summary>
        public event EventHandler MonitoringStarted;

        #region Entities

        private Thread _threadMonitoring;
        /// <summary>
        /// Written by the monitoring thread and polled by StartMonitoring on the caller's thread,
        /// hence volatile. It is true from the start of PerformMonitoring until its finally block.
        /// </summary>
        private volatile bool _bMonitoring;
        /// <summary>
        /// Set by StopMonitoring on another thread and checked once per enumeration pass, so the
        /// loop ends after the pass in progress finishes.
        /// </summary>
        private volatile bool _wantToStopMonitoring;
        /// <summary>
        /// Read only after the loop has ended and all query threads are joined; null or whitespace
        /// means no dump is written.
        /// </summary>
        private volatile string _dumpPath;

        private TraceSourceWrapper _logger;

        // Command line response files should be handled at this level.
        private const string CommonResponseFileKey = "@";
        /// <summary>
        /// IAR option whose value names a response file, given either as the next argument or glued
        /// on, as in "-fopts.txt".
        /// </summary>
        private const string IarResponseFileKey = "-f";
        /// <summary>
        /// Keil accepts the file after a space ("--via opts.txt") or after "=", which
        /// AdjacentResponseFileKeys appends to these keys.
        /// </summary>
        private const string Keil5ResponseFileKey1 = "--via";
        private const string Keil5ResponseFileKey2 = "--Via";
        private const string TiArmCGTResponseFileKey1 = "-@";
        private const string TiArmCGTResponseFileKey2 = "--cmd_file=";

        /// <summary>
        /// Keys that form a whole argument by themselves, with the file name as the next argument,
        /// as in "--via opts.txt". ReadResponseFile compares them exactly, so "--via" matches but
        /// "--viaX" does not.
        /// </summary>
        private static readonly Dictionary<CLMonitoringPreprocessor, IEnumerable<string>> SeparateResponseFileKeys
            = new Dictionary<CLMonitoringPreprocessor, IEnumerable<string>>
            {
                { CLMonitoringPreprocessor.CL, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.CLANG_CL, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.CLANG, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.GCC, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.KEIL5Arm, new string[] { Keil5ResponseFileKey1, Keil5ResponseFileKey2 } },
                { CLMonitoringPreprocessor.IARArm, new string[] { IarResponseFileKey } },
                { CLMonitoringPreprocessor.TiArmCGT, new string[] { TiArmCGTResponseFileKey1, TiArmCGTResponseFileKey2 } }                
            };
        private static readonly Dictionary<CLMonitoringPreprocessor, IEnumerable<string>> AdjacentResponseFileKeys
            = new Dictionary<CLMonitoringPreprocessor, IEnumerable<string>>
            {
                { CLMonitoringPreprocessor.CL, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.CLANG_CL, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.CLANG, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.GCC, new string[] { CommonResponseFileKey } },
                { CLMonitoringPreprocessor.KEIL5Arm, new string[] { Keil5ResponseFileKey1+"=", Keil5ResponseFileKey2+"=" } },
                { CLMonitoringPreprocessor.IARArm, new string[] { IarResponseFileKey } },
                { CLMonitoringPreprocessor.TiArmCGT, new string[] { TiArmCGTResponseFileKey1, TiArmCGTResponseFileKey2 } }
            };

        /// <summary>
        /// Real options that merely begin with an adjacent key and must be copied unchanged: IAR
        /// "-fpu=VFPv5" begins with "-f" but is not a response file. Preprocessors missing here get
        /// null and skip this check.
        /// </summary>
        private static readonly Dictionary<CLMonitoringPreprocessor, IEnumerable<string>> KeysStartedWithAdjacentResponseFileKeys
            = new Dictionary<CLMonitoringPreprocessor, IEnumerable<string>>
            {
                { CLMonitoringPreprocessor.IARArm, new string[] { "-fpu=" } }
            };
        
        /// <summary>
        /// Query threads append to this only while holding _processInfoListLocker. It is
        /// deduplicated and parsed only after PerformMonitoring has joined those threads.
        /// </summary>
        private List<CompilerProcessInfo> _processInfoList = new List<CompilerProcessInfo>();
        private object _processInfoListLocker = new object();
        /// <summary>
        /// Executable name patterns for each compiler family. A leading or trailing "*" selects a
        /// suffix, prefix or substring match; otherwise the name must match exactly.
        /// </summary>
        private readonly Dictionary<CLMonitoringPreprocessor, List<string>> _supportedPreprocessors =
            new Dictionary<CLMonitoringPreprocessor, List<string>>();
        /// <summary>
        /// Flat copy of every pattern in _supportedPreprocessors, filled once in the constructor.
        /// </summary>
        private readonly List<string> _prepExeNames = new List<string>();
        /// <summary>
        /// Shared by all query threads and keyed case-insensitively, so that repeated launches
        /// through the same short path skip the native long-name lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _shortToLongPathMap =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #region Settings

        /// <summary>
        /// When false, processes with incomplete data or an image that could not be validated are
        /// also recorded together with their original command line, and PerformMonitoring writes a
        /// .log file for each entry.
        /// </summary>
        private readonly bool _removeIntermediateFiles = true;
        /// <summary>
        /// Captured when the object is created. Processes that report a different user name are
        /// dropped in QueryProcessEnvironment.
        /// </summary>
        public readonly string UserNameOfTheProcess = Environment.UserName;

        #endregion

        #endregion
        public ClMonitoring(TraceSourceWrapper logger)
        {
            // The check runs before any state is set up, so no instance exists under WOW64.
            if (QueryInformationProcess.IsCurrentProcessWow64())
                throw new InvalidOperationException("CLMonitoring does not support operation under WOW64.");

            _logger = logger;
            // GetPreprocessorByImagePath walks these entries in the dictionary's enumeration order
            // and returns the first family with a matching pattern. When adding a pattern, check
            // that no earlier family already matches the same names; "clang-cl", for instance, is
            // caught only by the exact CLANG_CL entry.
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.CL, new List<string> { "cl" });
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.CLANG_CL, new List<string> { "clang-cl" });
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.CLANG, new List<string> { "*clang++", "*clang", "bcc64", "cpp64" });
            // Traced through the matcher, "arm-none-eabi-gcc" hits "*gcc*" as a substring and
            // "x86_64-w64-mingw32-g++" hits "*g++" as a suffix, while "cc" and "qcc" match only
            // names that are exactly "cc" or "qcc".
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.GCC, new List<string> { "*gcc*" , "*g++", "cc", "*c++", "*cpp", "qcc", "q++" });
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.KEIL5Arm, new List<string> { "armcc" });
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.IARArm, new List<string> { "iccarm" });
            _supportedPreprocessors.Add(CLMonitoringPreprocessor.TiArmCGT, new List<string> { "armcl" });

            foreach (var pair in _supportedPreprocessors)
            {
                _prepExeNames.AddRange(pair.Value);
            }
        }
        public ClMonitoring(TraceSourceWrapper logger, bool removeIntermediateFiles)
            : this(logger)
        {
            // Runs after the chained constructor, so all compiler patterns are already registered.
            _removeIntermediateFiles = removeIntermediateFiles;
        }
        public bool isMonitoring
        {
            get { return _bMonitoring; }
        }
        #region Monitoring

        public void StartMonitoring(int parentProcessID)
        {
            // Monitoring runs on a dedicated thread. A parentProcessID of zero or less turns off
            // the parent filter, because QueryProcessEnvironment checks the parent only for
            // positive ids.
            _threadMonitoring = new Thread(() => this.PerformMonitoring(parentProcessID));
            _threadMonitoring.Start();

            // Blocks the caller, checking every 100 ms, until PerformMonitoring has raised
            // MonitoringStarted and set the flag.
            while (!isMonitoring)
            {
                Thread.Sleep(100);
            }
        }

        public void StopMonitoring(string dumpPath = null)
        {
            // Returns at once; results arrive later through MonitoringCompleted. A non-empty
            // dumpPath makes PerformMonitoring write the captured list there before duplicates are
            // removed.
            _wantToStopMonitoring = true;
            _dumpPath = dumpPath;
        }

        /// <summary>
        /// Returns compiler before the response file, i.e. working before the parsing 
        /// </summary>
        public CLMonitoringPreprocessor GetPreprocessorByImagePath(string ImagePath)
        {
            try
            {
                // Only the bare name is compared, so "C:\tools\bin\arm-none-eabi-gcc.exe" becomes
                // "arm-none-eabi-gcc".
                string compilerName = Path.GetFileNameWithoutExtension(ImagePath);
                foreach (CLMonitoringPreprocessor preprocessor in _supportedPreprocessors.Keys)
                {
                    foreach (string item in _supportedPreprocessors[preprocessor])
                    {
                        // Four match forms, all case-insensitive: "*x*" is a substring test, "*x"
                        // a suffix test, "x*" a prefix test and a plain "x" an exact test.
                        if ((item.StartsWith("*") && item.EndsWith("*") && compilerName.IndexOf(item.Trim('*'), StringComparison.OrdinalIgnoreCase) > -1)
                            || (item.StartsWith("*") && compilerName.EndsWith(item.TrimStart('*'), StringComparison.OrdinalIgnoreCase))
                            || (item.EndsWith("*") && compilerName.StartsWith(item.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))
                            || compilerName.Equals(item, StringComparison.OrdinalIgnoreCase))
                        {
                            return preprocessor;
                        }
                    }
                }
                return CLMonitoringPreprocessor.Undetermined;
            }
            catch(Exception ex)
            {
                // Any failure, such as a malformed image path, is logged at Information level, and
                // the image is treated as not a compiler.
                _logger.TraceEvent(TraceEventType.Information, 0, ImagePath + Environment.NewLine + ex.ToString());
                return CLMonitoringPreprocessor.Undetermined;
            }
        }

        /// <summary>
        /// Reads information about the process and writes this data into list
        /// </summary>
        /// <param name="processID">Process ID</param>
        [HandleProcessCorruptedStateExceptions]
        private void QueryProcessEnvironment(UInt32 processID, int expectedParentID)
        {
            // Runs on its own thread for each newly seen process id, so everything here except the
            // locked list and the concurrent path cache is local. The dictionary is passed by
            // reference to be filled by the native query.
            IDictionary<string, string> Environment = new SerializableDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string currentDirectory = String.Empty;
            string imagePath = String.Empty;
            string imageName = String.Empty;
            string commandLine = String.Empty;
            string username = String.Empty;

            string commandLineOriginal = string.Empty;
            try
            {
                // The parent check runs only when a positive parent id was given to
                // StartMonitoring.
                if (expectedParentID > 0)
                {
                    // if Parent was cmd.exe, ignore this process
                    try
                    {
                        // When CheckProcessParent reports false, the process is ignored without
                        // logging.
                        if (!CheckProcessParent(processID, (UInt32)expectedParentID, _logger))
                        {
                            return;
                        }
                    }
                    catch (Win32Exception ex)
                    {
                        // The process is skipped after the error is logged, so monitoring
                        // continues with the other processes.
                        _logger.TraceEvent(TraceEventType.Error, 0, $"Win32Exception was encountered. Consider starting the process with elevated privileges.\r\n{ex.ToString()}");
                        return;
                    }
                }
                bool bIs64BitProcess;
                IntPtr processHandle;
                // Processes whose handle or bitness cannot be obtained are skipped silently.
                if (!GetProcessInformation(processID, _logger, out bIs64BitProcess, out processHandle))
                {
                    return;
                }

                // Fills the working directory, command line, image path, user name and environment
                // from the target process.
                GetProcessEnvironmentInformation(processHandle, bIs64BitProcess, out currentDirectory, out commandLine, out imagePath, out username, ref Environment, _logger);
                // if env is null - monitoring returned nothing
                if (Environment.Count == 0 ||
                    string.IsNullOrWhiteSpace(currentDirectory) ||
                    string.IsNullOrWhiteSpace(commandLine) ||
                    string.IsNullOrWhiteSpace(imagePath))
                {
                    // monitoring returned NULLs - process / OS is not respondinging, but first check if this not a system / service process
                    if (SystemImagePathCheck(imagePath))
                        return;

                    // With incomplete data, a non-system process is kept only when intermediate
                    // files are retained. It gets Undetermined as its preprocessor, and
                    // ParsePreprocessorInfo later skips it for the same empty fields.
                    if (!_removeIntermediateFiles)
                        lock (_processInfoListLocker)
                            _processInfoList.Add(new CompilerProcessInfo((int)processID, currentDirectory, commandLine, imagePath, CLMonitoringPreprocessor.Undetermined, (SerializableDictionary<string, string>)Environment, commandLine));

                    return;
                }

                // We don't want to parse information belongs to other users
                bool bValidIdImagePath = true;
                // Saved before ReadResponseFile rewrites commandLine, both for logging and for
                // CommandLineOrigin.
                commandLineOriginal = commandLine;
                CLMonitoringPreprocessor tempPreprocessor = CLMonitoringPreprocessor.Undetermined;
                try
                {
                    // manage ~
                    int pos = imagePath.IndexOf('~');
                    // A '~' followed by a digit marks a short 8.3 path, as in
                    // "C:\PROGRA~1\LLVM\bin\clang.exe". The long form is needed because name
                    // matching and the later existence check use the path as given.
                    if (pos != -1 && pos < imagePath.Length - 1 && Char.IsDigit(imagePath[pos + 1]))
                    {
                        string cachedLongPath;
                        if (_shortToLongPathMap.TryGetValue(imagePath, out cachedLongPath))
                        {
                            imagePath = cachedLongPath;
                        }
                        else
                        {
                            // Buffer of 32767 characters for the native call. If the lookup leaves
                            // it empty, imagePath keeps its short form and nothing is cached.
                            var sb = new StringBuilder(0x7fff);
                            NativeMethods.GetLongPathName(imagePath, sb, sb.Capacity);
                            if (sb.Length > 0)
                            {
                                cachedLongPath = sb.ToString();
                                _shortToLongPathMap.TryAdd(imagePath, cachedLongPath);
                                imagePath = cachedLongPath;
                            }
                        }
                    }

                    // The image must exist on disk. An exception from here down to the
                    // preprocessor lookup leaves tempPreprocessor Undetermined and
                    // bValidIdImagePath false.
                    bValidIdImagePath = File.Exists(new FileInfo(imagePath).FullName);
                    imageName = System.IO.Path.GetFileNameWithoutExtension(imagePath);
                    tempPreprocessor = GetPreprocessorByImagePath(imagePath);
                    // Processes that are not recognised compilers end here, which is the common
                    // case for most processes on the machine.
                    if (tempPreprocessor == CLMonitoringPreprocessor.Undetermined)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    bValidIdImagePath = false;
                }
                // Only non-system images are reported, to avoid noise from console hosts and
                // session processes.
                if (!bValidIdImagePath)
                {
                    // if this not a system / service process, log error
                    if (!SystemImagePathCheck(imagePath))
                        _logger.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Incorrect image captured on process with ID " + processID + ": " + imagePath);
                }

                // Expansion runs only for a valid image. A failed expansion drops the process
                // entirely and logs the command line that was read.
                if (bValidIdImagePath && !ReadResponseFile(ref commandLine, currentDirectory, tempPreprocessor, _logger))
                {
                    _logger.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, "Original CommandLine: " + commandLineOriginal);
                    return;
                }

                // Prefer the user name reported for the process and fall back to the USERNAME
                // variable. The comparison is exact, case included, and a process with neither
                // value is kept.
                if (!String.IsNullOrEmpty(username))
                {
                    if (username != UserNameOfTheProcess)
                    {
                        return;
                    }
                }
                else if (Environment.Count > 0 && Environment.ContainsKey("USERNAME") && Environment["USERNAME"] != UserNameOfTheProcess)
                {
                    return;
                }

                // Copies the environment with interned keys and values; many compiler processes
                // share the same variables, so identical strings end up as one pooled instance.
                var sEnv = new SerializableDictionary<string, string>(Environment.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var item in Environment)
                {
                    sEnv.Add(string.Intern(item.Key), string.Intern(item.Value));
                }
                
                lock (_processInfoListLocker)
                {
                    // With intermediate files kept, every non-system process reaching this point
                    // is recorded with its original command line, even one with an unvalidated
                    // image. Otherwise only a recognised compiler with a valid image is added, and
                    // CommandLineOrigin stays empty.
                    if (!_removeIntermediateFiles && !SystemImagePathCheck(imagePath))
                    {
                        _processInfoList.Add(new CompilerProcessInfo((int)processID, string.Intern(currentDirectory), commandLine, string.Intern(imagePath), tempPreprocessor, sEnv, commandLineOriginal));
                    }
                    else if ((CLMonitoringPreprocessor.Undetermined != tempPreprocessor) & bValidIdImagePath)
                    {
                        _processInfoList.Add(new CompilerProcessInfo((int)processID, string.Intern(currentDirectory), commandLine, string.Intern(imagePath), tempPreprocessor, sEnv));
                    }
                }

                // Prints the running total across all query threads.
                Console.WriteLine("Compiler invocations detected: " + _processInfoList.Count);

            }
            catch (Exception ex)
            {
                // Any other failure is logged with the image and directory, or "<unknown>"
                // placeholders, and the process is not recorded.
                _logger.TraceEvent(TraceEventType.Error, 0, string.Format("IMG: {0}; CD: {1}.\n{2}", string.IsNullOrWhiteSpace(imagePath) ? "<unknown>" : imagePath, string.IsNullOrWhiteSpace(currentDirectory) ? "<unknown>" : currentDirectory, ex.ToString()));
            }
        }

        #region Response file parsing
        // Every line in this 'response file' represents an argument that is passed to that compiler.
        // Each argument is read as-is, i.e. all the whitespace and quotes included,
        // and then concatenated with paths to other response files expanded and read in-place.
        public static bool ReadResponseFile(ref string commandLine, string currentDirectory,
            CLMonitoringPreprocessor preprocessor, TraceSourceWrapper logger)
        {
            string strArg;

            // Without a known compiler there is no key table, so expansion is refused and the
            // caller drops the process.
            if (preprocessor == CLMonitoringPreprocessor.Undetermined)
            {
                logger.TraceEvent(TraceEventType.Information, 0, "Unknown preprocessor: ReadResponseFile(...)");
                return false;
            }

            IEnumerable<string> separateRespFileKeys;
            // TryGetValue leaves a table null when the preprocessor has no entry; only IAR has an
            // entry in KeysStartedWithAdjacentResponseFileKeys.
            SeparateResponseFileKeys.TryGetValue(preprocessor, out separateRespFileKeys);
            IEnumerable<string> adjacentRespFileKeys;
            AdjacentResponseFileKeys.TryGetValue(preprocessor, out adjacentRespFileKeys);
            IEnumerable<string> keysStartedWithAdjacentRespFileKeys;
            KeysStartedWithAdjacentResponseFileKeys.TryGetValue(preprocessor, out keysStartedWithAdjacentRespFileKeys);

            // The new command line is stitched together from raw slices of the original and from
            // the contents of the response files. For "cl /c @a.rsp x.c" it becomes "cl /c", then
            // a space and the contents of a.rsp, then " x.c".
            var newCmdLineBuf = new StringBuilder();
            bool bSuccess = true;
            int curPos = 0;
            // Start of the original text that has not yet been copied. Slices run from here to the
            // cursor, so copied text keeps its original whitespace and quotes.
            int curPosOfLastProcessedToken = 0;

            string token;
            bool whiteSpacePrepended = false;
            try
            {
                // Stops when only whitespace remains or the string is exhausted, because
                // ReadNextToken then returns false.
                while (ReadNextToken(ref commandLine, ref curPos, out strArg, out whiteSpacePrepended))
                {
                    // remove any quotes
                    strArg = strArg.Trim('"');
                    // A key counts only when whitespace precedes it. The first token, the
                    // executable, has none and can never be taken as a key, and neither can text
                    // glued to a closing quote.
                    if (whiteSpacePrepended && separateRespFileKeys != null && separateRespFileKeys.Any(x => x == strArg)) // '@' or '-f' or '--via'
                    {
                        // The file name is the next token with its quotes removed. A key at the
                        // very end of the line leaves no file name, and expansion fails.
                        if (ReadNextToken(ref commandLine, ref curPos, out token, out whiteSpacePrepended))
                        {
                            token = token.Trim('"');
                        }
                        else
                        {
                            bSuccess = false;
                            logger.TraceEvent(TraceEventType.Information, 0, "Incorrect token: " + token);
                            break;
                        }
                    }
                    else if (whiteSpacePrepended && adjacentRespFileKeys != null && adjacentRespFileKeys.Any(x => strArg.StartsWith(x))) // '@' or '--via' or `-fpu=`
                    {
                        // An argument starting with an adjacent key is a response file unless it
                        // also starts with a known real option. IAR "-fopts.txt" yields
                        // "opts.txt", while "-fpu=VFPv5" is copied through unchanged.
                        if (keysStartedWithAdjacentRespFileKeys == null || !keysStartedWithAdjacentRespFileKeys.Any(x => strArg.StartsWith(x)))
                        {
                            // rejecting options started by adjacent keys
                            string prefix = adjacentRespFileKeys.First(x => strArg.StartsWith(x));
                            // The first matching prefix in table order is stripped, so
                            // "--via=opts.txt" yields "opts.txt" and "@args.rsp" yields
                            // "args.rsp".
                            token = strArg.Substring(prefix.Length);
                        }
                        else
                        {
                            // Copies the pending slice: the whitespace before the option and the
                            // option itself. The count is bounded by the string length.
                            int count = Math.Min(curPos - curPosOfLastProcessedToken, commandLine.Length - curPosOfLastProcessedToken);
                            newCmdLineBuf.Append(commandLine.Substring(curPosOfLastProcessedToken, count));
                            curPosOfLastProcessedToken = curPos;
                            continue; // continue out of while (..) loop
                        }
                    } 
                    else
                    {
                        // Ordinary arguments are copied verbatim, including leading whitespace and
                        // any quotes, and the copy point moves to the cursor.
                        int count = Math.Min(curPos - curPosOfLastProcessedToken, commandLine.Length - curPosOfLastProcessedToken);
                        newCmdLineBuf.Append(commandLine.Substring(curPosOfLastProcessedToken, count));
                        curPosOfLastProcessedToken = curPos;
                        continue; // continue out of while (..) loop
                    }

                    // A relative name is resolved against the compiler's working directory. A
                    // missing file aborts the whole expansion, and the caller then drops the
                    // process.
                    if (!PathUtils.ExpandRelativePath(ref token, currentDirectory) ||
                        !File.Exists(token))
                    {
                        bSuccess = false;
                        logger.TraceEvent(TraceEventType.Information, 0, "Response file does not exist: " + token);
                        break;
                    }

                    // The space keeps the file contents apart from the preceding text. Line breaks
                    // become spaces, so a multi-line response file turns into one run of
                    // arguments.
                    newCmdLineBuf.Append(' ');
                    var readText = File.ReadAllText(token)
                        .Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ')
                        .Trim();
                    
                    // TI response files may contain C-style block comments, which are stripped
                    // before the text is appended.
                    if (preprocessor == CLMonitoringPreprocessor.TiArmCGT)
                    {
                        newCmdLineBuf.Append(SkipCStyleBlockComments(ref readText));
                    }
                    else
                    {
                        newCmdLineBuf.Append(readText);
                    }

                    // Moves the copy point past the key and file name so that neither is copied
                    // into the result.
                    curPosOfLastProcessedToken = curPos;

                } // end of while

                if (bSuccess)
                {
                    // The caller's string is replaced only on success; after any failure it keeps
                    // the original command line.
                    commandLine = newCmdLineBuf.ToString();
                }
            }
            catch (Exception e)
            {
                // Failures such as an unreadable file are logged at Information level and reported
                // as an unsuccessful expansion.
                logger.TraceEvent(TraceEventType.Information, 0, e.ToString());
                bSuccess = false;
            }
            return bSuccess;
        }

        private static string SkipCStyleBlockComments(ref string buffer)
        {
            var result = new StringBuilder();
            var curPos = 0;
            var lastAppendPos = 0;
            for (; ; )
            {
                // find slash
                curPos = buffer.IndexOf('/', curPos);
                // No further slash: the rest after the last comment is copied and the scan ends.
                if (curPos == -1 || curPos >= buffer.Length)
                {
                    // slash wasn't found
                    result.Append(buffer.Substring(lastAppendPos));
                    break;
                }
                // next by '/' symbol
                curPos++;
                // check wheather it is a block comment
                if (curPos >= buffer.Length || buffer[curPos] != '*')
                {
                    // it is not block comment => continue to find next block comment
                    continue;
                }
                // if we are here, that means that block comment is started
                result.Append(buffer.Substring(lastAppendPos, curPos - lastAppendPos - 1));
                SkipCStyleBlockComment(ref buffer, ref curPos);
                lastAppendPos = curPos;
                // find slash
                continue;
            }
            return result.ToString().Trim();
        }

        private static void SkipCStyleBlockComment(ref string buffer, ref int curPos)
        {
            curPos++;
            if(buffer[curPos] == '/')
            {
                // in T&I CGT for a C-style block comment intro '/* // asasd\n/*foo*/'
                // it is said that "*/" is not permitted within a C-style comment, so may skip just one char
                curPos++; 
            }
            
            int checkedPos;
            do
            {
                checkedPos = curPos++;
            }
            while (buffer[checkedPos] != '/' || buffer[curPos - 2] != '*');
        }

        /// <summary>
        /// States of ReadNextToken: skipping whitespace before a token, reading a bare token, or
        /// reading a quoted one.
        /// </summary>
        enum CmdLineTokenReadingStates
        {
            Start,
            InsideRegularToken, // not double quoted, not a whitespace
            InsideDoubleQuotedToken
        }

        /// <summary>
        /// Reads one argument starting at curPos and leaves curPos just after it. For a "b c"d, the
        /// calls return "a", then the quoted "b c" with its quotes and whitespaceBefore true, then
        /// "d" with whitespaceBefore false because it follows the quote directly.
        /// </summary>
        private static bool ReadNextToken(ref string commandLine, ref int curPos, out string strToken, out bool whiteSpacePrepended)
        {
            whiteSpacePrepended = false;
            StringBuilder sb = new StringBuilder();
            CmdLineTokenReadingStates state = CmdLineTokenReadingStates.Start;
            
            for (; curPos < commandLine.Length; ++curPos)
            {
                // skip space and end of the line characters
                switch (state)
                {
                    case CmdLineTokenReadingStates.Start:
                        // Whitespace before the token is skipped and only noted, which
                        // ReadResponseFile uses to tell a new argument from a glued one.
                        if (Char.IsWhiteSpace(commandLine, curPos))
                        {
                            whiteSpacePrepended = true;
                        }
                        else if (commandLine[curPos] == '"')
                        {
                            state = CmdLineTokenReadingStates.InsideDoubleQuotedToken;
                            sb.Append(commandLine[curPos]);
                        }
                        else
                        {
                            state = CmdLineTokenReadingStates.InsideRegularToken;
                            sb.Append(commandLine[curPos]);
                        }
                        continue;
                    case CmdLineTokenReadingStates.InsideDoubleQuotedToken:
                        // A quoted token runs to the next quote, keeping inner whitespace; a
                        // backslash before a quote gets no special treatment.
                        if (commandLine[curPos] == '"')
                        {
                            // The closing quote is consumed here, because returning skips the
                            // loop's own increment.
                            sb.Append(commandLine[curPos++]);
                            strToken = sb.ToString();
                            // return current token if it is not empty
                            return !String.IsNullOrWhiteSpace(strToken);
                        }
                        sb.Append(commandLine[curPos]);
                        continue;
                    case CmdLineTokenReadingStates.InsideRegularToken:
                        // The ending whitespace or quote is left at curPos, so the next call notes
                        // the whitespace or starts a quoted token from that quote.
                        if (Char.IsWhiteSpace(commandLine, curPos) || commandLine[curPos] == '"' /*just to be safe*/)
                        {
                            strToken = sb.ToString();
                            // return current token if it is not empty
                            return !String.IsNullOrWhiteSpace(strToken);
                        }
                        sb.Append(commandLine[curPos]);
                        continue;
                    default:
                        throw new InvalidOperationException("Incorrect state when reading response file.");
                }
            }
            // Reached at the end of the string. Trailing whitespace alone gives an empty token,
            // which returns false and ends the caller's loop.
            strToken = sb.ToString();
            // return current token if it is not empty
            return !String.IsNullOrWhiteSpace(strToken);
        }
        #endregion // Response file parsing
        #endregion // #region Monitoring

        /// <summary>
        /// Serializes the whole list as XML into a gzip stream, creating or overwriting the file.
        /// Disposing the gzip stream also closes the file stream beneath it.
        /// </summary>
        public static void WriteCompilationDump(string fileName, List<CompilerProcessInfo> collection)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<CompilerProcessInfo>));
            using (GZipStream stream = new GZipStream(new FileStream(fileName, FileMode.Create), CompressionMode.Compress))
            {
                serializer.Serialize(stream, collection);
            }
        }

        /// <summary>
        /// Inverse of WriteCompilationDump: a name ending in ".xml" is read as plain XML, and any
        /// other name is decompressed with gzip first.
        /// </summary>
        public static List<CompilerProcessInfo> ReadCompilationDump(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open))
            {
                Stream baseStream;
                if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    // this is old v7.23 archive and it is not compressed 
                    baseStream = fs;
                }
                else
                {
                    baseStream = new GZipStream(fs, CompressionMode.Decompress);
                }
                using (baseStream)
                {
                    var settings = new XmlReaderSettings();
                    settings.CheckCharacters = false; // EVBENOR-Studio_Cmd.exe crashes if it finds illegal characters in the XML log 
                                                      // (there could be such characters e.g in command lines)
                    using (XmlReader reader = XmlReader.Create(baseStream, settings))
                    {
                        XmlSerializer formatter = new XmlSerializer(typeof(List<CompilerProcessInfo>));
                        return (List<CompilerProcessInfo>)formatter.Deserialize(reader);
                    }
                }
            }
        }
        /// <summary>
        /// is used for monitoring all processes created in environment
        /// </summary>
        /// <param name="parentProcessID">Parent process ID. Process without it will be ignored. 0 - if you no needed in parent </param>
        private void PerformMonitoring(int parentProcessID)
        {
            try
            {
                // Handlers run before the flag is set, so StartMonitoring keeps waiting until they
                // return.
                this.MonitoringStarted?.Invoke(this, null);
                _bMonitoring = true;

                // Every query thread is kept so that all of them can be joined before the shared
                // list is processed.
                List<Thread> backgroundThreads = new List<Thread>();

                // Ids seen so far. A new thread starts only for an id not in this list, so each
                // live process is queried once.
                List<UInt32> processListID = new List<uint>();

                //we are starting to monitor all process incoming and closing
                do
                {
                    // A fresh snapshot of the running process ids on each pass.
                    UInt32[] currentProcessInLoop = QueryInformationProcess.GetProcessIds();

                    // determine closed processes
                    for (int i = processListID.Count - 1; i >= 0; i--)
                    {
                        var knownProcessId = processListID[i];
                        bool bProcessIsRunning = false;
                        for (int j = currentProcessInLoop.Length - 1; j >= 0; j--)
                        {
                            if (currentProcessInLoop[j] == knownProcessId)
                            {
                                bProcessIsRunning = true;
                                break;
                            }
                        }
                        // if we already remembered a process but didn't find it while enumerating processes -- it was closed
                        if (!bProcessIsRunning)
                        {
                            processListID.RemoveAt(i);
                        }
                    }

                    // determine new processes
                    foreach (UInt32 processId in currentProcessInLoop)
                    {
                        // Contains is a linear scan, so each pass costs roughly the product of the
                        // two list sizes.
                        if (!processListID.Contains(processId))
                        {
                            // new process is detected
                            processListID.Add(processId);

                            // Each foreach iteration has its own processId, so every thread
                            // queries the id it was started for.
                            Thread thread = new Thread(() =>
                            {
                                this.QueryProcessEnvironment(processId, parentProcessID);
                            });
                            thread.Name = "CLMonitor Querry Environment";
                            thread.Start();
                            backgroundThreads.Add(thread);
                        }
                    }
                    // Yields the time slice without waiting, so passes follow each other as fast
                    // as the scheduler allows until a stop is requested.
                    Thread.Sleep(0);
                } while (!_wantToStopMonitoring);

                // All query threads must finish before the list is read; a thread still querying
                // would otherwise add entries during processing.
                foreach (Thread thread in backgroundThreads)
                {
                    thread.Join();
                }

                // Logs and dump use the list before deduplication, so they contain every captured
                // entry.
                if (!_removeIntermediateFiles)
                    LoggingEnvironment(_processInfoList);

                if (!String.IsNullOrWhiteSpace(_dumpPath))
                    WriteCompilationDump(_dumpPath, _processInfoList);

                // Removes repeated invocations, keeping the first, before jobs are built.
                ClearingProcessInfoListOfDuplicates(ref _processInfoList);

                List<PreprocessedFileInfo> preprocessingList;
                Dictionary<string, List<string>> pchIncludes;
                // Parsing errors for single entries go to the logger and do not stop the others.
                ParsePreprocessorInfo(_processInfoList, (Exception ex) => { _logger.TraceEvent(TraceEventType.Error, 0, ex.ToString()); }, out preprocessingList, out pchIncludes);

                MonitoringCompleted?.Invoke(this, new MonitoringCompletedEventArgs(preprocessingList, pchIncludes));
            }
            catch (Exception ex)
            {
                // A failure anywhere here is logged, and MonitoringCompleted is not raised.
                _logger.TraceEvent(TraceEventType.Error, 0, ex.ToString());
            }
            finally
            {
                _bMonitoring = false;
            }
        }

        /// <summary>
        /// Builds one PreprocessedFileInfo for each source file of each usable invocation. Entries
        /// with missing data, an image no longer on disk, or a command line that
        /// CommandLineArguments cannot split are skipped. precompiledHeaderIncludes is shared by
        /// all invocations and filled by CreatePreprocessorCommandLine.
        /// </summary>
        public static void ParsePreprocessorInfo(List<CompilerProcessInfo> compilerProcessInfos, Action<Exception> exceptionCallback, out List<PreprocessedFileInfo> preprocessingList, out Dictionary<string, List<string>> precompiledHeaderIncludes)
        {
            preprocessingList = new List<PreprocessedFileInfo>();

            var processInfoIndex = 0;
            precompiledHeaderIncludes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); //PCH file, List<PCH includes>
            while (processInfoIndex < compilerProcessInfos.Count)
            {
                try
                {
                    // Entries recorded with incomplete data, such as those kept only for logging,
                    // are skipped here.
                    if ((compilerProcessInfos[processInfoIndex].Environment.Count == 0) ||
                        string.IsNullOrWhiteSpace(compilerProcessInfos[processInfoIndex].CurrentDirectory) ||
                        string.IsNullOrWhiteSpace(compilerProcessInfos[processInfoIndex].CommandLine) ||
                        string.IsNullOrWhiteSpace(compilerProcessInfos[processInfoIndex].ImageLine))
                    {
                        continue;
                    }

                    var validIdImagePath = true;
                    try
                    {
                        // The compiler must still exist, since its image path is reused to run the
                        // preprocessor and to read its version.
                        validIdImagePath = File.Exists(new FileInfo(compilerProcessInfos[processInfoIndex].ImageLine).FullName);
                    }
                    catch (Exception)
                    {
                        validIdImagePath = false;
                    }
                    if (!validIdImagePath)
                    {
                        // ignore invalid image path
                        continue;
                    }

                    CommandLineArguments primaryArguments = new CommandLineArguments(compilerProcessInfos[processInfoIndex].CommandLine);

                    if (primaryArguments.SplitCorrect)
                    {
                        string preprocessingCommandLine;

                        CLMonitoringPreprocessor compiler = compilerProcessInfos[processInfoIndex].Preprocessor;
                        List<string> includeDirs;
                        // Each returned argument stands for one source file, whose Parameter is
                        // used below as the source path. includeDirs and the PCH key cover the
                        // whole invocation.
                        List<CompilerArgument> preprocessingCommandLineList = primaryArguments.CreatePreprocessorCommandLine(
                            compiler, compilerProcessInfos[processInfoIndex].CurrentDirectory, compilerProcessInfos[processInfoIndex].ImageLine, out preprocessingCommandLine, out includeDirs, precompiledHeaderIncludes, out string usePrecompiledHeaderKey);

                        // Adds include directories from the environment. For CL, each variable
                        // whose name starts with "vssdk" contributes its whole value as one
                        // directory, and INCLUDE is split on ';', so "a;;b" gives "a", "" and "b".
                        foreach (var envItem in compilerProcessInfos[processInfoIndex].Environment)
                        {
                            var key = envItem.Key;
                            var val = envItem.Value;

                            if ((compiler == CLMonitoringPreprocessor.CL) && key.StartsWith("vssdk", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(val))
                                {
                                    // check the compiler path
                                    includeDirs.Add(val);
                                }
                            }
                            else if (key.Equals("include", StringComparison.OrdinalIgnoreCase))
                            {
                                // check the compiler path
                                if (!string.IsNullOrEmpty(val))
                                {
                                    includeDirs.AddRange(val.Split(';'));
                                }
                            }
                        }

                        // Read once per invocation and shared by all of its source files.
                        Version compilerVersion = Common.GetCompilerVersion(compiler, compilerProcessInfos[processInfoIndex].ImageLine);

                        for (var i = 0; i < preprocessingCommandLineList.Count; i++)
                        {
                            var pfi = new PreprocessedFileInfo();
                            pfi.UsePrecompiledHeaderKey = usePrecompiledHeaderKey;
                            pfi.WorkingDir = compilerProcessInfos[processInfoIndex].CurrentDirectory;
                            pfi.SourceFileName = preprocessingCommandLineList[i].Parameter;
                            pfi.OwnerPID = compilerProcessInfos[processInfoIndex].Pid;
                            // The preprocessed file name is derived from the source name and from
                            // the working directory as passed through
                            // PathUtils.RedirectToTempIfSystemPath.
                            pfi.PreprocessedFileName = CommandLineArguments.GetIFIleName(pfi.SourceFileName, PathUtils.RedirectToTempIfSystemPath(pfi.WorkingDir));
                            pfi.PreprocessorCommandLine = primaryArguments.AppendCommandLineWithSourceAndPreprocessingFlags(compiler, preprocessingCommandLine, preprocessingCommandLineList[i], pfi.PreprocessedFileName, compilerVersion);
                            // The environment and includeDirs are assigned by reference, so all
                            // jobs of one invocation share the same dictionary and list objects.
                            pfi.Environment = compilerProcessInfos[processInfoIndex].Environment;
                            pfi.PreprocessorImageLine = compilerProcessInfos[processInfoIndex].ImageLine;
                            pfi.IncludeDirs = includeDirs;
                            pfi.preprocessor = compiler;
                            bool matchFound = false;
                            // A job is added only if no earlier one has the same command line
                            // (ordinal), working directory and output name (both
                            // case-insensitive); the first one found is kept.
                            foreach (var item in preprocessingList)
                            {
                                if (item.PreprocessorCommandLine.Equals(pfi.PreprocessorCommandLine) &&
                                    item.WorkingDir.Equals(pfi.WorkingDir, StringComparison.OrdinalIgnoreCase) &&
                                    item.PreprocessedFileName.Equals(pfi.PreprocessedFileName, StringComparison.OrdinalIgnoreCase))
                                {
                                    matchFound = true;
                                    break;
                                }
                            }
                            if (!matchFound)
                                preprocessingList.Add(pfi);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // With a null callback the failure is ignored, and the loop continues either
                    // way.
                    if (exceptionCallback != null)
                    {
                        exceptionCallback(ex);
                    }
                }
                finally
                {
                    processInfoIndex++;
                }
            }
        }

        /// <summary>
        /// Keeps the first of any entries with the same command line (case-sensitive) and working
        /// directory (case-insensitive). The inner index runs from the end down to i + 1 so that
        /// RemoveAt never shifts an entry not yet compared; in A, B, A2, where A2 repeats A, A2 is
        /// removed.
        /// </summary>
        private void ClearingProcessInfoListOfDuplicates(ref List<CompilerProcessInfo> InfoList)
        {
            for (int i = 0; i < InfoList.Count; i++)
            {
                CompilerProcessInfo Info = InfoList[i];
                for (int j = InfoList.Count - 1; j > i; j--)
                {
                    if ((InfoList[j].CommandLine.Equals(Info.CommandLine)
                            && InfoList[j].CurrentDirectory.Equals(Info.CurrentDirectory, StringComparison.OrdinalIgnoreCase)
                        )
                    )
                    {
                        InfoList.RemoveAt(j);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one UTF-16 .log file per captured process, holding four lines: image path,
        /// directory, original command line and expanded command line. A failure for one process is
        /// logged and the rest are still written.
        /// </summary>
        private void LoggingEnvironment(List<CompilerProcessInfo> InfoList)
        {
            String cdr = String.Empty;
            foreach (var processInfo in InfoList)
            {
                try
                {
                    bool validIdPath = true;

                    try
                    {
                        // use system temp directory for logging if user specified CD is somehow unreadable
                        cdr = PathUtils.RedirectToTempIfSystemPath(processInfo.CurrentDirectory);
                        validIdPath = Directory.Exists(new DirectoryInfo(cdr).FullName);
                    }
                    catch (Exception)
                    {
                        validIdPath = false;
                    }

                    var logDir = validIdPath
                        ? cdr + Path.DirectorySeparatorChar
                        : Path.GetTempPath(); // if user specified CD is somehow unreadable, write logs in SystemDrive\Temp

                    // Produces a name like "<directory>\<pid>.<random>.EVBENOR-Studio", to which
                    // ".log" is added; the random part keeps two processes with the same id from
                    // overwriting each other.
                    string fileName = logDir + processInfo.Pid + "." + Path.GetRandomFileName() + ".EVBENOR-Studio";

                    // The redirect to the temp folder is reported so the files can be found.
                    if (!validIdPath)
                    {
                        _logger.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Some trace files were saved to: {logDir}");
                    }

                    string[] lines = { processInfo.ImageLine, cdr, processInfo.CommandLineOrigin, processInfo.CommandLine };

                    File.WriteAllLines(fileName + ".log", lines, Encoding.Unicode);
                    
                }
                catch (Exception ex)
                {
                    // File-system and access errors are logged by message only, and other errors
                    // with the full stack.
                    var message =
                        (ex is IOException || ex is UnauthorizedAccessException)
                        ? ex.Message
                        : ex.ToString();

                    _logger.TraceEvent(TraceEventType.Error, 0, message);
                }
            }
        }

        private bool SystemImagePathCheck(string img)
        {
            // Matches the end of the trimmed path with a case-sensitive comparison, so
            // "C:\Windows\System32\conhost.exe" matches but an upper-case "CONHOST.EXE" does not;
            // an empty path never matches.
            return !string.IsNullOrEmpty(img) 
                && (img.TrimEnd().EndsWith("conhost.exe") 
                || img.TrimEnd().EndsWith("csrss.exe") 
                || img.TrimEnd().EndsWith("winlogon.exe"));
        }
    }
}
