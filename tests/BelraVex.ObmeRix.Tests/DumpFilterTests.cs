using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.CLMonitoring;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

// CLMonitorDumpFilter as built, run under mono in a folder of its own.
public class DumpFilterTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obmerix-filter-" + Guid.NewGuid().ToString("N"));

    public DumpFilterTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CLMonitorDumpFilter.exe");
        var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(startInfo))
        {
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    private string InDir(string name) => Path.Combine(_dir, name);

    private static ClMonitoring.CompilerProcessInfo Compile(string directory, string source) =>
        new ClMonitoring.CompilerProcessInfo(1, directory, "gcc -c \"" + source + "\"", "/usr/bin/gcc", CLMonitoringPreprocessor.GCC,
            new SerializableDictionary<string, string> { { "PATH", "/usr/bin" } });

    private void WriteDump()
    {
        ClMonitoring.WriteCompilationDump(InDir("dump.gz"), new List<ClMonitoring.CompilerProcessInfo>
        {
            Compile(_dir, "a.c"),
            Compile("/elsewhere", InDir("B.c")),
            new ClMonitoring.CompilerProcessInfo(2, _dir, "gcc -c c.c", "/usr/bin/gcc", CLMonitoringPreprocessor.GCC, new SerializableDictionary<string, string>())
        });
    }

    private List<string> ReadDumpCommandLines(string name) =>
        ClMonitoring.ReadCompilationDump(InDir(name)).Select(info => info.CommandLine).ToList();

    [Fact]
    public void AppendSourcesListCreatesTheListAndAddsFullPaths()
    {
        Assert.Equal(0, Run("appendSourcesList", "-f", "list.txt", "-s", "a.c").ExitCode);
        Assert.Equal(0, Run("appendSourcesList", "--sourceFilesList", "list.txt", "--sourceFile", "/src/b.c").ExitCode);

        Assert.Equal(new[] { InDir("a.c"), "/src/b.c" }, File.ReadAllLines(InDir("list.txt")));
    }

    [Fact]
    public void FilterDumpWithoutAListCopiesTheDump()
    {
        WriteDump();

        Assert.Equal(0, Run("filterDump", "-c", "dump.gz", "-d", "out.gz").ExitCode);

        Assert.Equal(ReadDumpCommandLines("dump.gz"), ReadDumpCommandLines("out.gz"));
    }

    [Fact]
    public void FilterDumpKeepsTheListedSourcesAndEmptiesTheList()
    {
        WriteDump();
        File.WriteAllLines(InDir("list.txt"), new[] { InDir("a.c"), InDir("b.c") });

        Assert.Equal(0, Run("filterDump", "-c", "dump.gz", "-d", "out.gz", "-f", "list.txt").ExitCode);

        // a.c is found relative to its folder and B.c whatever its case; c.c names no quoted source.
        Assert.Equal(new[] { "gcc -c \"a.c\"", "gcc -c \"" + InDir("B.c") + "\"", "gcc -c c.c" }, ReadDumpCommandLines("out.gz"));
        Assert.Equal(string.Empty, File.ReadAllText(InDir("list.txt")));
    }

    [Fact]
    public void FilterDumpWithNothingLeftWritesNoDump()
    {
        ClMonitoring.WriteCompilationDump(InDir("dump.gz"), new List<ClMonitoring.CompilerProcessInfo> { Compile(_dir, "a.c") });
        File.WriteAllText(InDir("list.txt"), InDir("other.c") + Environment.NewLine);

        var run = Run("filterDump", "-c", "dump.gz", "-d", "out.gz", "-f", "list.txt");

        Assert.Equal(3, run.ExitCode);
        Assert.Contains("nothing to write", run.Output);
        Assert.False(File.Exists(InDir("out.gz")));
    }

    [Fact]
    public void FilterDumpOfAMissingOrBrokenFileFails()
    {
        var missing = Run("filterDump", "-c", "none.gz", "-d", "out.gz");
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("Expected that the corresponding file exists: none.gz", missing.Error);
        Assert.Contains("Argument: -c, --compilationDumpFile", missing.Error);

        File.WriteAllText(InDir("broken.gz"), "not a dump");
        var broken = Run("filterDump", "-c", "broken.gz", "-d", "out.gz");
        Assert.Equal(1, broken.ExitCode);
        Assert.Contains("An error was received while trying to read compiler processes info", broken.Error);
    }

    [Fact]
    public void FilterDumpMakesADumpFromAUVisionBatchFile()
    {
        Directory.CreateDirectory(InDir("objects"));
        File.WriteAllLines(InDir("build.bat"), new[]
        {
            "SET CPU_TYPE=STM32F103C8",
            "SET ARGS=a=b",
            "\"/keil/armcc\" --Via \"objects/main.__i\"",
            "\"/keil/armcc\" --Via \"objects/missing.__i\"",
            "\"/keil/armasm\" --Via \"objects/startup._ia\""
        });
        File.WriteAllLines(InDir("objects/main.__i"), new[] { "-c --cpu Cortex-M3 -I ./inc", "-o ./objects/main.o \"main.c\"" });
        File.WriteAllText(InDir("list.txt"), InDir("main.c"));

        var run = Run("filterDump", "-c", "build.bat", "-d", "out.gz", "-f", "list.txt");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Response file not found: \"objects/missing.__i\"", run.Error);
        var info = Assert.Single(ClMonitoring.ReadCompilationDump(InDir("out.gz")));
        Assert.Equal(CLMonitoringPreprocessor.KEIL5Arm, info.Preprocessor);
        Assert.Equal("\"/keil/armcc\" -c --cpu Cortex-M3 -I ./inc -o ./objects/main.o \"main.c\"", info.CommandLine);
        Assert.Equal("\"/keil/armcc\" --Via \"objects/main.__i\"", info.CommandLineOrigin);
        Assert.Equal("/keil/armcc.exe", info.ImageLine);
        Assert.Equal(_dir + Path.DirectorySeparatorChar, info.CurrentDirectory);
        Assert.Equal("STM32F103C8", info.Environment["CPU_TYPE"]);
        Assert.Equal("a=b", info.Environment["ARGS"]);
        Assert.Equal(Environment.GetEnvironmentVariable("PATH"), info.Environment["PATH"]);
    }

    [Fact]
    public void EnableBatFileGenerationSetsEveryCreateBatchFile()
    {
        const string project = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>\n<Project>\n  <Target>\n    <CreateBatchFile>0</CreateBatchFile>\n    <Other>0</Other>\n  </Target>\n  <Group><Target><CreateBatchFile>0</CreateBatchFile></Target></Group>\n</Project>";
        File.WriteAllText(InDir("p.uvprojx"), project);

        Assert.Equal(0, Run("enableBatFileGeneration", "-p", "p.uvprojx").ExitCode);

        var bytes = File.ReadAllBytes(InDir("p.uvprojx"));
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        Assert.Equal((byte)'<', bytes[0]);
        Assert.Equal(project.Replace(">0</CreateBatchFile>", ">1</CreateBatchFile>").Substring(project.IndexOf("<Project>")),
            text.Substring(text.IndexOf("<Project>")));
    }

    [Fact]
    public void HelpListsTheVerbsOrAVerbsOptions()
    {
        var help = Run("help");
        Assert.Equal(0, help.ExitCode);
        Assert.StartsWith("EVBENOR-Studio CLMonitorDumpFilter 7.24", help.Error);
        Assert.Contains(BelraVex.ObmeRix.Resources.AboutObmeRix, help.Error);
        Assert.Contains("enableBatFileGeneration", help.Error);
        Assert.DoesNotContain("ERROR(S):", help.Error);

        var verbHelp = Run("help", "filterDump");
        Assert.Contains("-c, --compilationDumpFile", verbHelp.Error);
        Assert.Contains("Required. Path to filtered compilation dump.", verbHelp.Error);
    }

    [Theory]
    [InlineData("", "No verb selected.")]
    [InlineData("filterdump -c a -d b", "Verb 'filterdump' is not recognized.")]
    [InlineData("appendSourcesList -F list.txt -s a.c", "-f, --sourceFilesList required option is missing.")]
    [InlineData("appendSourcesList -f list.txt -s", "-s, --sourceFile option has no value.")]
    public void BadArgumentsPrintTheErrorsWithTheUsage(string args, string error)
    {
        var run = Run(args);

        Assert.Equal(2, run.ExitCode);
        Assert.Contains("ERROR(S):" + Environment.NewLine + "  " + error, run.Error);
        Assert.Contains("Usage: Command <arguments>", run.Error);
        Assert.False(File.Exists(InDir("list.txt")));
    }
}
