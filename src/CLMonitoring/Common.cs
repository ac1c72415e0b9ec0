using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.CLMonitoring
{
    public static class Common
    {
        /// <summary>
        /// Versions already asked for, by compiler and image: a build launches the same compiler
        /// many times, and each launch's entry asks again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Version> KnownVersions = new ConcurrentDictionary<string, Version>();

        /// <summary>
        /// Runs the compiler with its version switch and returns the first dotted number it prints,
        /// from standard output or standard error (cl prints its banner there). A failure is not
        /// remembered.
        /// </summary>
        public static Version GetCompilerVersion(CLMonitoringPreprocessor compiler, string imagePath)
        {
            return KnownVersions.GetOrAdd(compiler + "|" + imagePath, key => QueryCompilerVersion(compiler, imagePath));
        }

        private static Version QueryCompilerVersion(CLMonitoringPreprocessor compiler, string imagePath)
        {
            string versionSwitch;
            switch (compiler)
            {
                case CLMonitoringPreprocessor.CL:
                    versionSwitch = string.Empty;
                    break;
                case CLMonitoringPreprocessor.KEIL5Arm:
                    versionSwitch = "--vsn";
                    break;
                case CLMonitoringPreprocessor.TiArmCGT:
                    versionSwitch = "-version";
                    break;
                case CLMonitoringPreprocessor.GCC:
                case CLMonitoringPreprocessor.CLANG:
                case CLMonitoringPreprocessor.CLANG_CL:
                case CLMonitoringPreprocessor.IARArm:
                    versionSwitch = "--version";
                    break;
                default:
                    throw new FailedToGetCompilerVersionException("Unknown compiler: " + compiler);
            }

            string output;
            try
            {
                var startInfo = new ProcessStartInfo(imagePath, versionSwitch)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // cl without arguments waits for nothing, but its input is closed all the same.
                    process.StandardInput.Close();
                    var error = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd() + Environment.NewLine + error.Result;
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                throw new FailedToGetCompilerVersionException($"Cannot run '{imagePath}': {ex.Message}");
            }

            // Example: IAR's "V8.50.1.245/W32" gives 8.50.1.245.
            var match = Regex.Match(output, @"\d+(\.\d+){1,3}");
            if (!match.Success)
                throw new FailedToGetCompilerVersionException($"'{imagePath}' printed no version.");
            return new Version(match.Value);
        }
    }
}
