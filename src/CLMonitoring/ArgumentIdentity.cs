/*
 * Declares the kinds a compiler command-line token can be sorted into, numbered by position.
 */
namespace BelraVex.ObmeRix.CLMonitoring
{
    /// <summary>
    /// What one token of a compiler command line is.
    /// </summary>
    public enum ArgumentIdentity
    {
        /// <summary>
        /// Being first, this member is 0, the default of any unassigned field of this type; the
        /// last member is 14.
        /// </summary>
        UnknownCompilerFlag,
        OtherParameter,
        SourceFile,
        DefineFlag,
        IncludeFlag,
        OutputFlag,
        PrecompileHeaderCreate,
        PrecompileHeaderUse,
        PrecompileHeaderPath,
        FlagToSkipAfter,
        BackEndFlag,
        PassOptionToPreprocessorFlag,
        OtherCompilerFlagToRemoveForPreprocessingWithoutParameter,
        OtherCompilerFlagToRemoveForPreprocessingWithParameter,
        OtherCompilerFlagToRemoveForPreprocessingWithSeparatedParameter
    }
}
