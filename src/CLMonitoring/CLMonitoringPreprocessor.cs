namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// The compiler family of a recorded launch; it chooses the flag tables and the
    /// preprocess-only switches.
    /// </summary>
    public enum CLMonitoringPreprocessor
    {
        Undetermined,
        CL,
        CLANG_CL,
        CLANG,
        GCC,
        KEIL5Arm,
        IARArm,
        TiArmCGT
    }
}
