/*
 * Forwards events to a TraceSource, splitting any message longer than MAX_MESSAGE_LENGTH into
 * consecutive events of at most that length, all with the same type and id.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace BelraVex.ObmeRix {
	// Class Designed to ignore max lenght of message.
    public class TraceSourceWrapper
    {
        /// <summary>
        /// 32767 - 900 = 31867 characters per event.
        /// </summary>
        public const int MAX_MESSAGE_LENGTH = Int16.MaxValue - 900;
        public TraceSource TraceSource { get; private set; }

        public TraceSourceWrapper(TraceSource logger)
        {
            TraceSource = logger;
        }

        public void TraceEvent(TraceEventType eventType, Int32 id)
        {
            TraceSource.TraceEvent(eventType, id);
        }

        public void TraceEvent(TraceEventType eventType, Int32 id, string format, params object[] args)
        {
            TraceEvent(eventType, id, string.Format(format, args));
        }

        public void TraceEvent(TraceEventType eventType, Int32 id, string message)
        {
	        if (message.Length <= MAX_MESSAGE_LENGTH) {
		        TraceSource.TraceEvent(eventType, id, message);
	        } else {
		        // For example, 70000 characters give ceil(70000 / 31867) = 3 events: two of 31867
		        // characters and a last one of 6266. A null message throws at the Length check.
		        var chunkCount = (int)Math.Ceiling((double)message.Length / MAX_MESSAGE_LENGTH);
		        foreach (var item in Enumerable.Range(0, chunkCount).Select(i =>
			        message.Length - ((i + 1) * MAX_MESSAGE_LENGTH) >= 0 ? message.Substring(i * MAX_MESSAGE_LENGTH, MAX_MESSAGE_LENGTH) : 
				        message.Substring(i * MAX_MESSAGE_LENGTH))) {
			        TraceSource.TraceEvent(eventType, id, item);
		        }
	        }
        }
    }
}
