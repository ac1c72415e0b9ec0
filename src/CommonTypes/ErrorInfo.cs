namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// A diagnostic's data; CWEId 0 means it has no CWE.
    /// </summary>
    public class ErrorInfo
    {
        public uint CWEId { get; set; }

        /// <summary>
        /// "CWE-123", or empty when the diagnostic has no CWE.
        /// </summary>
        public string ToCWEString()
        {
            return CWEId == 0 ? string.Empty : "CWE-" + CWEId;
        }
    }
}
