/*
 * Вспомогательный класс для конвертирования между Enum - ами, лежащими в разных сборках.
*/

using System;

namespace BelraVex.ObmeRix
{    
    /// <summary>
    /// Maps between the two preprocessor enums by member name, ignoring case, so matching members
    /// must share names, not numeric values.
    /// </summary>
    static public class EnumConverter
    {
        /// <summary>
        /// When no member of that name exists, Enum.Parse throws, the exception is swallowed, and
        /// VisualCPP is returned.
        /// </summary>
        static public PreprocessorEnum ToPreprocessorEnum(PreprocessorOptions initial)
        {
            var result = PreprocessorEnum.VisualCPP;
            try
            {
                result = (PreprocessorEnum)Enum.Parse(typeof(PreprocessorEnum), initial.ToString(), true);
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Same name-based mapping in the opposite direction, with the same VisualCPP fallback.
        /// </summary>
        static public PreprocessorOptions ToPreprocessorOptions(PreprocessorEnum initial)
        {
            var result = PreprocessorOptions.VisualCPP;
            try
            {
                result = (PreprocessorOptions)Enum.Parse(typeof(PreprocessorOptions), initial.ToString(), true);
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
