/*
 * Command-line tool with three verbs that prepare compilation dumps for analysis.
 * appendSourcesList adds a compiled file's full path to a list file. filterDump reads compiler
 * process records from an existing dump, or rebuilds them from a uVision .bat file, drops the
 * records whose last quoted source is not in the list, writes the rest as a new dump and empties
 * the list. enableBatFileGeneration switches a uVision project to emit that .bat file. The list is
 * therefore filled by repeated appendSourcesList calls before one filterDump consumes it, and Main
 * maps every outcome to an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CommandLine;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.CLMonitoring;
using BelraVex.ObmeRix.CommonTypes;
using System.Xml;
using System.Xml.Linq;

// ReSharper disable once CheckNamespace
namespace BelraVex.CLMonitorDumpFilter {
	/////////////////////////////////////////////////
	// Command line parsing
	/////////////////////////////////////////////////
	
	internal class CLMonitorDumpFilterCmdArgs {

		[VerbOption(VerbArgNames.AppendSourcesList.LongName, HelpText = VerbArgNames.AppendSourcesList.Help)]
		public CreateAnalysisListSubArgs CreateAnalysisList { get; set; }

		[VerbOption(VerbArgNames.FilterDump.LongName, HelpText = VerbArgNames.FilterDump.Help)]
		public CreateDumpSubArgs CreateDump { get; set; }

		[VerbOption(VerbArgNames.EnableBatFileGeneration.LongName, HelpText = VerbArgNames.EnableBatFileGeneration.Help)]
		public SwitchBatSubArgs SwitchBat { get; set; }

		[ParserState]
		public IParserState LastParserState { get; set; }

		/// <summary>
		/// Builds the help text for the help verb and for failed parses; parser errors from
		/// LastParserState appear under an ERROR(S) heading only when rendering them produced text.
		/// </summary>
		[HelpVerbOption(VerbArgNames.Help.LongName)]
		public string GetUsage(string verb) {
			var help = CommandLine.Text.HelpText.AutoBuild(this, verb);
			
			help.AddPreOptionsLine(Environment.NewLine + Resources.AboutObmeRix);

			help.AddPreOptionsLine(Environment.NewLine + "Usage: Command <arguments>");
			
			help.Heading = EnvironmentUtils.GetEVBENORToolHeading();

			if (LastParserState != null && LastParserState.Errors.Any()) { // Parsing error detected
				var errors = help.RenderParsingErrorsText(this, 2);

				if (!string.IsNullOrEmpty(errors)) {
					help.AddPreOptionsLine(Environment.NewLine + "ERROR(S):");
					help.AddPreOptionsLine(errors);
				}
			}

			return help;
		}
		
		internal class CreateAnalysisListSubArgs {

			[Option(OptionsNames.SourceFilesList.ShortName, OptionsNames.SourceFilesList.Name,
				HelpText = OptionsNames.SourceFilesList.Help, Required = true)]
			public string ListOfSourceFilesToAnalyze { get; set; }
			
			[Option(OptionsNames.SourceFile.ShortName, OptionsNames.SourceFile.Name,
				HelpText = OptionsNames.SourceFile.Help, Required = true)]
			public string FileToCompile { get; set; }
			
		}
		
		/// <summary>
		/// Only the dump source and the output path are required; without a sources list the
		/// records are written out unfiltered, still subject to the empty-dump check.
		/// </summary>
		internal class CreateDumpSubArgs {

			[Option(OptionsNames.CompilationDumpFile.ShortName, OptionsNames.CompilationDumpFile.Name,
				HelpText = OptionsNames.CompilationDumpFile.Help, Required = true)]
			public string SourceForDumpPath { get; set; }

			[Option(OptionsNames.SourceFilesList.ShortName, OptionsNames.SourceFilesList.Name,
				HelpText = OptionsNames.SourceFilesList.Help, Required = false)]
			public string ListOfSourceFilesToAnalyze { get; set; }

			[Option(OptionsNames.FilteredDump.ShortName, OptionsNames.FilteredDump.Name,
				HelpText = OptionsNames.FilteredDump.Help, Required = true)]
			public string DumpFilePath { get; set; }
		}
		
		internal class SwitchBatSubArgs {

			[Option(OptionsNames.ProjectPath.ShortName, OptionsNames.ProjectPath.Name,
				HelpText = OptionsNames.ProjectPath.Help, Required = true)]
			public string ProjectPath { get; set; }
		}

		internal static class VerbArgNames {
			
			internal static class AppendSourcesList {
				public const string LongName = "appendSourcesList";
				public const string Help = "Appends name of compiled source file to specified file.";
			}
			
			internal static class FilterDump {
				public const string LongName = "filterDump";
				public const string Help = "Filters specified dump file (or creates dump file from uVision .bat file) accourding to specified sources list.";
			}
			
			internal static class EnableBatFileGeneration {
				public const string LongName = "enableBatFileGeneration";
				public const string Help = "Enables generation of .bat file with compiler commands for uVision projects.";
			}

			internal static class Help {
				public const string LongName = "help";
			}
		}
		
		internal static class OptionsNames {
			
			internal static class SourceFilesList {
				public const char ShortName = 'f';
				public const string Name = "sourceFilesList";
				public const string Help = "Path to source files list which will be used for filtering dump file.";
			}
			
			internal static class SourceFile {
				public const char ShortName = 's';
				public const string Name = "sourceFile";
				public const string Help = "Path to a source file which will be appended to source file list.";
			}
			
			internal static class CompilationDumpFile {
				public const char ShortName = 'c';
				public const string Name = "compilationDumpFile";
				public const string Help = "Path to either a uVision .bat file or EVBENOR-Studio compilation dump file, which will be used as a source for filtering.";
			}
			
			internal static class FilteredDump {
				public const char ShortName = 'd';
				public const string Name = "filteredDump";
				public const string Help = "Path to filtered compilation dump.";
			}
			
			internal static class ProjectPath {
				public const char ShortName = 'p';
				public const string Name = "project";
				public const string Help = "Path to uVision project.";
			}
		}
	}
	
	/////////////////////////////////////////////////
	// Entrypoint
	/////////////////////////////////////////////////
	
	internal class EntryPoint {

		/// <summary>
		/// These are the process exit codes returned by Main; the parse-failure handler also exits
		/// with IncorrectCMDArgument.
		/// </summary>
		enum ErrorLevels
		{
			Success = 0,
			GeneralException = 1,
			IncorrectCMDArgument = 2,
			NothingToWriteToDump = 3
		}
		
		private static int Main(string[] args) {
			var exitCode = ErrorLevels.Success;
			var commandLineArgs = new CLMonitorDumpFilterCmdArgs();
			
			try {
				using (var parser = new Parser(
					parsingSettings => {
						// передвигаем потоки вывода для совместимости c ms test executor, который не всегда дожидается окончания процесса
						parsingSettings.HelpWriter = Console.Error; // поток вывода для переданного --help/-h аргумента
						parsingSettings.CaseSensitive = true;		// say, -F not equal -f
						// Unknown arguments are skipped instead of failing the parse.
						parsingSettings.IgnoreUnknownArguments = true;
					})) {

					// The callback runs for the parsed verb; each branch casts that verb's options
					// and sets exit code 2 if the cast fails. The final delegate runs on parse
					// failure and ends the process at once with code 2, so the catch and return
					// below are skipped.
					parser.ParseArgumentsStrict(args, commandLineArgs, (argName, argInstance) => {
						// Subverb: cm filterDump <open> <save> <sourcesList>
						if (argName == CLMonitorDumpFilterCmdArgs.VerbArgNames.FilterDump.LongName) {
							var optionsFilter = argInstance as CLMonitorDumpFilterCmdArgs.CreateDumpSubArgs;
							if (optionsFilter != null) { // Hack for using only one VerbOption
								ThrowOnInvalidCmdArgPathToFile(optionsFilter.SourceForDumpPath,
									expectExistence: true,
									argNames: (CLMonitorDumpFilterCmdArgs.OptionsNames.CompilationDumpFile.ShortName,
										CLMonitorDumpFilterCmdArgs.OptionsNames.CompilationDumpFile.Name));

								// Records are read before the sources list is checked, so an
								// unreadable dump source is reported first.
								var compilerProcessInfosToDump = GetCompilerProcessFromFile(optionsFilter.SourceForDumpPath);
								if (optionsFilter.ListOfSourceFilesToAnalyze != null) {
									ThrowOnInvalidCmdArgPathToFile(optionsFilter.ListOfSourceFilesToAnalyze,
										expectExistence: true,
										argNames: (CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFilesList.ShortName,
											CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFilesList.Name));
									FilterDump(compilerProcessInfosToDump, optionsFilter.ListOfSourceFilesToAnalyze);
								}
								// An empty result, whether nothing was read or everything was
								// filtered out, is not written; exit code 3 reports it instead.
								if (compilerProcessInfosToDump.Count > 0) {
									ClMonitoring.WriteCompilationDump(optionsFilter.DumpFilePath, compilerProcessInfosToDump);
								}
								else {
									Console.WriteLine("Compilation dump wasn't created: there is nothing to write to dump file.");
									exitCode = ErrorLevels.NothingToWriteToDump;
								}
							}
							else {
								exitCode = ErrorLevels.IncorrectCMDArgument;
							}
						}
						// Subverb: cm appendSourcesList <file> <list>
						else if (argName == CLMonitorDumpFilterCmdArgs.VerbArgNames.AppendSourcesList.LongName) {
							var optionsAppend = argInstance as CLMonitorDumpFilterCmdArgs.CreateAnalysisListSubArgs;
							if (optionsAppend != null) {
								// Neither path has to exist yet, because the list file is created
								// on first append.
								ThrowOnInvalidCmdArgPathToFile(optionsAppend.FileToCompile,
									expectExistence: false,
									argNames: (CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFile.ShortName,
										CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFile.Name));
								ThrowOnInvalidCmdArgPathToFile(optionsAppend.ListOfSourceFilesToAnalyze,
									expectExistence: false,
									argNames: (CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFilesList.ShortName,
										CLMonitorDumpFilterCmdArgs.OptionsNames.SourceFilesList.Name));
								WriteListOfSourceFilesToAnalyze(optionsAppend.FileToCompile,
									optionsAppend.ListOfSourceFilesToAnalyze);
							}
							else {
								exitCode = ErrorLevels.IncorrectCMDArgument;
							}
						}
						// Subverb: cm enableBatFileGeneration <project>
						else if (argName == CLMonitorDumpFilterCmdArgs.VerbArgNames.EnableBatFileGeneration.LongName) {
							var optionsSwitcher = argInstance as CLMonitorDumpFilterCmdArgs.SwitchBatSubArgs;
							if (optionsSwitcher != null) {
								ThrowOnInvalidCmdArgPathToFile(optionsSwitcher.ProjectPath,
									expectExistence: true,
									argNames: (CLMonitorDumpFilterCmdArgs.OptionsNames.ProjectPath.ShortName,
									CLMonitorDumpFilterCmdArgs.OptionsNames.ProjectPath.Name));
								SwitchBatCreationMode(optionsSwitcher.ProjectPath);
							}
							else {
								exitCode = ErrorLevels.IncorrectCMDArgument;
							}
						}
					}, () => Environment.Exit((int) ErrorLevels.IncorrectCMDArgument)); // automatically displays help
				}
			}
			catch (Exception ex) {
				// Exceptions of the listed types print only their message; any other exception
				// prints in full with its stack trace, and so does a subclass of a listed type,
				// because the match is on exact type.
				if (new[] {
					typeof(UnauthorizedAccessException),
					typeof(XmlException),
					typeof(CompilationDataObtainingException),
					typeof(CommandLineArgumentException),
					typeof(CommandLineArgumentException)
				}.Any(eex => ex.GetType() == eex)) {
					Console.Error.WriteLine(ex.Message);
				}
				else {
					Console.Error.WriteLine(ex);
				}

				// CommandLineArgumentException maps to exit code 2; every other caught exception
				// maps to 1.
				if (ex is CommandLineArgumentException) {
					exitCode = ErrorLevels.IncorrectCMDArgument;
				}
				else {
					exitCode = ErrorLevels.GeneralException;
				}
			}
			return (int) exitCode;
		}
		
		/// <summary>
		/// A file with a .bat extension, in any case, is parsed as a uVision batch file; anything
		/// else goes to ClMonitoring.ReadCompilationDump. Failures are rethrown as
		/// CompilationDataObtainingException, which Main prints by message only.
		/// </summary>
		private static List<ClMonitoring.CompilerProcessInfo> GetCompilerProcessFromFile(string pathToProcessInfoSource) {
			try {
				if (Path.GetExtension(pathToProcessInfoSource).Equals(".bat", StringComparison.OrdinalIgnoreCase)) {
					return ComposeCompilerProcessInfos(pathToProcessInfoSource);
				}
				return ClMonitoring.ReadCompilationDump(pathToProcessInfoSource);
			}
			catch (Exception ex) {
				var message = ex.ToString();
				// For these I/O-style errors only the inner message, or the error's own message,
				// is kept; any other exception puts its full text, stack trace included, into the
				// message.
				if (ex is InvalidDataException || ex is InvalidOperationException || ex is IOException) {
					message = (ex.InnerException ?? ex).Message;
				}
				throw new CompilationDataObtainingException($"An error was received while trying to read compiler processes info {message}.");
			}
		}

		/// <summary>
		/// Removes in place from the given list every record whose source file is not listed, then
		/// empties the list file so that the next round of appends starts from nothing.
		/// </summary>
		private static void FilterDump(List<ClMonitoring.CompilerProcessInfo> compilerProcessInfosToFilter,
			string listOfSourceFilesToAnalyze) {
			// Each line of the list is one path, compared case-insensitively as an exact string;
			// paths are not normalized, so "a\..\b.c" and "b.c" do not match.
			var sourceFiles = new HashSet<string>(File.ReadLines(listOfSourceFilesToAnalyze),
				StringComparer.OrdinalIgnoreCase);
			// Iterating backwards keeps the indexes of the items not yet visited valid after
			// RemoveAt.
			for (var i = compilerProcessInfosToFilter.Count - 1; i >= 0; i--) {
				// The source file is taken to be the last double-quoted token of the command line;
				// for example, armcc -c "src\a.c" with current directory C:\p\ gives C:\p\src\a.c.
				// A record with no quoted token is kept.
				var lastQuotedToken = Regex.Match(compilerProcessInfosToFilter[i].CommandLine, "\"[^\"]*\"", RegexOptions.RightToLeft);
				if (lastQuotedToken.Success) {
					var fileForCheck = lastQuotedToken.Value.Trim('\"');
					if (!Path.IsPathRooted(fileForCheck)) {
						fileForCheck = Path.Combine(compilerProcessInfosToFilter[i].CurrentDirectory, fileForCheck);
					}

					if (!sourceFiles.Contains(fileForCheck)) {
						compilerProcessInfosToFilter.RemoveAt(i);
					}
				}
			}
			File.WriteAllText(listOfSourceFilesToAnalyze, string.Empty);
		}

		/// <summary>
		/// Sets every CreateBatchFile element in the project XML to 1 and writes the file back in
		/// place as UTF-8 without a byte-order mark, keeping whitespace; a project with no such
		/// element is rewritten unchanged.
		/// </summary>
		private static void SwitchBatCreationMode(string projectPath) {
			try {
				XDocument document = XDocument.Load(projectPath, LoadOptions.PreserveWhitespace);
				foreach (XElement target in document.Descendants("CreateBatchFile")) {
					target.Value = "1";
				}
				using (var writer = new XmlTextWriter(projectPath, new UTF8Encoding(false))) {
					document.Save(writer);
				}
			}
			catch (XmlException ex) {
				// Rethrown as XmlException so that Main prints only this prefixed message.
				throw new XmlException("Error occured while trying to change the project file: " + ex.Message);
			}
		}

		private static void WriteListOfSourceFilesToAnalyze(
			string pathToCompiledFile,
			string listOfSourceFilesToAnalyze) {
			// Relative paths are resolved against the current working directory, giving the rooted
			// form that FilterDump compares against.
			if (!Path.IsPathRooted(pathToCompiledFile)) {
				pathToCompiledFile = Path.GetFullPath(pathToCompiledFile);
			}
			// The append runs through EnvironmentUtils.ExecuteSynchronousOperationThroughMutex,
			// keyed by the MD5 of the lowercased list path, so spellings of the same list that
			// differ only in case give the same key.
			EnvironmentUtils.ExecuteSynchronousOperationThroughMutex(() => {
				if (!File.Exists(listOfSourceFilesToAnalyze)) {
					File.Create(listOfSourceFilesToAnalyze).Dispose();
				}
				using (var writer = File.AppendText(listOfSourceFilesToAnalyze)) {
					writer.WriteLine(pathToCompiledFile);
				}
			}, listOfSourceFilesToAnalyze.ToLower().GetMD5(), true);
		}

		/// <summary>
		/// Starts from the current process environment, then applies each set line of the batch
		/// file in order, so later lines override earlier ones and the inherited values; keys
		/// compare case-insensitively.
		/// </summary>
		private static SerializableDictionary<string, string> GetEnvVarsFromBatFile(string[] batFileContent) {
			var envVars = new SerializableDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) {
				envVars.Add((string) entry.Key, (string) entry.Value);
			}

			foreach (var line in batFileContent) {
				Match match = Regex.Match(line, @" *set *(.*=.*)", RegexOptions.IgnoreCase);
				if (match.Success)
				{
					// Splits at the first '=', so the value may itself contain '='; for example,
					// SET INC=a=b gives the name INC and the value a=b. Spaces around the '=' stay
					// in the name and the value.
					var tokens = match.Groups[1].ToString().Trim().Split(new []{'='}, 2);
					var varName = tokens[0];
					var varValue = tokens[1];

					if (envVars.ContainsKey(varName)) {
						envVars[varName] = varValue;
					}
					else {
						envVars.Add(varName, varValue);
					}
				}
			}
			return envVars;
		}

		/// <summary>
		/// Picks lines made of a quoted compiler path, --Via in any case, and a quoted response
		/// file ending in __i, where neither quoted path may contain spaces. For example,
		/// "C:\Keil\armcc" --Via ".\obj\main.__i" gives both tokens with their quotes kept.
		/// </summary>
		private static List<OriginCommandLine> GetOriginCommandLines(IEnumerable<string> batFileContent) {
			var commandLines = new List<OriginCommandLine>();
			foreach (var line in batFileContent) {
				var match = Regex.Match(line, @"(""[^"" ]*"") *--Via *(""[^"" ]*__i"")", RegexOptions.IgnoreCase);
				if (match.Success) {
					commandLines.Add(new OriginCommandLine(match.Groups[1].ToString(), match.Groups[2].ToString()));
				}
			}
			return commandLines;
		}

		/// <summary>
		/// Holds one compiler call as found in the batch file; GetCommandLineOrigin rebuilds it
		/// with this struct's spelling of Via, so the original case of --via is not kept.
		/// </summary>
		private struct OriginCommandLine
		{
			public const string Via = "--Via";

			public string CompilerPath { get; }

			public string ResponseFilePath { get; }

			public OriginCommandLine(string compilerPath, string responseFilePath) {
				CompilerPath = compilerPath;
				ResponseFilePath = responseFilePath;
			}

			public string GetCommandLineOrigin() {
				return $"{CompilerPath} {Via} {ResponseFilePath}";
			}
		}
		
		/// <summary>
		/// Builds one compiler process record per --Via line. The response file is unquoted and
		/// resolved against the current working directory; if it is missing, the line is reported
		/// on stderr and skipped. Each record gets the batch file's directory with a trailing
		/// separator as its working directory, the quoted compiler followed by the response-file
		/// contents as its command line, the unquoted compiler plus .exe as its executable, the
		/// KEIL5Arm preprocessor, the environment built from the batch file, and the original call.
		/// </summary>
		private static List<ClMonitoring.CompilerProcessInfo> ComposeCompilerProcessInfos(string batFilePath) {
			var batFileContent = File.ReadAllLines(batFilePath);
			var envVars = GetEnvVarsFromBatFile(batFileContent);
			var commandLines = GetOriginCommandLines(batFileContent);
			var compilerProcessInfos = new List<ClMonitoring.CompilerProcessInfo>(commandLines.Count);
			foreach (var line in commandLines) {
				if (!File.Exists(Path.GetFullPath(line.ResponseFilePath.Trim('\"')))) {
					Console.Error.WriteLine("Response file not found: " + line.ResponseFilePath);
					continue;
				}
				var processInfo = new ClMonitoring.CompilerProcessInfo(
					0,
					Path.GetDirectoryName(Path.GetFullPath(batFilePath)) + Path.DirectorySeparatorChar,
					line.CompilerPath + " " + GetContentOfRspFileAsOneString(line.ResponseFilePath.Trim('\"')),
					line.CompilerPath.Trim('\"') + ".exe",
					CLMonitoringPreprocessor.KEIL5Arm,
					envVars,
					line.GetCommandLineOrigin());
				compilerProcessInfos.Add(processInfo);
			}
			return compilerProcessInfos;
		}

		/// <summary>
		/// Joins the response file's lines with single spaces, so a multi-line file becomes one
		/// command-line string.
		/// </summary>
		private static string GetContentOfRspFileAsOneString(string responseFilePath) => string.Join(" ", File.ReadAllLines(responseFilePath));

		/// <summary>
		/// Checks in order for an empty path, for invalid characters in the path or file name, and,
		/// when expectExistence is set, for a missing file; the first failure throws
		/// CommandLineArgumentException. When argNames is given, the message gains a line such as
		/// "Argument: -f, --sourceFilesList".
		/// </summary>
		private static void ThrowOnInvalidCmdArgPathToFile(string pathToFile, bool expectExistence, 
			(char ShortName, string Name) argNames = default((char, string))) {
			string originalMessage;
			if (string.IsNullOrWhiteSpace(pathToFile)) {
				originalMessage = "Expected path can't be null or empty.";
			}
			else if (!PathUtils.IsPathValid(pathToFile) || !PathUtils.IsFileNameValid(Path.GetFileName(pathToFile))) {
				originalMessage = "The following path contains invalid chars: " + pathToFile;
			}
			else if(expectExistence && !File.Exists(pathToFile)) {
				originalMessage = "Expected that the corresponding file exists: " + pathToFile;
			} else { return; }

			throw new CommandLineArgumentException(
				$"{originalMessage}{ (argNames.ShortName == default(char) && argNames.Name == null ? "" :
				 Environment.NewLine + $"Argument: -{argNames.ShortName}, --{argNames.Name}") }");
		}
	}
	
	/// <summary>
	/// Main maps this exception to exit code 2 and prints only its message.
	/// </summary>
	[Serializable]
	internal class CommandLineArgumentException : Exception {
		public CommandLineArgumentException(string message) : base(message) {
		}
	}

	///////////////////////////////////////////
	// Exceptions
	///////////////////////////////////////////

	[Serializable]
	internal class CompilationDataObtainingException : Exception {
		/// <summary>
		/// Main prints only the message of this exception, so the message has to carry the whole
		/// report.
		/// </summary>
		public CompilationDataObtainingException(string message) : base(message) {
		}
	}

}
