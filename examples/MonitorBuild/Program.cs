using System;
using System.Diagnostics;
using System.Threading;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.CLMonitoring;

// The library's example: watches the compilers that a build command starts and lists the
// preprocess-only command line of each source file.
// Usage: MonitorBuild DUMP_PATH BUILD_COMMAND [ARGUMENTS...]
internal static class Program
{
    private static int Main(string[] args)
    {
        var monitoring = new ClMonitoring(new TraceSourceWrapper(new TraceSource("MonitorBuild")));
        var completed = new ManualResetEventSlim();
        monitoring.MonitoringCompleted += (sender, e) =>
        {
            foreach (var file in e.PreprocessedFiles)
                Console.WriteLine(file.SourceFileName + Environment.NewLine + "  " + file.PreprocessorCommandLine);
            completed.Set();
        };

        monitoring.StartMonitoring(Process.GetCurrentProcess().Id);
        var buildArguments = string.Join(" ", args, 2, args.Length - 2);
        using (var build = Process.Start(new ProcessStartInfo(args[1], buildArguments) { UseShellExecute = false }))
            build.WaitForExit();
        monitoring.StopMonitoring(args[0]);
        completed.Wait();
        return 0;
    }
}
