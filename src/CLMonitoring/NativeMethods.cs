using System.Runtime.InteropServices;
using System.Text;

namespace BelraVex.ObmeRix.CLMonitoring
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Expands a short (8.3) path; returns its length, the needed buffer size when longPath is
        /// too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint GetLongPathName(string shortPath, StringBuilder longPath, int bufferLength);
    }
}
