using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BelraVex.ObmeRix.CommonTypes
{
    public static class EnvironmentUtils
    {
        private const string AppName = "EVBENOR-Studio";

        public static string GetAppName()
        {
            return AppName;
        }

        public static string GetAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetCurrentUserEVBENORDataFolder()
        {
            return Path.Combine(GetAppDataFolder(), GetAppName());
        }

        /// <summary>
        /// Major and minor version of this library.
        /// </summary>
        public static Version GetShortCurrentVersion()
        {
            var version = typeof(EnvironmentUtils).Assembly.GetName().Version;
            return new Version(version.Major, version.Minor);
        }

        /// <summary>
        /// "EVBENOR-Studio CLMonitorDumpFilter 7.24.0.0": the application, the running tool and its
        /// version.
        /// </summary>
        public static string GetEVBENORToolHeading()
        {
            var tool = Assembly.GetEntryAssembly().GetName();
            return $"{GetAppName()} {tool.Name} {tool.Version}";
        }

        /// <summary>
        /// Runs the operation while holding the named mutex; a global one is shared by all the
        /// sessions of the machine.
        /// </summary>
        public static void ExecuteSynchronousOperationThroughMutex(Action operation, string mutexName, bool global = false)
        {
            using (var mutex = new Mutex(false, (global ? @"Global\" : string.Empty) + mutexName))
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner ended without releasing it; the mutex is ours now.
                }
                try
                {
                    operation();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
