using System;

namespace BelraVex.ObmeRix.CommonTypes
{
    // The enums that ApplicationSettings stores; each holds the members that the code names, or
    // one for the default value.

    public enum AnalyzerType
    {
        Unknown
    }

    public enum SaveModifiedLogStates
    {
        Ask
    }

    public enum TraceMode
    {
        None
    }

    public enum IntegratedHelpLanguage
    {
        English
    }

    public enum IncrementalDepthLevels
    {
        Show_Level1_and_Level2
    }

    public enum AnalysisTimeout
    {
        After_10_minutes
    }

    public enum IncrementalAnalysisTimeout
    {
        After_2_minutes
    }

    /// <summary>
    /// The analysis mode handed to the analyzer; m_WindowsMode and the m_No... members set no bit.
    /// </summary>
    [Flags]
    public enum AnalyzerMode
    {
        m_No64bitMode = 0,
        m_NoGeneralAnalysis = 0,
        m_64On = 1,
        m_WindowsMode = 0,
        m_GeneralAnalysis = 4,
        m_OptimizationMListings = 8,
        m_CSharpAnalysis = 16,
        m_MISRAAnalysis = 32
    }
}
