using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// Reads the operating system's process table, here /proc. A process is addressed by its id;
    /// the handle that GetProcessInformation gives is that id.
    /// </summary>
    public static class QueryInformationProcess
    {
        private const string ProcRoot = "/proc";

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int bufferSize);

        public static bool IsCurrentProcessWow64()
        {
            return !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem;
        }

        public static UInt32[] GetProcessIds()
        {
            var ids = new List<UInt32>();
            foreach (var directory in Directory.EnumerateDirectories(ProcRoot))
            {
                UInt32 id;
                if (UInt32.TryParse(Path.GetFileName(directory), out id))
                    ids.Add(id);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// True when expectedParentId is the process's parent or an earlier ancestor.
        /// </summary>
        public static bool CheckProcessParent(UInt32 processId, UInt32 expectedParentId, TraceSourceWrapper logger)
        {
            var visited = new HashSet<UInt32>();
            var current = processId;
            while (current != 0 && visited.Add(current))
            {
                UInt32 parent;
                if (!TryGetParentId(current, out parent))
                    return false;
                if (parent == expectedParentId)
                    return true;
                current = parent;
            }
            return false;
        }

        /// <summary>
        /// False when the process is gone or its image can't be read (another user's process).
        /// </summary>
        public static bool GetProcessInformation(UInt32 processId, TraceSourceWrapper logger, out bool is64BitProcess, out IntPtr processHandle)
        {
            is64BitProcess = false;
            processHandle = new IntPtr(processId);
            // A process that has just been forked shows its parent's image until it calls exec,
            // so it is given a moment to do that before it is read.
            UInt32 parent;
            var image = ReadLink(ProcPath(processId, "exe"));
            for (var attempt = 0; attempt < 50 && image != null && TryGetParentId(processId, out parent)
                                  && image == ReadLink(ProcPath(parent, "exe")); attempt++)
            {
                Thread.Sleep(2);
                image = ReadLink(ProcPath(processId, "exe"));
            }
            return image != null;
        }

        /// <summary>
        /// Gives empty values for what can no longer be read, as for a process that has exited.
        /// </summary>
        public static void GetProcessEnvironmentInformation(IntPtr processHandle, bool is64BitProcess, out string currentDirectory,
            out string commandLine, out string imagePath, out string userName, ref IDictionary<string, string> environment, TraceSourceWrapper logger)
        {
            var processId = (UInt32)processHandle.ToInt64();
            currentDirectory = ReadLink(ProcPath(processId, "cwd")) ?? string.Empty;
            imagePath = ReadLink(ProcPath(processId, "exe")) ?? string.Empty;
            commandLine = string.Empty;
            userName = string.Empty;
            try
            {
                commandLine = string.Join(" ", ReadNulSeparated(ProcPath(processId, "cmdline")).Select(QuoteArgument));
                foreach (var variable in ReadNulSeparated(ProcPath(processId, "environ")))
                {
                    var separator = variable.IndexOf('=');
                    if (separator > 0)
                        environment[variable.Substring(0, separator)] = variable.Substring(separator + 1);
                }
                userName = GetUserName(processId);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                logger.TraceEvent(TraceEventType.Verbose, 0, $"Process {processId}: {ex.Message}");
            }
        }

        private static string ProcPath(UInt32 processId, string entry)
        {
            return ProcRoot + "/" + processId + "/" + entry;
        }

        private static bool TryGetParentId(UInt32 processId, out UInt32 parentId)
        {
            parentId = 0;
            try
            {
                // "pid (name) state ppid ...": the name may hold spaces and parentheses, so the
                // fields are counted from its last ')'.
                var stat = File.ReadAllText(ProcPath(processId, "stat"));
                var fields = stat.Substring(stat.LastIndexOf(')') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return fields.Length > 1 && UInt32.TryParse(fields[1], out parentId);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        private static IEnumerable<string> ReadNulSeparated(string path)
        {
            return Encoding.UTF8.GetString(File.ReadAllBytes(path)).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Quotes an argument with spaces, tabs or quotes so that CommandLineToArgvW splits it back
        /// the same: backslashes before a quote, and at the end, are doubled, and quotes escaped.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(character);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// The owner's name from the process's real user id and the passwd file; empty when either
        /// can't be read.
        /// </summary>
        private static string GetUserName(UInt32 processId)
        {
            var uidLine = File.ReadLines(ProcPath(processId, "status")).FirstOrDefault(line => line.StartsWith("Uid:"));
            if (uidLine == null)
                return string.Empty;
            var uid = uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            foreach (var entry in File.ReadLines("/etc/passwd"))
            {
                var fields = entry.Split(':');
                if (fields.Length > 2 && fields[2] == uid)
                    return fields[0];
            }
            return string.Empty;
        }
    }
}
