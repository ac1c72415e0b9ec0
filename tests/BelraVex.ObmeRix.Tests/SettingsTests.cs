/*
 * Tests saving and loading application settings, merging import files, the licence output of
 * loading and a missing settings file. Each test points XDG_CONFIG_HOME at a fresh temporary
 * folder, so the user data folder and its SettingsImports land inside it. Dispose then restores
 * the previous value and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

// The settings live in the user's application-data folder; these tests point it at a folder of
// their own, so they share one class and never run side by side.
public class SettingsTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "obmerix-settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so Dispose can put the variable back; if it was unset this is null, and setting null
    /// removes it again.
    /// </summary>
    private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests()
    {
        Directory.CreateDirectory(_home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_home, true);
    }

    private string SettingsPath => Path.Combine(_home, "project", "settings.xml");

    /// <summary>
    /// Loaded settings are expected to carry this version string, and the import test saves it up
    /// front.
    /// </summary>
    private static string Version => EnvironmentUtils.GetShortCurrentVersion().ToString();

    [Fact]
    public void SavedSettingsLoadBackAndAreStampedWithTheVersion()
    {
        var saved = new ApplicationSettings { ThreadCount = 3, SourceTreeRoot = "/src/", Preprocessor = PreprocessorOptions.Clang, FileMasks = new[] { "*.gen" } };
        saved.StatisticsFilter.Add(AnalyzerType.Unknown, new System.Collections.Generic.List<uint> { 1, 2 });
        // The "project" folder doesn't exist yet, so saving has to create it.
        SettingsUtils.SaveSettings(SettingsPath, saved);

        ApplicationSettings loaded = null;
        SettingsUtils.LoadSettings(SettingsPath, ref loaded);

        Assert.Equal(3, loaded.ThreadCount);
        Assert.Equal(new[] { "*.gen" }, loaded.FileMasks);
        Assert.Equal(new uint[] { 1, 2 }, loaded.StatisticsFilter[AnalyzerType.Unknown]);
        Assert.Equal(Version, loaded.Version);
        Assert.True(Directory.Exists(EnvironmentUtils.GetCurrentUserEVBENORDataFolder()));
    }

    [Fact]
    public void ImportsAreMergedOnlyForTheNodesTheyHold()
    {
        // AutoSettingsImport is on, so loading must merge the team file. Its ThreadCount replaces
        // 2, UncheckedButtons, which the import lacks, stays "mine", and *.gen is added after the
        // default masks *.tlh and *.tli.
        SettingsUtils.SaveSettings(SettingsPath, new ApplicationSettings { AutoSettingsImport = true, Version = Version, ThreadCount = 2, UncheckedButtons = "mine" });
        var imports = Path.Combine(EnvironmentUtils.GetCurrentUserEVBENORDataFolder(), "SettingsImports");
        Directory.CreateDirectory(imports);
        File.WriteAllText(Path.Combine(imports, "team.xml"),
            "<ApplicationSettings><ThreadCount>5</ThreadCount><FileMasks><string>*.gen</string></FileMasks>" +
            "<DisableDetectableErrors>V5 V001 </DisableDetectableErrors></ApplicationSettings>");

        ApplicationSettings loaded = null;
        SettingsUtils.LoadSettings(SettingsPath, ref loaded);

        Assert.Equal(5, loaded.ThreadCount);
        Assert.Equal("mine", loaded.UncheckedButtons);
        Assert.Equal(new[] { "*.tlh", "*.tli", "*.gen" }, loaded.FileMasks);
        // The merged error list still begins with the default codes, and the imported V5 ends up
        // at the end.
        Assert.StartsWith("V001 V122 ", loaded.DisableDetectableErrors);
        Assert.EndsWith("V2525 V5 ", loaded.DisableDetectableErrors);
    }

    [Fact]
    public void ALicenceInTheSettingsIsRefused()
    {
        SettingsUtils.SaveSettings(SettingsPath, new ApplicationSettings { UserName = "user", SerialNumber = "1234-5678" });

        ApplicationSettings loaded = null;
        string settingsWithLicense;
        // This overload also reports, through the out string, any licence found in the file; here
        // it must come back empty while UserName still loads.
        SettingsUtils.LoadSettings(SettingsPath, ref loaded, out settingsWithLicense);

        Assert.Equal(string.Empty, settingsWithLicense);
        Assert.Equal("user", loaded.UserName);
    }

    [Fact]
    public void AMissingSettingsFileIsReported()
    {
        ApplicationSettings loaded = null;
        // A missing file must throw SettingsLoadException rather than yield default settings.
        Assert.Throws<SettingsLoadException>(() => SettingsUtils.LoadSettings(Path.Combine(_home, "none.xml"), ref loaded));
    }
}
