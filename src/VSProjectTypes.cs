using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace BelraVex.ObmeRix
{
    public class VSProjectTypes
    {
        /// <summary>
        /// Тип проекта "c++"
        /// </summary>
        public const string ICpp = "EAF909A5-FA59-4C3D-9431-0FCC20D5BCF9";

        /// <summary>
        /// Тип проекта "misc files"
        /// </summary>
        public const string MiscFiles = "66A2671D-8FB5-11D2-AA7E-00C04F688DDE";

        /// <summary>
        /// Тип проекта "solution items"
        /// </summary>
        public const string SolutionItems = "66A26720-8FB5-11D2-AA7E-00C04F688DDE";
    }
}
