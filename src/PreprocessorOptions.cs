namespace BelraVex.ObmeRix
{
    /// <summary>
    /// The preprocessor chosen in the settings.
    /// </summary>
    public enum PreprocessorOptions
    {
        VisualCPP,
        Clang,
        VisualCPPAfterClang
    }

    /// <summary>
    /// The same choice as PreprocessorOptions, as other assemblies see it; EnumConverter maps the
    /// two by member name.
    /// </summary>
    public enum PreprocessorEnum
    {
        VisualCPP,
        Clang,
        VisualCPPAfterClang
    }
}
