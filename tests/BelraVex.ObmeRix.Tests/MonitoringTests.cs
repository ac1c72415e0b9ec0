/*
 * Tests the monitor that records compiler launches and the static helpers behind it. One test
 * watches the test host live while gcc compiles two sources, then checks the preprocessing entries
 * raised by the completion event and the dump file. The other tests pass hand-built launch records
 * to the parsing, image-name, dump round-trip and response-file methods. Each test gets its own
 * temporary tree holding a.c, b.c and inc/h.h, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.CLMonitoring;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

// Monitoring sees every process the test host starts, and the settings tests move the
// application-data folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MonitoringTests : IDisposable
{
    private static readonly TraceSourceWrapper Logger = new TraceSourceWrapper(new TraceSource("tests"));
    /// <summary>
    /// A new Guid per instance gives every test its own folder, since xUnit creates a fresh
    /// instance per test, so files one test writes (dump.gz, opts.rsp) never reach another.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obmerix-monitoring-" + Guid.NewGuid().ToString("N"));

    public MonitoringTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "inc"));
        File.WriteAllText(Path.Combine(_dir, "inc", "h.h"), "#define H 1\n");
        // a.c needs X from the command line and H from inc/h.h. Preprocessed output reading
        // "return 1 + 1" therefore shows that both the define and the include directory were kept.
        File.WriteAllText(Path.Combine(_dir, "a.c"), "#include \"h.h\"\nint a(void) { return X + H; }\n");
        File.WriteAllText(Path.Combine(_dir, "b.c"), "int b(void) { return X; }\n");
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private string InDir(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Starts the program directly in the given directory, without the shell, and blocks until it
    /// exits; callers assert on the exit code it returns.
    /// </summary>
    private static int Run(string program, string arguments, string directory)
    {
        using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = directory }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void MonitoringListsTheCompiledSourcesAndWritesTheDump()
    {
        var monitoring = new ClMonitoring(Logger);
        MonitoringCompletedEventArgs result = null;
        var completed = new ManualResetEventSlim();
        // Completion arrives only through this event, so the handler keeps the arguments and
        // signals the wait below.
        monitoring.MonitoringCompleted += (sender, e) => { result = e; completed.Set(); };

        // Passes the test host's own process id; the gcc run below is started from this process.
        monitoring.StartMonitoring(Process.GetCurrentProcess().Id);
        // The first pass queries every running process; a build as short as this one could end
        // while it does.
        Thread.Sleep(1000);
        Assert.Equal(0, Run("gcc", "-c a.c b.c -I inc -DX=1", _dir));
        // The path given here is where the dump is written; it is read back at the end of the
        // test.
        monitoring.StopMonitoring(InDir("dump.gz"));
        Assert.True(completed.Wait(TimeSpan.FromSeconds(60)));

        // One gcc launch naming two sources must yield one entry per source, each with an absolute
        // path built from the launch's working directory.
        Assert.Equal(new[] { InDir("a.c"), InDir("b.c") }, result.PreprocessedFiles.Select(file => file.SourceFileName).OrderBy(name => name));
        var a = result.PreprocessedFiles.Single(file => file.SourceFileName == InDir("a.c"));
        Assert.Equal(CLMonitoringPreprocessor.GCC, a.preprocessor);
        Assert.Contains(InDir("inc"), a.IncludeDirs);
        // The command line preprocesses for real.
        Assert.Equal(0, Run(a.PreprocessorImageLine, a.PreprocessorCommandLine, _dir));
        Assert.Contains("int a(void) { return 1 + 1; }", File.ReadAllText(a.PreprocessedFileName));

        // Other processes may be recorded as well, but exactly one entry must be classified as
        // GCC.
        var recorded = Assert.Single(ClMonitoring.ReadCompilationDump(InDir("dump.gz")), info => info.Preprocessor == CLMonitoringPreprocessor.GCC);
        // Anything in the recorded command line before the first "gcc" is ignored, so only the
        // arguments as typed are compared.
        Assert.Equal("gcc -c a.c b.c -I inc -DX=1", recorded.CommandLine.Substring(recorded.CommandLine.IndexOf("gcc")));
        Assert.Equal(_dir, recorded.CurrentDirectory);
        // gcc inherits the host's environment, so its recorded PATH must equal the host's.
        Assert.Equal(Environment.GetEnvironmentVariable("PATH"), recorded.Environment["PATH"]);
    }

    private ClMonitoring.CompilerProcessInfo Entry(int pid, string image, string commandLine, SerializableDictionary<string, string> environment) =>
        new ClMonitoring.CompilerProcessInfo(pid, _dir, commandLine, image, CLMonitoringPreprocessor.GCC, environment);

    [Fact]
    public void RecordedLaunchesGiveOnePreprocessingCommandPerSource()
    {
        var environment = new SerializableDictionary<string, string> { { "include", "/opt/x;/opt/y" } };
        // Launches 1 and 2 are identical, launch 3 names an image that doesn't exist and launch 4
        // has an empty environment. The test expects two entries and no errors, with a.c owned by
        // pid 1, so a source seen again yields nothing new.
        var launches = new List<ClMonitoring.CompilerProcessInfo>
        {
            Entry(1, "/usr/bin/gcc", "gcc -c a.c b.c -Iinc -DX=1 -o out.o", environment),
            Entry(2, "/usr/bin/gcc", "gcc -c a.c b.c -Iinc -DX=1 -o out.o", environment),
            Entry(3, InDir("no-gcc"), "gcc -c a.c", environment),
            Entry(4, "/usr/bin/gcc", "gcc -c a.c", new SerializableDictionary<string, string>())
        };
        var errors = new List<Exception>();

        ClMonitoring.ParsePreprocessorInfo(launches, errors.Add, out var files, out var pchIncludes);

        Assert.Equal("", string.Join("\n", errors));
        Assert.Empty(pchIncludes);
        Assert.Equal(2, files.Count);
        var a = files[0];
        Assert.Equal(InDir("a.c"), a.SourceFileName);
        Assert.Equal(InDir("a.evbenor-studio.i"), a.PreprocessedFileName);
        // Expected for a.c: the program name and "-o out.o" are dropped, -Iinc is kept, -DX=1 is
        // quoted, -DEVBENOR_STUDIO -w -E are added, and the output goes to an absolute .i path,
        // followed by the absolute source and a trailing space.
        Assert.Equal($"-c -Iinc \"-DX=1\" -DEVBENOR_STUDIO -w -E -o {InDir("a.evbenor-studio.i")} {InDir("a.c")} ", a.PreprocessorCommandLine);
        // The -Iinc directory comes first, resolved against the working directory, followed by the
        // "include" variable split on ';'.
        Assert.Equal(new[] { InDir("inc"), "/opt/x", "/opt/y" }, a.IncludeDirs);
        Assert.Equal(1, a.OwnerPID);
        Assert.Equal(_dir, a.WorkingDir);
        Assert.Equal("/usr/bin/gcc", a.PreprocessorImageLine);
        // The entry holds the launch's own dictionary instance rather than a copy.
        Assert.Same(environment, a.Environment);
        Assert.Equal(InDir("b.c"), files[1].SourceFileName);
    }

    [Fact]
    public void AFailingLaunchIsReportedAndTheRestGoOn()
    {
        var environment = new SerializableDictionary<string, string> { { "PATH", "/usr/bin" } };
        var launches = new List<ClMonitoring.CompilerProcessInfo>
        {
            new ClMonitoring.CompilerProcessInfo(1, _dir, "cc -c a.c", "/usr/bin/gcc", CLMonitoringPreprocessor.Undetermined, environment),
            Entry(2, "/usr/bin/gcc", "gcc -c b.c", environment)
        };
        var errors = new List<Exception>();

        ClMonitoring.ParsePreprocessorInfo(launches, errors.Add, out var files, out _);

        Assert.IsType<ObmeRixException>(Assert.Single(errors));
        Assert.Equal(InDir("b.c"), Assert.Single(files).SourceFileName);
    }

    /// <summary>
    /// These rows expect matching that ignores case, target prefixes, version suffixes and ".exe".
    /// qcc counts as GCC, while acc and clang-tidy stay Undetermined.
    /// </summary>
    [Theory]
    [InlineData("/usr/bin/aarch64-linux-gnu-gcc-12", CLMonitoringPreprocessor.GCC)]
    [InlineData("C:\\mingw\\x86_64-w64-mingw32-G++.exe", CLMonitoringPreprocessor.GCC)]
    [InlineData("/usr/bin/qcc", CLMonitoringPreprocessor.GCC)]
    [InlineData("/usr/bin/arm-none-eabi-clang", CLMonitoringPreprocessor.CLANG)]
    [InlineData("clang-cl.exe", CLMonitoringPreprocessor.CLANG_CL)]
    [InlineData("CL.EXE", CLMonitoringPreprocessor.CL)]
    [InlineData("armcc", CLMonitoringPreprocessor.KEIL5Arm)]
    [InlineData("iccarm.exe", CLMonitoringPreprocessor.IARArm)]
    [InlineData("armcl", CLMonitoringPreprocessor.TiArmCGT)]
    [InlineData("/usr/bin/acc", CLMonitoringPreprocessor.Undetermined)]
    [InlineData("/usr/bin/clang-tidy", CLMonitoringPreprocessor.Undetermined)]
    public void CompilerIsKnownByItsImageName(string image, CLMonitoringPreprocessor expected)
    {
        Assert.Equal(expected, new ClMonitoring(Logger).GetPreprocessorByImagePath(image));
    }

    [Fact]
    public void DumpsAreWrittenCompressedAndReadBackAsAreOldPlainOnes()
    {
        var environment = new SerializableDictionary<string, string> { { "PATH", "/usr/bin" }, { "EMPTY", "" } };
        var infos = new List<ClMonitoring.CompilerProcessInfo>
        {
            new ClMonitoring.CompilerProcessInfo(7, "/w", "cl /c \u0001a.cpp", "/cl.exe", CLMonitoringPreprocessor.CL, environment, "cl @r.rsp")
        };

        ClMonitoring.WriteCompilationDump(InDir("dump.gz"), infos);
        // Plain XmlSerializer output of the same list stands for an older uncompressed dump, which
        // ReadCompilationDump must still accept.
        using (var stream = File.Create(InDir("old.xml")))
            new XmlSerializer(typeof(List<ClMonitoring.CompilerProcessInfo>)).Serialize(stream, infos);

        foreach (var dump in new[] { "dump.gz", "old.xml" })
        {
            var info = Assert.Single(ClMonitoring.ReadCompilationDump(InDir(dump)));
            Assert.Equal(7, info.Pid);
            Assert.Equal("/w", info.CurrentDirectory);
            Assert.Equal("cl /c \u0001a.cpp", info.CommandLine);
            Assert.Equal("/cl.exe", info.ImageLine);
            Assert.Equal(CLMonitoringPreprocessor.CL, info.Preprocessor);
            Assert.Equal("cl @r.rsp", info.CommandLineOrigin);
            Assert.Equal(environment, info.Environment);
        }
        // 0x1f is the first byte of the gzip header, showing the written dump is compressed.
        Assert.Equal(0x1f, File.ReadAllBytes(InDir("dump.gz"))[0]);
    }

    [Theory]
    [InlineData(CLMonitoringPreprocessor.GCC, "gcc -c @opts.rsp a.c", "gcc -c -DX=1 -Iinc a.c")]
    [InlineData(CLMonitoringPreprocessor.GCC, "gcc -c @ opts.rsp a.c", "gcc -c -DX=1 -Iinc a.c")]
    [InlineData(CLMonitoringPreprocessor.CL, "cl /c \"@opts.rsp\"", "cl /c -DX=1 -Iinc")]
    [InlineData(CLMonitoringPreprocessor.KEIL5Arm, "armcc --via opts.rsp -c", "armcc -DX=1 -Iinc -c")]
    [InlineData(CLMonitoringPreprocessor.KEIL5Arm, "armcc --Via=opts.rsp", "armcc -DX=1 -Iinc")]
    [InlineData(CLMonitoringPreprocessor.IARArm, "iccarm -f opts.rsp -fpu=VFPv4", "iccarm -DX=1 -Iinc -fpu=VFPv4")]
    [InlineData(CLMonitoringPreprocessor.IARArm, "iccarm -fopts.rsp", "iccarm -DX=1 -Iinc")]
    [InlineData(CLMonitoringPreprocessor.TiArmCGT, "armcl --cmd_file=ti.rsp a.c", "armcl -DX=1  --opt a.c")]
    [InlineData(CLMonitoringPreprocessor.TiArmCGT, "armcl -@ ti.rsp", "armcl -DX=1  --opt")]
    [InlineData(CLMonitoringPreprocessor.GCC, "gcc -DMAIL=a@opts.rsp  \"my file.c\"", "gcc -DMAIL=a@opts.rsp  \"my file.c\"")]
    public void ResponseFilesAreExpandedInPlace(CLMonitoringPreprocessor compiler, string commandLine, string expected)
    {
        File.WriteAllText(InDir("opts.rsp"), "-DX=1\r\n-Iinc\n");
        File.WriteAllText(InDir("ti.rsp"), "/* options */ -DX=1 /*/ more */\n--opt /**/");

        // On success the method returns true and rewrites the command line through the ref
        // argument.
        Assert.True(ClMonitoring.ReadResponseFile(ref commandLine, _dir, compiler, Logger));
        Assert.Equal(expected, commandLine);
    }

    /// <summary>
    /// A missing file, -f with no name and an Undetermined compiler each give false, and the
    /// command line stays exactly as given.
    /// </summary>
    [Theory]
    [InlineData(CLMonitoringPreprocessor.GCC, "gcc @missing.rsp a.c")]
    [InlineData(CLMonitoringPreprocessor.IARArm, "iccarm -f")]
    [InlineData(CLMonitoringPreprocessor.Undetermined, "ld a.o")]
    public void ResponseFilesThatCantBeReadFail(CLMonitoringPreprocessor compiler, string commandLine)
    {
        var given = commandLine;
        Assert.False(ClMonitoring.ReadResponseFile(ref commandLine, _dir, compiler, Logger));
        Assert.Equal(given, commandLine);
    }
}
