/*
 * Loads, saves and upgrades ApplicationSettings XML files. LoadSettings reads the file under a
 * mutex named after a hash of the lowercased path and retries failed reads. It can then merge
 * every XML file in a SettingsImports folder through ApplicationSettings.MergeFrom, passing only
 * the element names each import actually contains. If the chosen file lacks credentials or holds
 * an invalid licence, they are taken from the default settings file when that one has them, and
 * the result is finally passed to Upgrade. The class also checks mask patterns and combines the
 * analysis switches into analyzer mode flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using CommandLine;
using Microsoft.Win32;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix {
	/// <summary>
	/// The message embeds the settings path and the original message; the protected constructor is
	/// the serialization constructor required by [Serializable] exceptions.
	/// </summary>
	[Serializable]
	public class SettingsLoadException : Exception {
		protected SettingsLoadException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }

		public SettingsLoadException(Exception originalException, string settingsPath)
			: base(string.Format("An error was encountered while reading EVBENOR-Studio settings file '{0}': {1}", settingsPath, originalException.Message)) { }
	}

	public static class SettingsUtils {
		public class SettingsContainsNonValidLicenseEventArgs {
			public SettingsContainsNonValidLicenseEventArgs(string specifiedSettingsPath, string defaultSettingsPath) {
				_specifiedSettingsPath = specifiedSettingsPath;
				_defaultSettingsPath = defaultSettingsPath;
			}

			public string SpecifiedSettingsPath { get { return _specifiedSettingsPath; } }

			public string DefaultSettingsPath { get { return _defaultSettingsPath; } }

			private readonly string _specifiedSettingsPath;
			private readonly string _defaultSettingsPath;
		}

		public const string LicenseFileName = "EVBENOR-Studio.lic";

		/// <summary>
		/// Adds (enable false) or removes (enable true) a code, then restores the
		/// one-space-after-each-code form. Example: "V001 " plus V122 gives "V001  V122 ", trimmed
		/// to "V001  V122", given a trailing space, then collapsed to "V001 V122 ".
		/// </summary>
		public static void ModifyDetactableErrors(ref string disabledErrorCodes, string code, bool enable) {
			code = code.ToUpper() + " ";
			if (disabledErrorCodes.Contains(code)) {
				if (enable)
					disabledErrorCodes = disabledErrorCodes.Replace(code, string.Empty);
			}
			else {
				if (!enable)
					disabledErrorCodes = disabledErrorCodes + " " + code;
			}
			disabledErrorCodes = disabledErrorCodes.Trim();
			disabledErrorCodes = disabledErrorCodes + " ";
			disabledErrorCodes = disabledErrorCodes.Replace("  ", " ");
		}

		private const string ImportsDirName = "SettingsImports";

		/// <summary>
		/// Imports are merged only when the caller asks for them and the loaded file has
		/// AutoSettingsImport set; on failure it throws or returns null depending on
		/// throwException.
		/// </summary>
		private static ApplicationSettings LoadSettingsInternal(string settingsPath, bool autoSettingsImportRequired = true, bool throwException = true) {
			Exception readException = null;
			ApplicationSettings settings = null;
			EnvironmentUtils.ExecuteSynchronousOperationThroughMutex(() => {
				readException = DeserializeSettingsFile(settingsPath, ref settings);
			}, settingsPath.ToLower().GetMD5());
			if (readException == null) {
				if (!autoSettingsImportRequired || !settings.AutoSettingsImport) {
					return settings;
				}
				readException = AppendImports(ref settings);
				if (readException == null) {
					return settings;
				}
			}
			if (throwException) {
				throw readException;
			}
			return null;
		}

		/// <summary>
		/// Raised only when the specified file's licence is invalid and a valid one was taken from
		/// the default file; sender is null.
		/// </summary>
		public static event SettingsContainsNonValidLicense OnSettingsContainsNonValidLicense;
		public delegate void SettingsContainsNonValidLicense(object sender, SettingsContainsNonValidLicenseEventArgs e);

		public static void LoadSettings(string settingsPath, ref ApplicationSettings appSettings) {
			string specifiedSettingsPath;
			LoadSettings(settingsPath, ref appSettings, out specifiedSettingsPath);
		}

		/// <summary>
		/// settingsWithLicensePath ends up as settingsPath when its own credentials are used or it
		/// is the default file, the default path when credentials come from there, and empty when
		/// that fallback finds nothing usable.
		/// </summary>
		public static void LoadSettings(string settingsPath, ref ApplicationSettings appSettings, out string settingsWithLicensePath) {
			appSettings = LoadSettingsInternal(settingsPath, true, true);
			var loadedSettings = appSettings;
			settingsWithLicensePath = settingsPath;
			var defaultSettingsPath = Path.Combine(EnvironmentUtils.GetAppDataFolder(), EnvironmentUtils.GetAppName(), "settings.xml");
			if (!string.Equals(settingsPath, defaultSettingsPath, StringComparison.CurrentCultureIgnoreCase)) {
				// Fallback happens only when both fields are blank; if just one is blank the
				// licence check below handles it.
				if (string.IsNullOrWhiteSpace(loadedSettings.UserName) && string.IsNullOrWhiteSpace(loadedSettings.SerialNumber)) {
					// Try to search license in default settingsPath
					settingsWithLicensePath = string.Empty;
					// The default file is merged with imports only when the specified file does
					// not auto-import, and a read failure gives null here instead of an exception.
					var settingsFromDefaultFile = LoadSettingsInternal(defaultSettingsPath, !loadedSettings.AutoSettingsImport, false);
					if (settingsFromDefaultFile != null && !string.IsNullOrWhiteSpace(settingsFromDefaultFile.UserName) && !string.IsNullOrWhiteSpace(settingsFromDefaultFile.SerialNumber)) {
						settingsWithLicensePath = defaultSettingsPath;
						loadedSettings.UserName = settingsFromDefaultFile.UserName;
						loadedSettings.SerialNumber = settingsFromDefaultFile.SerialNumber;
					}
				}
				else {
					// Check that license from specified settings is valid
					string result;
					CommonTypes.LicenseInfoExtensions.LicenseTypes licenseType;
					string message;

					LicenseInfoExtensions.GetLicenseInfo(out result, out licenseType, out message, loadedSettings);
					if (result != "valid") {
						// Try to load license from default settings file
						settingsWithLicensePath = string.Empty;
						var settingsFromDefaultFile = LoadSettingsInternal(defaultSettingsPath, !loadedSettings.AutoSettingsImport, false);
						if (settingsFromDefaultFile != null) {
							string result2;
							CommonTypes.LicenseInfoExtensions.LicenseTypes licenseType2;
							string message2;
							LicenseInfoExtensions.GetLicenseInfo(out result2, out licenseType2, out message2, settingsFromDefaultFile);
							if (result2 == "valid") {
								settingsWithLicensePath = defaultSettingsPath;
								loadedSettings.UserName = settingsFromDefaultFile.UserName;
								loadedSettings.SerialNumber = settingsFromDefaultFile.SerialNumber;
								var eventDelegate = OnSettingsContainsNonValidLicense;
								if (eventDelegate != null)
									eventDelegate(null, new SettingsContainsNonValidLicenseEventArgs(settingsPath, defaultSettingsPath));
							}
						}
					}
				}
			}
			if (!Directory.Exists(EnvironmentUtils.GetCurrentUserEVBENORDataFolder()))
				Directory.CreateDirectory(EnvironmentUtils.GetCurrentUserEVBENORDataFolder());

			// Override result settings with loaded
			appSettings = loadedSettings;
			// Upgrade runs on every load, after any credentials from the default file have been
			// copied in.
			appSettings.Upgrade(EnvironmentUtils.GetShortCurrentVersion());
		}

		/// <summary>
		/// Rejects a blank path and creates the target directory before writing.
		/// </summary>
		public static void SaveSettings(string settingsPath, ApplicationSettings settings) {
			if (string.IsNullOrWhiteSpace(settingsPath))
				throw new ArgumentException("Path to settings can't be empty or whitespace");

			// Create directories to settings, if they aren't exists
			var settingsDir = Path.GetDirectoryName(settingsPath);
			if (!Directory.Exists(settingsDir))
				Directory.CreateDirectory(settingsDir);

			SerializeSettingsToFile(settingsPath, settings);
		}

		private static void SerializeSettingsToFile(string settingsPath, ApplicationSettings settings) {
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
			// FileMode.Create truncates an existing file, and Encoding.UTF8 writes a byte-order
			// mark first.
			using (var fileStream = new FileStream(settingsPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)) {
				using (TextWriter sw = new StreamWriter(fileStream, Encoding.UTF8)) {
					xmlSerializer.Serialize(sw, settings);
				}
			}

		}

		/// <summary>
		/// Returns the wrapped error instead of throwing for access, IO and XmlSerializer failures;
		/// other exceptions propagate. When specifiedNodes is given, it receives the names of the
		/// root element's direct children, which are the fields the file sets explicitly.
		/// </summary>
		private static SettingsLoadException DeserializeSettingsFile(string settingsPath, ref ApplicationSettings settings, List<string> specifiedNodes = null) {
			SettingsLoadException ex = null;
			var xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
			FileStream fileStream = null;
			// Make 5 attempts to ensure, that error will occure,
			// when there are problems with settings files
			var attempt = 0;
			while (true) {
				try {
					using (fileStream = new FileStream(settingsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						settings = (ApplicationSettings)xmlSerializer.Deserialize(fileStream);
						// Clears any error kept from a failed earlier attempt.
						ex = null;
					}

					if (specifiedNodes != null) {
						var nodes = new List<string>();

						var doc = new XmlDocument();
						doc.Load(settingsPath);
						foreach (var child in doc.ChildNodes) {
							if (child is XmlNode && ((XmlNode)child).Name.Equals(typeof(ApplicationSettings).Name)) {
								foreach (var node in ((XmlNode)child).ChildNodes) {
									if (node is XmlNode) {
										nodes.Add(((XmlNode)node).Name);
									}
								}
							}
						}

						// Names are added only after the whole scan succeeds, so a failed attempt
						// adds nothing to the caller's list.
						specifiedNodes.AddRange(nodes);
					}
				}
				catch (Exception e) {
					// Attempts 0 to 3 retry immediately with no delay, so a file is tried five
					// times in all before the error is handled.
					if (attempt < 4) {
						attempt++;
						continue;
					}
					if (e is UnauthorizedAccessException || e is InvalidOperationException || e is IOException) {
						// Make new exception, that will be displayed in message box
						ex = new SettingsLoadException(e, settingsPath);
						// Ugly hack, to ensure that exception message will be showed properly.
						// Without this thread will die.
						Thread.Sleep(100);
					}
					else {
						throw;
					}
				}
				break;
			}
			return ex;
		}

		/// <summary>
		/// Merges import files in the order Directory.GetFiles returns them, so for overwritten
		/// fields the last file wins; the first read failure stops the loop and leaves earlier
		/// merges applied.
		/// </summary>
		private static Exception AppendImports(ref ApplicationSettings settings) {
			var importDirPath = Path.Combine(EnvironmentUtils.GetCurrentUserEVBENORDataFolder(), ImportsDirName);
			if (!Directory.Exists(importDirPath))
				return null;

			SettingsLoadException ex = null;

			foreach (var importFilePath in Directory.GetFiles(importDirPath, "*.xml")) {
				ApplicationSettings importedSettings = null;
				var specifiedNodes = new List<string>();

				ex = DeserializeSettingsFile(importFilePath, ref importedSettings, specifiedNodes);
				if (ex != null)
					return ex;

				if (importedSettings != null)
					settings.MergeFrom(importedSettings, specifiedNodes);
			}
			return ex;
		}

		/// <summary>
		/// After stripping leading and trailing asterisks, any '*' or '?' with at least one
		/// character on each side makes the pattern unsupported. "*.tlh" becomes ".tlh" and passes;
		/// "a?b" fails; "?abc" passes because nothing precedes the '?'.
		/// </summary>
		public static bool IsMaskPatternSupported(string pattern) {
			pattern = pattern.Trim('*');
			var regex = new Regex(@"(.+(\*|\?).+)");
			if (regex.IsMatch(pattern))
				// Way we can't support it by DTE
				return false;
			return true;
		}

		public static int GetAnalysisMode(ApplicationSettings settings) {
			int result = (int)GetAnalysisModeInternal(settings);
			// A combined value of 0 is replaced by 1024.
			if (result == 0)
				// Untportable way are equal to almost all Tier1, Tier2 rules
				return 1024;

			return result;
		}

		/// <summary>
		/// 64-bit and general analysis each choose one of two flags, Windows mode is always set,
		/// and the optimization, C# and MISRA flags are added only when not disabled.
		/// </summary>
		private static AnalyzerMode GetAnalysisModeInternal(ApplicationSettings settings) {
			return
				(settings.Disable64BitAnalysis
					 ? AnalyzerMode.m_No64bitMode
					 : AnalyzerMode.m_64On) |
				AnalyzerMode.m_WindowsMode |
				(settings.DisableGAAnalysis
					 ? AnalyzerMode.m_NoGeneralAnalysis
					 : AnalyzerMode.m_GeneralAnalysis) |
				(settings.DisableOPAnalysis
					 ? 0
					 : AnalyzerMode.m_OptimizationMListings) |
				(settings.DisableCSAnalysis
					 ? 0
					 : AnalyzerMode.m_CSharpAnalysis) |
				(settings.DisableMISRAAnalysis
					? 0
					: AnalyzerMode.m_MISRAAnalysis);
		}
	}
}
