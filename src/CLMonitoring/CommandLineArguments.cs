/*
 * Turns a recorded compiler command line into a preprocess-only command line for CL, clang-cl,
 * GCC, Clang, Keil, IAR or TI ARM. The constructor splits the text once with the Windows shell
 * splitter and keeps the list. CreatePreprocessorCommandLine classifies each argument against
 * per-toolchain tables of flag prefixes and drops the ones marked for removal. It collects include
 * directories and source files, and for CL-style tools records precompiled-header include sets in
 * a dictionary the caller owns. For each returned source,
 * AppendCommandLineWithSourceAndPreprocessingFlags then adds that toolchain's flags for writing
 * preprocessed output to a file; arguments are escaped and quoted whenever a line is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;


//GCC
//http://gcc.gnu.org/onlinedocs/gcc-4.7.0/gcc/Option-Summary.html

//CL
//http://msdn.microsoft.com/en-us/library/01ac0kfw.aspx

namespace BelraVex.ObmeRix.CLMonitoring
{
	public class CommandLineArguments
	{
		/// <summary>
		/// Null when splitting failed or left no more than one non-blank argument; index 0 is the
		/// executable, which IdentifyArguments skips.
		/// </summary>
		private List<String> originalArgsList;

		/// <summary>
		/// IdentifyArguments reads originalArgsList.Count, so the parsing methods need this to be
		/// true.
		/// </summary>
		public Boolean SplitCorrect
		{
			get
			{
				if (originalArgsList != null)
					return true;
				return false;
			}
		}

		private static class NativeMethods
		{
			// Pass the string through a windows function to get the correctly split arguments allocated in a c array pointed to by an IntPtr
			[DllImport("shell32.dll")]
			internal static extern IntPtr CommandLineToArgvW(
				[MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine,
				out int pNumArgs);

			// Then free it to avoid memory leaks
			[DllImport("kernel32.dll")]
			internal static extern IntPtr LocalFree(IntPtr hMem);
		}

		/// <summary>
		/// Clang is matched with the GCC separator "-", so "main-file-name" catches
		/// "-main-file-name".
		/// </summary>
		private readonly String[] ClangFlagsToRemove_WithParams = { "main-file-name", "dependency-file", "MT", "MF" };
		private readonly String[] ClangFlagsIncludeDirs = { "I", "isystem", "internal-isystem" };
		/// <summary>
		/// An argument starting with "-cc1" marks a front-end invocation; parsing then stops and no
		/// sources are returned.
		/// </summary>
		private readonly String ClangBackEndFlag = "cc1";

		private readonly String[] GCCFlagSeparators = { "-" };
		/// <summary>
		/// The only characters EscapeForResponseFile accepts to escape, and also the characters
		/// which, after a backslash, count as an already escaped pair.
		/// </summary>
		private readonly static HashSet<char> SymbolsToEscapeInRsp = new HashSet<char> { '\\', '\'', '"' };
		/// <summary>
		/// These must match the whole argument: "-MD" is removed, while "-MDx" fails that test and
		/// the search goes on to later keys.
		/// </summary>
		private readonly String[] GCCFlagsToRemove_WithoutParams = { "M", "MM", "E", "MD", "MMD", "MP", "dM", "dD", "g3", "ggdb3", "gstabs3", "gcoff3", "gxcoff3", "gvms3" };
		private readonly String[] GCCFlagsToRemove_WithParams = { "MT", "MF" };
		private readonly String[] GCCFlagsIncludeDirs = { "I", "isystem" };
		/// <summary>
		/// An argument such as "-Wp,-MD,dep.d" is split on commas and the pieces are reclassified
		/// from index 1, so the "-Wp" piece itself is skipped and "-MD" is removed.
		/// </summary>
		private readonly String GCCFlagPassOptionToPreprocessor = "Wp";
		private readonly String GCCFlagOutput = "o";
		private readonly String GCCFlagDefines = "D";

		private readonly String[] CLFlagSeparators = { "/", "-" };
		private readonly String[] CLFlagsCreatePrecompiledHeaders = { "Yc" };
		private readonly String[] CLFlagsUsePrecompiledHeaders = { "Yu" };
		private readonly String[] CLFlagsPathPrecompilerHeaders = { "Fp" };
		private readonly String[] CLFlagsToRemove_WithoutParams = { "P", "EP", "E", "FD", "WX", "diagnostics", "diagnostics:classic", "diagnostics:column", "diagnostics:caret" };
		private readonly String[] CLFlagsToRemove_WithParams = { "Fi", "we" };
		/// <summary>
		/// From "/link" on, nothing is classified, and "/link" itself is dropped too.
		/// </summary>
		private readonly String[] CLFlagsToSkipAfter = { "link" };
		private readonly String[] CLFlagsIncludeDirs = { "I", "AI" };
		private readonly String[] CLFlagsSpecifySource = { "Tc", "Tp" };
		private readonly String CLFlagDefines = "D";

		private readonly String[] KEIL5FlagSeparators = { "-", "--" };
		private readonly String[] KEIL5FlagsToRemove_WithoutParams = { "E", "old_style_preprocessing" };
		private readonly String[] KEIL5FlagsToRemove_WithParams = { "output_dir", "omf_browse" , "depend"};
		private readonly String KEIL5FlagsFlagOutput = "o";
		private readonly String[] KEIL5FlagsIncludeDirs = { "I", "J" };
		private readonly String KEIL5FlagDefines = "D";

		private readonly String[] IARFlagSeparators = { "-", "--" };
		private readonly String[] IARFlagsToRemove_WithoutParams = { "IDE2", "remarks", "enable_multibytes", "utf8_text_in", "warnings_are_errors" };
		private readonly String[] IARFlagsToRemove_WithParams = { "text_out", "source_encoding" };
		/// <summary>
		/// The value of this flag comes from the following argument, not from text glued to the
		/// flag.
		/// </summary>
		private readonly String[] IARFlagsToRemove_WithSeparatedParams = { "preprocess" };
		private readonly String IARFlagsFlagOutput = "o";
		private readonly String[] IARFlagsIncludeDirs = { "I", "system_include_dir" };
		private readonly String IARFlagDefines = "D";

		private readonly String[] TiArmCGTFlagSeparators = { "-", "--" };
		private readonly String[] TiArmCGTFlagsToRemove_WithoutParams = { "preproc_dependency", "ppd", "preproc_includes", "ppi", "preproc_macros", "ppm", "preproc_only", "ppo", "preproc_with_comment", "ppc", "preproc_with_compile", "ppa", "preproc_with_line", "ppl" };
		private readonly String[] TiArmCGTFlagsToRemove_WithParams = { "fa", "asm_file=", "preproc_dependency=", "preproc_includes=", "preproc_macros=", "eo", "obj_extension=" };
		private readonly String TiArmCGTFlagsFlagOutput = "o";
		/// <summary>
		/// Keys ending in '=' make the value everything after the '='; "--include_path=inc" gives
		/// "inc".
		/// </summary>
		private readonly String[] TiArmCGTFlagsIncludeDirs = { "I", "include_path=" };
		private readonly String[] TiArmCGTFlagsSpecifySource = { "fc", "fp", "c_file=", "cpp_file=" };
		private readonly String TiArmCGTFlagDefines = "D";

		public CommandLineArguments(String commandLine)
		{
			originalArgsList = SplitArgs(commandLine);
		}


		//throws exception

		public List<CompilerArgument> CreatePreprocessorCommandLine(CLMonitoringPreprocessor preprocessor, String currentDirectory, String imagePath, out String commandLine, out List<String> IncludeDirs,
			Dictionary<String, List<String>> precompiledHeaderIncludes, out String usePrecompiledHeaderKey)
		{
			// Returns only the source arguments; commandLine receives every kept argument,
			// escaped, each followed by a space so that later text can be appended directly.
			List<CompilerArgument> sourceArgsList;
			List<String> universalArgsList;

			ParseOriginalCommandLine(preprocessor, currentDirectory, imagePath, out universalArgsList, out sourceArgsList, out IncludeDirs, precompiledHeaderIncludes, out usePrecompiledHeaderKey);

			commandLine = AppendCommandLineWithArgs(preprocessor, String.Empty, universalArgsList.ToArray());

			return sourceArgsList;
		}

		/// <summary>
		/// Adds flags that send preprocessed output to preprocessingFileName, then the source.
		/// Every toolchain except CL and clang-cl gets forward slashes in both paths.
		/// </summary>
		public String AppendCommandLineWithSourceAndPreprocessingFlags(CLMonitoringPreprocessor preprocessor, String commandLine, CompilerArgument sourceFile, String preprocessingFileName, Version compilerVersion)
		{
			switch (preprocessor)
			{
			case CLMonitoringPreprocessor.CL:
			case CLMonitoringPreprocessor.CLANG_CL:
				// The /Fi path is quoted here without escaping. The source flag and path are
				// passed as two arguments, so "/Tp" and the path come out as separate tokens. A
				// plain source has an empty Flag, which adds only a space.
				return AppendCommandLineWithArgs(preprocessor, commandLine + " " +
													String.Format("/P /Fi\"{0}\"", preprocessingFileName) + " ",
													sourceFile.Flag, sourceFile.Parameter);
			case CLMonitoringPreprocessor.GCC:
			case CLMonitoringPreprocessor.CLANG:
				return AppendCommandLineWithArgs(preprocessor, commandLine,
							"-w", "-E", "-o", preprocessingFileName.Replace('\\', '/'), sourceFile.Parameter.Replace('\\', '/'));

			case CLMonitoringPreprocessor.KEIL5Arm:
				return AppendCommandLineWithArgs(preprocessor, commandLine,
							"-W", "-E", "-o", preprocessingFileName.Replace('\\', '/'), sourceFile.Parameter.Replace('\\', '/'));

			case CLMonitoringPreprocessor.IARArm:
				// Major version 7 or lower uses "--enable_multibytes" and "--preprocess=nl"; later
				// versions set the source and text encodings to "locale" and use "--preprocess=n".
				if (compilerVersion.Major <= 7)
					return AppendCommandLineWithArgs(preprocessor, commandLine,
							"--no_warnings", "--silent", "--enable_multibytes", "--preprocess=nl", preprocessingFileName.Replace('\\', '/'), sourceFile.Parameter.Replace('\\', '/'));
				else		
					return AppendCommandLineWithArgs(preprocessor, commandLine,
							"--no_warnings", "--silent", "--source_encoding", "locale", "--text_out", "locale", "--preprocess=n", preprocessingFileName.Replace('\\', '/'), sourceFile.Parameter.Replace('\\', '/'));

			case CLMonitoringPreprocessor.TiArmCGT:
				return AppendCommandLineWithArgs(preprocessor, commandLine,
							"--no_warnings", "--preproc_only", "--preproc_with_line", "--output_file=" + preprocessingFileName.Replace('\\', '/'), sourceFile.Parameter.Replace('\\', '/'));

			default:
				// Any other preprocessor value throws.
				throw new ObmeRixException("Incorrect Preprocessor");
			}
		}

		/// <summary>
		/// Builds the lower-cased path of the preprocessed file. Example: "src\a.cpp" in "C:\w"
		/// gives "c:\w\a.evbenor-studio.i". A name without a dot keeps the whole name.
		/// </summary>
		public static String GetIFIleName(String sourceName, string currentDirectory)
		{
			String suffix = @".EVBENOR-Studio.i";

			int index = sourceName.LastIndexOf('.');
			String preprocessName = index < 0 ? (sourceName + suffix) : (sourceName.Substring(0, index) + suffix);
			// A separator is added only when the directory lacks one, so "C:\w" and "C:\w\" give
			// the same path.
			if (!currentDirectory.EndsWith(@"\") && !currentDirectory.EndsWith("/"))
				currentDirectory += Path.DirectorySeparatorChar;
			// Path.GetFileName drops the source's own directory, so the output always lands in
			// currentDirectory.
			preprocessName = currentDirectory + Path.GetFileName(preprocessName);
			// The whole path is lowercased, directory included.
			return preprocessName.ToLower();
		}

		private Boolean isAsmSourceExtension(String argument)
		{
			// Needs at least one character before the dot, so ".s" alone does not match; "x.S"
			// does, because case is ignored.
			Regex regex = new Regex(@"(.+?\.)((s)|(asm))$", RegexOptions.IgnoreCase);
			return regex.Match(argument).Success;
		}

		private Boolean isCSourceExtension(String argument)
		{
			// Only .c, .cc, .cpp and .cxx count; a header such as "a.h" does not.
			Regex regex = new Regex(@"(.+?\.)((c)|(cc)|(cpp)|(cxx))$", RegexOptions.IgnoreCase);
			return regex.Match(argument).Success;
		}

		/// <summary>
		/// Returns null if the native call fails or if only the executable remains after blank
		/// arguments are dropped; SplitCorrect reports that null.
		/// </summary>
		private static List<String> SplitArgs(String unsplitArgumentLine)
		{
			Int32 numberOfArgs;
			IntPtr ptrToSplitArgs;

			List<String> argumentsList = new List<string>();

			ptrToSplitArgs = NativeMethods.CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);
			if (ptrToSplitArgs == IntPtr.Zero)
				return null;

			try
			{
				for (Int32 i = 0; i < numberOfArgs; i++)
				{
					// argv is an array of pointers, so entry i lies at byte offset i *
					// IntPtr.Size.
					string arg = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrToSplitArgs, i * IntPtr.Size));
					if (!string.IsNullOrEmpty(arg.Trim()))
						argumentsList.Add(arg);
				}
			}
			finally
			{
				// Freed in finally, so the native block is released even if reading a string
				// throws.
				NativeMethods.LocalFree(ptrToSplitArgs);
			}
			if (argumentsList.Count <= 1)
				return null;
			return argumentsList;
		}

		/// <summary>
		/// Returns the text after Flag, or empty when the argument is exactly Flag; for "-I",
		/// "-Iinc" gives "inc", and "-I" gives "", which makes the caller look at the next
		/// argument.
		/// </summary>
		private String SplitCompilerFlagArgument(String FullArgument, String Flag)
		{
			if (!FullArgument.StartsWith(Flag) || FullArgument.Length == Flag.Length)
				return string.Empty;
			return FullArgument.Substring(Flag.Length);
		}

		/// <summary>
		/// Classifies arguments from index 1 onward, because index 0 is the executable (or the
		/// "-Wp" piece in a recursive call). It returns one CompilerArgument per kept argument; a
		/// flag whose value was taken from the next argument yields one entry for both.
		/// </summary>
		private IEnumerable<CompilerArgument> IdentifyArguments(CLMonitoringPreprocessor preprocessor, String CurrentDirectory,
																String[] Separators, Dictionary<String, ArgumentIdentity> FlagIdentities, 
																List<String> originalArgsList)
		{
			List<CompilerArgument> compilerArgumentsList = new List<CompilerArgument>();

			for (int i = 1; i < originalArgsList.Count; i++)
			{
				String arg = originalArgsList[i];

				Boolean isFlag = false;

				Boolean isFlagParamSplited = false;

				String usedSeparator = String.Empty;
				// Longer separators are tried first, so "--depend" is split as "--" plus "depend"
				// rather than "-" plus "-depend".
				foreach (var separator in Separators.OrderByDescending(x => x.Length))
					if (arg.StartsWith(separator))
					{
						usedSeparator = separator;
						isFlag = true;
						break;
					}

				if (isFlag)
				{
					String flag = null;
					String flagParam = null;
					Boolean removeForPreprocessing = false;

					ArgumentIdentity identity = ArgumentIdentity.UnknownCompilerFlag;

					Boolean SeparatorsCheckRequired = false;

					// Keys are tried in enumeration order, and the first prefix match that is not
					// rejected decides the identity.
					foreach (var FlagIdentity in FlagIdentities)
					{
						if (arg.StartsWith(usedSeparator + FlagIdentity.Key))
						{
							identity = FlagIdentity.Value;
							if (identity == ArgumentIdentity.PassOptionToPreprocessorFlag)
							{
								List<string> subArgs = new List<string>(arg.Split(','));
								compilerArgumentsList.AddRange(IdentifyArguments(preprocessor, CurrentDirectory, Separators, FlagIdentities, subArgs));
								break;
							}
							else
							{
								// A no-parameter flag with extra text is rejected here, and the
								// loop goes on to later keys; "-MF" fails "M" and then matches
								// "MF".
								if (identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithoutParameter
										&& arg.Length != usedSeparator.Length + FlagIdentity.Key.Length)
									identity = ArgumentIdentity.UnknownCompilerFlag;
								else
								{
									// No-parameter and separated-parameter flags take no glued
									// value; every other identity gets the text after the key.
									if (identity != ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithoutParameter
											&& identity != ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithSeparatedParameter)
										flagParam = SplitCompilerFlagArgument(arg, usedSeparator + FlagIdentity.Key);
									flag = usedSeparator + FlagIdentity.Key;
									SeparatorsCheckRequired = true;
									break;
								}
							}
						}
					}

					// The pieces of the split argument were already added by the recursive call;
					// the original argument itself is not added.
					if (identity == ArgumentIdentity.PassOptionToPreprocessorFlag)
						continue;

					if (identity == ArgumentIdentity.FlagToSkipAfter)
						break;

					if (SeparatorsCheckRequired)
					{
						// If a flag that takes a value has none glued on, the next argument
						// becomes its value. That happens only if the next argument does not start
						// with the same separator and, unless the flag names a source, does not
						// look like a C/C++ file. So "/I inc" gives "inc", but in "-o a.c" the
						// "a.c" stays a separate argument.
						if (String.IsNullOrEmpty(flagParam) && i < originalArgsList.Count - 1)
							if (identity == ArgumentIdentity.DefineFlag ||
								identity == ArgumentIdentity.IncludeFlag ||
								identity == ArgumentIdentity.OutputFlag ||
								identity == ArgumentIdentity.PrecompileHeaderCreate ||
								identity == ArgumentIdentity.PrecompileHeaderUse ||
								identity == ArgumentIdentity.SourceFile ||
								identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithParameter ||
								identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithSeparatedParameter)
							{
								String flagParamString = originalArgsList[i + 1];
								// Surrounding quotes are stripped only when the first and last
								// characters are equal, as in "\"inc\"" giving inc.
								if (flagParamString.First() == flagParamString.Last())
									flagParamString = flagParamString.Trim('"');
								if (!flagParamString.StartsWith(usedSeparator))
									if (identity == ArgumentIdentity.SourceFile || !isCSourceExtension(flagParamString))
									{
										isFlagParamSplited = true;
										flagParam = flagParamString;
									}
							}

						// Output flags, source flags and the removal lists are left out of the
						// rebuilt command line; the file is given again per source by
						// AppendCommandLineWithSourceAndPreprocessingFlags.
						if (identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithoutParameter
								|| identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithParameter
								|| identity == ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithSeparatedParameter
								|| identity == ArgumentIdentity.OutputFlag
								|| identity == ArgumentIdentity.SourceFile)
							removeForPreprocessing = true;

						// A source flag's path is expanded against CurrentDirectory. A missing
						// file or a failed expansion turns it into OtherParameter, but it is still
						// removed from the command line.
						if (identity == ArgumentIdentity.SourceFile)
						{
							String flagParamFullPath = flagParam;
							if (PathUtils.ExpandRelativePath(ref flagParamFullPath, CurrentDirectory))
							{
								if (!File.Exists(flagParamFullPath))
									identity = ArgumentIdentity.OtherParameter;
								flagParam = flagParamFullPath;
							}
							else
								identity = ArgumentIdentity.OtherParameter;
						}
					}
					else
					{
						// An unknown flag is kept whole as Flag with no parameter.
						flag = arg;
						flagParam = String.Empty;
					}
					compilerArgumentsList.Add(new CompilerArgument(preprocessor, identity, removeForPreprocessing, flag, flagParam));
				}
				else
				{
					var cArg = arg;

					// A bare argument that looks like a source is expanded. If the file exists it
					// becomes a SourceFile; if not, an OtherParameter that is still removed. If
					// expansion fails, the raw argument is kept as an OtherParameter.
					if (isCSourceExtension(arg) || isAsmSourceExtension(arg))
						if (PathUtils.ExpandRelativePath(ref cArg, CurrentDirectory))
						{
							if (File.Exists(cArg))
								compilerArgumentsList.Add(new CompilerArgument(preprocessor, ArgumentIdentity.SourceFile, true, String.Empty, cArg));
							else
								compilerArgumentsList.Add(new CompilerArgument(preprocessor, ArgumentIdentity.OtherParameter, true, string.Empty, cArg));
							continue;
						}

					compilerArgumentsList.Add(new CompilerArgument(preprocessor, ArgumentIdentity.OtherParameter, false, arg));
				}
				// Skips the argument already used as this flag's value.
				if (isFlagParamSplited)
					i++;
			}
			return compilerArgumentsList;
		}

		/// <summary>
		/// Chooses one toolchain's tables, builds the flag-to-identity map, classifies the
		/// arguments, and fills the out lists. It also resolves the precompiled-header path for CL
		/// and clang-cl.
		/// </summary>
		private void ParseOriginalCommandLine(CLMonitoringPreprocessor preprocessor, String currentDirectory, String imagePath, out List<String> universalArgsList, out List<CompilerArgument> sourceArgsList, out List<String> includeDirs, Dictionary<String, List<String>> precompiledHeaderIncludes, out String usePrecompiledHeaderKey)
		{
			universalArgsList = new List<string>();
			sourceArgsList = new List<CompilerArgument>();
			includeDirs = new List<String>();
			usePrecompiledHeaderKey = string.Empty;

			// Empty defaults mean a toolchain without a category simply adds no keys for it.
			String[] FlagsToRemove_WithoutParams = new String[0];
			String[] FlagsToRemove_WithParams = new String[0];
			String[] FlagsToRemove_WithSeparatedParams = new String[0];
			String[] FlagsCreatePrecompiledHeaders = new String[0];
			String[] FlagsUsePrecompiledHeaders = new String[0];
			String[] FlagsPathPrecompilerHeaders = new String[0];
			String[] FlagsToSkipAfter = new String[0];
			String[] FlagsSpecifySource = new String[0];

			String[] IncludeFlags = new String[0];
			String PassOptionToPreprocessorFlag = null;
			String DefineFlag = null;
			String OutputFlag = null;
			String BackEndFlag = null;
			String[] Separators = null;

			switch (preprocessor)
			{
				case CLMonitoringPreprocessor.CLANG:
				{
					FlagsToRemove_WithoutParams = GCCFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = ClangFlagsToRemove_WithParams;
					IncludeFlags = ClangFlagsIncludeDirs;
					DefineFlag = GCCFlagDefines;
					OutputFlag = GCCFlagOutput;
					Separators = GCCFlagSeparators;
					FlagsToSkipAfter = new String[0];
					FlagsSpecifySource = new String[0];
					BackEndFlag = ClangBackEndFlag;
				}
				break;
				case CLMonitoringPreprocessor.GCC:
				{
					FlagsToRemove_WithoutParams = GCCFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = GCCFlagsToRemove_WithParams;
					IncludeFlags = GCCFlagsIncludeDirs;
					PassOptionToPreprocessorFlag = GCCFlagPassOptionToPreprocessor;
					DefineFlag = GCCFlagDefines;
					OutputFlag = GCCFlagOutput;
					Separators = GCCFlagSeparators;
					FlagsToSkipAfter = new String[0];
					FlagsSpecifySource = new String[0];
				}
				break;
				case CLMonitoringPreprocessor.CL:
				{
					FlagsToRemove_WithoutParams = CLFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = CLFlagsToRemove_WithParams;
					IncludeFlags = CLFlagsIncludeDirs;
					DefineFlag = CLFlagDefines;
					FlagsCreatePrecompiledHeaders = CLFlagsCreatePrecompiledHeaders;
					FlagsUsePrecompiledHeaders = CLFlagsUsePrecompiledHeaders;
					FlagsPathPrecompilerHeaders = CLFlagsPathPrecompilerHeaders;
					Separators = CLFlagSeparators;
					FlagsToSkipAfter = CLFlagsToSkipAfter;
					FlagsSpecifySource = CLFlagsSpecifySource;
				}
				break;
				case CLMonitoringPreprocessor.CLANG_CL:
				{
					FlagsToRemove_WithoutParams = CLFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = CLFlagsToRemove_WithParams;
					IncludeFlags = CLFlagsIncludeDirs;
					DefineFlag = CLFlagDefines;
					FlagsCreatePrecompiledHeaders = CLFlagsCreatePrecompiledHeaders;
					FlagsUsePrecompiledHeaders = CLFlagsUsePrecompiledHeaders;
					FlagsPathPrecompilerHeaders = CLFlagsPathPrecompilerHeaders;
					Separators = CLFlagSeparators;
					FlagsToSkipAfter = CLFlagsToSkipAfter;
					FlagsSpecifySource = CLFlagsSpecifySource;
					BackEndFlag = ClangBackEndFlag;
				}
				break;
				case CLMonitoringPreprocessor.KEIL5Arm:
				{
					FlagsToRemove_WithoutParams = KEIL5FlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = KEIL5FlagsToRemove_WithParams;
					IncludeFlags = KEIL5FlagsIncludeDirs;
					DefineFlag = KEIL5FlagDefines;
					OutputFlag = KEIL5FlagsFlagOutput;
					Separators = KEIL5FlagSeparators;
					FlagsToSkipAfter = new String[0];
					FlagsSpecifySource = new String[0];
				}
				break;
				case CLMonitoringPreprocessor.IARArm:
				{
					FlagsToRemove_WithoutParams = IARFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = IARFlagsToRemove_WithParams;
					FlagsToRemove_WithSeparatedParams = IARFlagsToRemove_WithSeparatedParams;
					IncludeFlags = IARFlagsIncludeDirs;
					DefineFlag = IARFlagDefines;
					OutputFlag = IARFlagsFlagOutput;
					Separators = IARFlagSeparators;
					FlagsToSkipAfter = new String[0];
					FlagsSpecifySource = new String[0];
				}
				break;
				case CLMonitoringPreprocessor.TiArmCGT:
				{
					FlagsToRemove_WithoutParams = TiArmCGTFlagsToRemove_WithoutParams;
					FlagsToRemove_WithParams = TiArmCGTFlagsToRemove_WithParams;
					IncludeFlags = TiArmCGTFlagsIncludeDirs;
					DefineFlag = TiArmCGTFlagDefines;
					OutputFlag = TiArmCGTFlagsFlagOutput;
					Separators = TiArmCGTFlagSeparators;
					FlagsToSkipAfter = new String[0];
					FlagsSpecifySource = TiArmCGTFlagsSpecifySource;
				}
				break;
				default:
				{
					throw new ObmeRixException("Preprocessor is not supported!");
				}
			}

			// Dictionary.Add throws on a duplicate, so a flag may appear in only one category per
			// toolchain. The order of addition matters: Keil's "omf_browse" is added before the
			// output flag "o", so "--omf_browse=x" is not read as an output flag.
			Dictionary<String, ArgumentIdentity> FlagIdentities = new Dictionary<string, ArgumentIdentity>();
			foreach (var FlagToRemove_WithoutParams in FlagsToRemove_WithoutParams)
				FlagIdentities.Add(FlagToRemove_WithoutParams, ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithoutParameter);
			foreach (var FlagToRemove_WithParams in FlagsToRemove_WithParams)
				FlagIdentities.Add(FlagToRemove_WithParams, ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithParameter);
			foreach (var flagToRemove_WithSeparatedParams in FlagsToRemove_WithSeparatedParams)
				FlagIdentities.Add(flagToRemove_WithSeparatedParams, ArgumentIdentity.OtherCompilerFlagToRemoveForPreprocessingWithSeparatedParameter);
			foreach (var IncludeFlag in IncludeFlags)
				FlagIdentities.Add(IncludeFlag, ArgumentIdentity.IncludeFlag);
			foreach (var FlagCreatePch in FlagsCreatePrecompiledHeaders)
				FlagIdentities.Add(FlagCreatePch, ArgumentIdentity.PrecompileHeaderCreate);
			foreach (var FlagUsePch in FlagsUsePrecompiledHeaders)
				FlagIdentities.Add(FlagUsePch, ArgumentIdentity.PrecompileHeaderUse);
			foreach (var FlagPathPchP in FlagsPathPrecompilerHeaders)
				FlagIdentities.Add(FlagPathPchP, ArgumentIdentity.PrecompileHeaderPath);
			foreach (var FlagSkipAfter in FlagsToSkipAfter)
				FlagIdentities.Add(FlagSkipAfter, ArgumentIdentity.FlagToSkipAfter);
			foreach (var FlagSpecifySource in FlagsSpecifySource)
				FlagIdentities.Add(FlagSpecifySource, ArgumentIdentity.SourceFile);

			if (!String.IsNullOrEmpty(OutputFlag))
				FlagIdentities.Add(OutputFlag, ArgumentIdentity.OutputFlag);
			if (!String.IsNullOrEmpty(DefineFlag))
				FlagIdentities.Add(DefineFlag, ArgumentIdentity.DefineFlag);
			if (!String.IsNullOrEmpty(BackEndFlag))
				FlagIdentities.Add(BackEndFlag, ArgumentIdentity.BackEndFlag);
			if (!String.IsNullOrEmpty(PassOptionToPreprocessorFlag))
				FlagIdentities.Add(PassOptionToPreprocessorFlag, ArgumentIdentity.PassOptionToPreprocessorFlag);

			// Collects the Flag text of OtherParameter entries; GetClPrecompiledHeaderPath uses
			// them when there is exactly one.
			List<String> originalArgs = new List<String>();
			CompilerArgument pchPathFlag;
			CompilerArgument pchFlag;
			pchPathFlag = pchFlag = null;

			foreach (var compilerArgument in IdentifyArguments(preprocessor, currentDirectory, Separators, FlagIdentities, originalArgsList))
			{
				// Kept flags are rebuilt with their value glued on, so "/I inc" is emitted as
				// "/Iinc".
				if (!compilerArgument.RemoveForPreprocessing)
				{
					if (!string.IsNullOrEmpty(compilerArgument.Parameter))
					{
						var flag = compilerArgument.Flag;
						var value = compilerArgument.Parameter;

						/// Hook for IAR ARM supporting strange outer issue: quotes inside quotes when application is preprocessing.
						/// IAR pre-preprocessor keeps single back slashes, post-preprocessor doubles them.
						if (preprocessor == CLMonitoringPreprocessor.IARArm && compilerArgument.Identify == ArgumentIdentity.IncludeFlag)
						{
							// Collapses doubled forward slashes in IAR include paths before they
							// are emitted.
							value = value.Replace(@"//", @"/");
						}

						universalArgsList.Add(flag + value);
					}
					else
					{
						universalArgsList.Add(compilerArgument.Flag);
					}
				}

				switch (compilerArgument.Identify)
				{
					case ArgumentIdentity.SourceFile:
					{
						// Assembly sources are removed from the command line but not returned, so
						// they are never preprocessed.
						if (!isAsmSourceExtension(compilerArgument.Parameter))
							sourceArgsList.Add(compilerArgument);

						break;
					}
					case ArgumentIdentity.OtherParameter:
					{
						originalArgs.Add(compilerArgument.Flag);
						break;
					}
					case ArgumentIdentity.IncludeFlag:
					{
						if (!String.IsNullOrEmpty(compilerArgument.Parameter))
						{
							// A value may hold several directories separated by ';'. Each is
							// expanded, and any that fail to expand are dropped.
							String[] includeDirectories = compilerArgument.Parameter.Split(';');
							foreach (var includeDir in includeDirectories)
							{
								String includeDirFullPath = includeDir;
								if (PathUtils.ExpandRelativePath(ref includeDirFullPath, currentDirectory))
									includeDirs.Add(includeDirFullPath);
							}

						}
						break;
					}
					case ArgumentIdentity.PrecompileHeaderCreate:
					case ArgumentIdentity.PrecompileHeaderUse:
					{
						// Only the last /Yc or /Yu seen is used.
						pchFlag = compilerArgument;
						break;
					}
					case ArgumentIdentity.PrecompileHeaderPath:
					{
						pchPathFlag = compilerArgument;
						break;
					}
					case ArgumentIdentity.BackEndFlag:
					{
						// A cc1 back-end call has already been handled by the driver call, so it
						// yields no source files and the method returns before the EVBENOR_STUDIO
						// define is added.
						sourceArgsList.Clear();
						return;
					}
				}
			}

			// Precompiled headers are handled only for CL and clang-cl; the other toolchains never
			// fill these variables.
			if (pchFlag != null)
			{
				if (preprocessor == CLMonitoringPreprocessor.CL || preprocessor == CLMonitoringPreprocessor.CLANG_CL)
				{
					IList<String> addIncDirs;
					String pchPath = GetClPrecompiledHeaderPath(pchFlag, pchPathFlag, currentDirectory,
															sourceArgsList, originalArgs, out addIncDirs);
					if (!string.IsNullOrWhiteSpace(pchPath))
						if (pchFlag.Identify == ArgumentIdentity.PrecompileHeaderCreate)
						{
							
							// When a header is created, the directories of the sources and any
							// extra directories are added to this compile's include directories.
							// The list is stored under the header path, so it is the same list
							// object returned through includeDirs.
							foreach (var sourceArgument in sourceArgsList)
								includeDirs.Add(Path.GetDirectoryName(sourceArgument.Parameter));
							includeDirs.AddRange(addIncDirs);

							if (!precompiledHeaderIncludes.ContainsKey(pchPath))
								precompiledHeaderIncludes.Add(pchPath, includeDirs);
							else
								precompiledHeaderIncludes[pchPath] = precompiledHeaderIncludes[pchPath].Union(includeDirs).ToList();
						}
						else
							if (pchFlag.Identify == ArgumentIdentity.PrecompileHeaderUse)
							{
								// The caller gets the key under which a creating compile stored
								// its include directories.
								usePrecompiledHeaderKey = pchPath;
							}
				} // CL & CLANG_CL preprocessors
			} // pchFlag != null

			// Every command line gets a EVBENOR_STUDIO define, built from the toolchain's first
			// separator and its define flag.
			universalArgsList.Add(Separators[0] + DefineFlag + "EVBENOR_STUDIO");
		}

		/// <summary>
		/// Resolves the .pch path from /Fp when present, otherwise from the /Yc or /Yu value, and
		/// otherwise from a single other parameter or a single source. It returns empty when the
		/// path cannot be expanded against currentDirectory.
		/// </summary>
		private static String GetClPrecompiledHeaderPath(CompilerArgument pchArg, CompilerArgument pchPathArg, String currentDirectory,
														 IList<CompilerArgument> sourceArgs, IList<String> otherParams, 
														 out IList<String> additionalIncludeDirs)
		{
			additionalIncludeDirs = new List<string>();

			if (pchArg.Preprocessor != CLMonitoringPreprocessor.CL && pchArg.Preprocessor != CLMonitoringPreprocessor.CLANG_CL)
			{
				throw new ArgumentException("This method supports only CL-style arguments.");
			}

			String absPchPath = string.Empty;

			// /Yu and /Yc
			if (pchPathArg != null)
			{
				// An /Fp value naming a directory gets a separator and a default file name; a name
				// without an extension gets ".pch", so "/Fpbuild\app" gives "build\app.pch".
				var pchPath = string.IsNullOrWhiteSpace(Path.GetFileName(pchPathArg.Parameter))
					              ? pchPathArg.Parameter + Path.DirectorySeparatorChar + "vcx0.pch"
					              : pchPathArg.Parameter;

				absPchPath = pchPath;
				if (Path.GetExtension(absPchPath).Equals(string.Empty))
					absPchPath += ".pch";

				// With exactly one other parameter, that parameter's directory becomes an extra
				// include directory.
				if (otherParams.Count == 1)
				{
					String otherPathFlagValue = otherParams.First();
					if (PathUtils.ExpandRelativePath(ref otherPathFlagValue, currentDirectory))
						additionalIncludeDirs.Add(Path.GetDirectoryName(otherPathFlagValue));
				}
			}
			else if (!string.IsNullOrWhiteSpace(pchArg.Parameter)) // /YcC:\EVBENOR-Studio\pd_vcl07\CppSimple\Stdafx.cpp
			{
				// The extension is replaced, so "/Ycstdafx.h" gives "stdafx.pch".
				var extension = Path.GetExtension(pchArg.Parameter);
				absPchPath = string.IsNullOrWhiteSpace(extension)
					             ? pchArg.Parameter + ".pch"
					             : pchArg.Parameter.Substring(0, pchArg.Parameter.Length - extension.Length) + ".pch";
			}
			else
			{
				var fileName = string.Empty;

				// The single other parameter is preferred over a single source; with neither,
				// fileName stays empty.
				if (otherParams.Count == 1)
				{
					String otherPathFlagValue = otherParams.First();
					if (PathUtils.ExpandRelativePath(ref otherPathFlagValue, currentDirectory))
						additionalIncludeDirs.Add(Path.GetDirectoryName(otherPathFlagValue));
					fileName = otherPathFlagValue;
				}
				else if (sourceArgs.Count == 1)
				{
					fileName = sourceArgs.First().Parameter;
				}

				var extension = Path.GetExtension(fileName);
				absPchPath = string.IsNullOrWhiteSpace(extension)
					             ? fileName + ".pch"
					             : fileName.Substring(0, fileName.Length - extension.Length) + ".pch";
			}

			return PathUtils.ExpandRelativePath(ref absPchPath, currentDirectory) ? 
				absPchPath : 
				String.Empty;
		}

		/// <summary>
		/// Escapes each argument and appends it followed by a space. For GCC, backslashes and
		/// single quotes are escaped first and double quotes second; for other toolchains only
		/// double quotes are escaped.
		/// </summary>
		private static String AppendCommandLineWithArgs(CLMonitoringPreprocessor preprocessor, String oldCommandLine, params string[] argsList)
		{
			string result = oldCommandLine;
			for (int i = 0; i < argsList.Length; ++i)
			{
				// This is not a great solution because an argument could have spaces and other problematic symbols (like semi-colon,
				// single/double quotes, paired parentheses).
				// Ideally, the whole command-line should be recorded as-is rather than split.
				string Arg;
				if (preprocessor == CLMonitoringPreprocessor.GCC)
				{
					Arg = EscapeForResponseFile(argsList[i], '\\', '\'');
					Arg = EscapeForResponseFile(Arg, '"');
				}
				else
					Arg = EscapeForResponseFile(argsList[i], '"');

				// Arguments containing a space or '=' are wrapped in double quotes.
				if (Arg.Contains(" ") || Arg.Contains("="))
				{
					// A single trailing backslash would escape the closing quote, so one more is
					// added: C:\my dir\ becomes "C:\my dir\\".
					if (!Arg.EndsWith(@"\\") && Arg.EndsWith(@"\"))
						result += @"""" + Arg + @"\"" ";
					else
						result += @"""" + Arg + @""" ";
				}
				else
					result += Arg + " ";
			}
			return result;
		}

		/// <summary>
		/// Throws if no symbols are given or if one is outside SymbolsToEscapeInRsp.
		/// </summary>
		private static string EscapeForResponseFile(string argument, params char[] symbolsToEscape)
		{
			if (symbolsToEscape.Length == 0)
				throw new ArgumentException("Symbols to escape sequence can't be empty.");

			foreach (var symbol in symbolsToEscape)
				if (!CommandLineArguments.SymbolsToEscapeInRsp.Contains(symbol))
					throw new ArgumentException(string.Format("Incorrect symbol to escape: {0}.", symbol));

			// We escape characters only in '"'-quoted arguments and can't use in our app
			// such characters as line-end '\n' and '\r', because command line with such
			// arguments causes error on a command-line '\n' or '\r' parse stage and an argument is simply absent
			// or broken. The following characters aren't allowed by the system as filename chars:
			// < > : " / \ | ? *;
			// The other is uses with escape character: '\' and ''';

			var sb = new StringBuilder(argument.Length * 2);
			for (int i = 0; i < argument.Length; )
			{
				// A backslash followed by an escapable character is copied as a pair, even when
				// that character is not in symbolsToEscape. For GCC, C:\x first becomes C:\\x; in
				// the double-quote pass, that \\ pair is copied unchanged.
				if (argument[i].Equals('\\') &&
				    i != argument.Length - 1 &&
				    SymbolsToEscapeInRsp.Contains(argument[i + 1]))
				{
					// Pass already escaped sequences
					// If token isn't escaped sequence (during this step), next step will add escape char inside it
					sb.Append(argument[i]);
					sb.Append(argument[i + 1]);
					i += 2;
				}
				else
				{
					// Concatenate all "to escape" symbols with escaped symbols
					if (symbolsToEscape.Contains(argument[i]))
						sb.Append('\\');

					sb.Append(argument[i]);
					++i;
				}
			}

			return sb.ToString();
		}
	}
}
