using System;
using System.IO;
using BelraVex.ObmeRix;
using Xunit;

public class ApplicationSettingsTests
{
    private static readonly char Separator = Path.DirectorySeparatorChar;
    private static readonly string Solution = Path.Combine(Path.GetTempPath(), "sln");
    private static readonly string Source = Path.Combine(Solution, "src", "a.cpp");

    [Fact]
    public void PathsAreRelativeToTheSolutionWhenItIsTheSourceTreeRoot()
    {
        var settings = new ApplicationSettings { UseSolutionDirAsSourceTreeRoot = true, SourceTreeRoot = Path.GetTempPath() };

        var relative = settings.TransformPathToRelative(Source, Solution);

        Assert.Equal("|?|" + Separator + "src" + Separator + "a.cpp", relative);
        Assert.Equal(Source, settings.TransformPathToAbsolute(relative, Solution));
    }

    [Fact]
    public void PathsAreRelativeToSourceTreeRootOtherwise()
    {
        var settings = new ApplicationSettings { SourceTreeRoot = Solution + Separator + "src" };

        var relative = settings.TransformPathToRelative(Source, Solution);

        Assert.Equal("|?|" + Separator + "a.cpp", relative);
        Assert.Equal(Source, settings.TransformPathToAbsolute(relative, Solution));
        Assert.Equal("/elsewhere/b.cpp", settings.TransformPathToRelative("/elsewhere/b.cpp"));
        Assert.Equal(Source, new ApplicationSettings().TransformPathToRelative(Source, Solution));
    }

    [Fact]
    public void LicenceFileIsWrittenKeptAndDeleted()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic");
        var settings = new ApplicationSettings { UserName = "user", SerialNumber = "1234" };

        settings.GenerateLicFile(path);
        Assert.Equal(new[] { "user", "1234" }, File.ReadAllLines(path));

        var written = new DateTime(2000, 1, 1);
        File.SetLastWriteTime(path, written);
        settings.GenerateLicFile(path);
        Assert.Equal(written, File.GetLastWriteTime(path));

        settings.SerialNumber = "5678";
        settings.GenerateLicFile(path);
        Assert.Equal(new[] { "user", "5678" }, File.ReadAllLines(path));

        settings.SerialNumber = string.Empty;
        settings.GenerateLicFile(path);
        Assert.False(File.Exists(path));
    }

    [Theory]
    [InlineData("V001 V122 ", "v122", false, "V001 V122 ")]
    [InlineData("V001 ", "V122", false, "V001 V122 ")]
    [InlineData("V001 V122 V1 ", "V122", true, "V001 V1 ")]
    [InlineData("V2001 ", "V20", true, "V2001 ")]
    [InlineData("", "V5", true, " ")]
    public void DisabledCodesAreAddedAndRemovedKeepingOneTrailingSpace(string codes, string code, bool enable, string expected)
    {
        SettingsUtils.ModifyDetactableErrors(ref codes, code, enable);
        Assert.Equal(expected, codes);
    }

    [Theory]
    [InlineData("*.tlh", true)]
    [InlineData("\\boost\\", true)]
    [InlineData("*gen*", true)]
    [InlineData("a*b.h", false)]
    [InlineData("a?b.h", false)]
    public void MaskPatterns(string mask, bool supported)
    {
        Assert.Equal(supported, SettingsUtils.IsMaskPatternSupported(mask));
    }

    [Fact]
    public void AnalysisModeFollowsTheDisabledAnalyses()
    {
        var settings = new ApplicationSettings();
        Assert.Equal(1 | 4 | 8, SettingsUtils.GetAnalysisMode(settings));

        settings.Disable64BitAnalysis = settings.DisableGAAnalysis = settings.DisableOPAnalysis =
            settings.DisableCSAnalysis = settings.DisableMISRAAnalysis = true;
        Assert.Equal(1024, SettingsUtils.GetAnalysisMode(settings));
    }

    [Fact]
    public void UpgradeFromAnOldVersionRunsEveryStep()
    {
        var settings = new ApplicationSettings
        {
            Version = "4.0",
            DisableDetectableErrors = "V1006 ",
            FileMasks = new[] { "*.tlh", "\\gen\\", "a*b.h" },
            PathMasks = new[] { "\\boost\\", "\\x*y\\" },
            Preprocessor = PreprocessorOptions.Clang,
            UncheckedButtons = "a",
            SourceTreeRoot = "/src"
        };

        settings.Upgrade(new Version(7, 24));

        Assert.Equal("7.24", settings.Version);
        Assert.Equal(new[] { "*.tlh" }, settings.FileMasks);
        Assert.Equal(new[] { "\\boost\\", "\\gen\\", "\\wxWidgets\\", "\\libtiff\\" }, settings.PathMasks);
        Assert.Equal(PreprocessorOptions.VisualCPP, settings.Preprocessor);
        Assert.Equal("a toolStripButton_OP ", settings.UncheckedButtons);
        Assert.Equal("/src" + Separator, settings.SourceTreeRoot);
        Assert.StartsWith("V001 V122 V126 V201 V202 V203 V2001 V2002 V2003 ", settings.DisableDetectableErrors);
        Assert.EndsWith("V2013 V2501 V2502 V2503 V2504 V2505 V2506 V2507 V2508 V2509 V2510 V2511 V2512 V2513 V2514 V2515 V2516 V2517 V2518 V2519 V2520 V2521 V2522 V2523 V2524 V2525 ", settings.DisableDetectableErrors);
        Assert.DoesNotContain("V1006", settings.DisableDetectableErrors);

        var fresh = new ApplicationSettings();
        fresh.Upgrade(new Version(7, 24));
        Assert.Equal(string.Empty, fresh.SourceTreeRoot);
    }

    [Fact]
    public void UpgradeOfTheSameVersionChangesNothing()
    {
        var settings = new ApplicationSettings { Version = "6.21", Preprocessor = PreprocessorOptions.Clang, DisableDetectableErrors = "V1006 " };

        settings.Upgrade(new Version(6, 21));
        Assert.Equal(PreprocessorOptions.Clang, settings.Preprocessor);

        settings.Upgrade(new Version(6, 22));
        Assert.Equal(PreprocessorOptions.VisualCPP, settings.Preprocessor);
        Assert.Equal("V1006 V2501 ", settings.DisableDetectableErrors.Substring(0, 12));
    }

    [Fact]
    public void MergeJoinsArraysAndCodesAndCopiesOnlyNamedNodes()
    {
        var settings = new ApplicationSettings { FileMasks = new[] { "*.a", "*.b" }, DisableDetectableErrors = "V1 ", ThreadCount = 1, SafeTypes = "mine" };
        var other = new ApplicationSettings { FileMasks = new[] { "*.b", "*.c" }, DisableDetectableErrors = "V2 V1 ", ThreadCount = 9, SafeTypes = "theirs" };

        settings.MergeFrom(other, new[] { "filemasks", "DisableDetectableErrors", "ThreadCount" });

        Assert.Equal(new[] { "*.a", "*.b", "*.c" }, settings.FileMasks);
        Assert.Equal("V1 V2 ", settings.DisableDetectableErrors);
        Assert.Equal(9, settings.ThreadCount);
        Assert.Equal("mine", settings.SafeTypes);
    }
}
