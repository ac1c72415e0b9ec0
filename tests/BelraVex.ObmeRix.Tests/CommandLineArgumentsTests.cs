using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.CLMonitoring;
using Xunit;

public class CommandLineArgumentsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obmerix-args-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, List<string>> _pchIncludes = new Dictionary<string, List<string>>();

    public CommandLineArgumentsTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "my dir"));
        foreach (var file in new[] { "a.cpp", "b.c", "pch.cpp", "s.s", "sp ace.c", "my dir/a.cpp" })
            File.WriteAllText(Path.Combine(_dir, file), string.Empty);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private string InDir(string name) => Path.Combine(_dir, name);

    private class Parsed
    {
        public CommandLineArguments Arguments;
        public CLMonitoringPreprocessor Compiler;
        public string CommandLine;
        public List<CompilerArgument> Sources;
        public List<string> IncludeDirs;
        public string PchKey;

        public string Preprocess(int source, Version version = null) =>
            Arguments.AppendCommandLineWithSourceAndPreprocessingFlags(Compiler, CommandLine, Sources[source], "/o/x.i", version ?? new Version(8, 0));
    }

    private Parsed Parse(CLMonitoringPreprocessor compiler, string commandLine)
    {
        var parsed = new Parsed { Arguments = new CommandLineArguments(commandLine), Compiler = compiler };
        Assert.True(parsed.Arguments.SplitCorrect);
        parsed.Sources = parsed.Arguments.CreatePreprocessorCommandLine(compiler, _dir, "/usr/bin/x", out parsed.CommandLine,
            out parsed.IncludeDirs, _pchIncludes, out parsed.PchKey);
        return parsed;
    }

    [Fact]
    public void ClCreatingAPrecompiledHeader()
    {
        var parsed = Parse(CLMonitoringPreprocessor.CL,
            "cl /c /Ycpch.h /FpDebug/app.pch pch.cpp /Iinc /P /EP /FD /Fiz.i /we4996 /Tpb.c /DX /link /out:a.exe a.cpp");

        Assert.Equal("/c /Ycpch.h /FpDebug/app.pch /Iinc /DX /DEVBENOR_STUDIO ", parsed.CommandLine);
        Assert.Equal(new[] { "|" + InDir("pch.cpp"), "/Tp|" + InDir("b.c") }, parsed.Sources.Select(source => source.Flag + "|" + source.Parameter));
        Assert.Equal(string.Empty, parsed.PchKey);
        Assert.Equal(new[] { InDir("inc"), _dir, _dir }, _pchIncludes[InDir("Debug/app.pch")]);
        Assert.Equal(parsed.CommandLine + " /P /Fi\"/o/x.i\" /Tp " + InDir("b.c") + " ", parsed.Preprocess(1));
    }

    [Theory]
    [InlineData(CLMonitoringPreprocessor.CL, "cl /c /Yupch.h /FpDebug/app a.cpp", "Debug/app.pch")]
    [InlineData(CLMonitoringPreprocessor.CL, "cl /c /Yupch.h /FpDebug/ a.cpp", "Debug/vcx0.pch")]
    [InlineData(CLMonitoringPreprocessor.CLANG_CL, "clang-cl /c /Yustdafx.h a.cpp", "stdafx.pch")]
    [InlineData(CLMonitoringPreprocessor.CL, "cl /c /Yu a.cpp", "a.pch")]
    public void ClUsingAPrecompiledHeaderGivesItsKey(CLMonitoringPreprocessor compiler, string commandLine, string pch)
    {
        Assert.Equal(InDir(pch), Parse(compiler, commandLine).PchKey);
        Assert.Empty(_pchIncludes);
    }

    [Fact]
    public void ClSplitsQuotesAndBackslashesAsWindowsDoes()
    {
        var parsed = Parse(CLMonitoringPreprocessor.CL, "cl /c \"my dir/a.cpp\" /DX=\\\"1\\\" /I\"inc dir\\\\\"");

        Assert.Equal(InDir("my dir/a.cpp"), Assert.Single(parsed.Sources).Parameter);
        Assert.Equal("/c \"/DX=\\\"1\\\"\" \"/Iinc dir\\\\\" /DEVBENOR_STUDIO ", parsed.CommandLine);
        Assert.False(new CommandLineArguments("cl  ").SplitCorrect);
    }

    [Fact]
    public void Gcc()
    {
        var parsed = Parse(CLMonitoringPreprocessor.GCC,
            "gcc -c -Wp,-DY=2,-MD -M -MD -MMD -MF dep.d -MT t -o a.o -I inc -isystem /usr/x -Ddir=C:\\x a.cpp s.s \"sp ace.c\" \"-DMSG=it's \\\"x\\\"\" -g3");

        Assert.Equal("-c \"-DY=2\" -Iinc -isystem/usr/x \"-Ddir=C:\\\\x\" \"-DMSG=it\\'s \\\"x\\\"\" -DEVBENOR_STUDIO ", parsed.CommandLine);
        Assert.Equal(new[] { InDir("a.cpp"), InDir("sp ace.c") }, parsed.Sources.Select(source => source.Parameter));
        Assert.Equal(new[] { InDir("inc"), "/usr/x" }, parsed.IncludeDirs);
        Assert.Equal(parsed.CommandLine + "-w -E -o /o/x.i \"" + InDir("sp ace.c") + "\" ", parsed.Preprocess(1));
    }

    [Fact]
    public void Clang()
    {
        var parsed = Parse(CLMonitoringPreprocessor.CLANG, "clang -c -I inc -dependency-file d.d -MF d.d a.cpp");
        Assert.Equal("-c -Iinc -DEVBENOR_STUDIO -w -E -o /o/x.i " + InDir("a.cpp") + " ", parsed.Preprocess(0));

        var backEnd = Parse(CLMonitoringPreprocessor.CLANG, "clang -cc1 -main-file-name a.cpp a.cpp");
        Assert.Empty(backEnd.Sources);
        Assert.Equal("-cc1 ", backEnd.CommandLine);
    }

    [Fact]
    public void Keil()
    {
        var parsed = Parse(CLMonitoringPreprocessor.KEIL5Arm, "armcc -c --cpu Cortex-M3 -I inc -o a.o --depend a.d --omf_browse a.crf -E a.cpp");

        Assert.Equal("-c --cpu Cortex-M3 -Iinc -DEVBENOR_STUDIO -W -E -o /o/x.i " + InDir("a.cpp") + " ", parsed.Preprocess(0));
        Assert.Equal(new[] { InDir("inc") }, parsed.IncludeDirs);
    }

    [Theory]
    [InlineData(7, "--no_warnings --silent --enable_multibytes \"--preprocess=nl\"")]
    [InlineData(8, "--no_warnings --silent --source_encoding locale --text_out locale \"--preprocess=n\"")]
    public void Iar(int version, string switches)
    {
        var parsed = Parse(CLMonitoringPreprocessor.IARArm, "iccarm a.cpp -o out --preprocess=cl x.i -I inc//sub --remarks --text_out utf8 -DX");

        Assert.Equal($"-Iinc/sub -DX -DEVBENOR_STUDIO {switches} /o/x.i {InDir("a.cpp")} ", parsed.Preprocess(0, new Version(version, 50)));
        Assert.Equal(new[] { InDir("inc/sub") }, parsed.IncludeDirs);
    }

    [Fact]
    public void TexasInstruments()
    {
        var parsed = Parse(CLMonitoringPreprocessor.TiArmCGT, "armcl --c_file=b.c -fc missing.c a.cpp --include_path=inc -ppd --asm_file=x.s -eo .o -DX");

        Assert.Equal("\"--include_path=inc\" -DX -DEVBENOR_STUDIO ", parsed.CommandLine);
        Assert.Equal(new[] { "--c_file=|" + InDir("b.c"), "|" + InDir("a.cpp") }, parsed.Sources.Select(source => source.Flag + "|" + source.Parameter));
        Assert.Equal(parsed.CommandLine + "--no_warnings --preproc_only --preproc_with_line \"--output_file=/o/x.i\" " + InDir("b.c") + " ", parsed.Preprocess(0));
    }

    [Fact]
    public void AnUnknownCompilerIsRefused()
    {
        var arguments = new CommandLineArguments("cc -c a.c");
        Assert.Throws<BelraVex.ObmeRix.ObmeRixException>(() => arguments.CreatePreprocessorCommandLine(CLMonitoringPreprocessor.Undetermined,
            _dir, "cc", out _, out _, _pchIncludes, out _));
    }

    [Theory]
    [InlineData("src/A.Cpp", "/W", "/w/a.evbenor-studio.i")]
    [InlineData("noext", "/W/", "/w/noext.evbenor-studio.i")]
    [InlineData("a.b.c", "/w", "/w/a.b.evbenor-studio.i")]
    public void PreprocessedFileName(string source, string directory, string expected)
    {
        Assert.Equal(expected, CommandLineArguments.GetIFIleName(source, directory));
    }
}
