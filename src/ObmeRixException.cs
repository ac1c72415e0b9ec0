/*
 * Defines the program's own serializable exception type, plus a separate exception for failures in
 * getting a compiler's version.
 */
using System;
using System.Runtime.Serialization;

namespace BelraVex.ObmeRix
{
    [Serializable()]
    public class ObmeRixException : Exception
    {
        /// <summary>
        /// Used when the exception is deserialized; it is protected so that subclasses can chain to
        /// it.
        /// </summary>
        protected ObmeRixException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ObmeRixException(string Message)
            : base(Message)
        {
        }
    }

    /// <summary>
    /// This exception derives directly from Exception, not from ObmeRixException.
    /// </summary>
    public class FailedToGetCompilerVersionException : Exception {
        public FailedToGetCompilerVersionException(string message) : base(message) {}
    }
}
