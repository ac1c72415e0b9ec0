/*
 * Holds integer sizes and visibility flags nested in the settings; XmlSerializer skips the
 * readonly fields, so only the mutable values persist.
 */
namespace BelraVex.ObmeRix
{
    public class ColumnStates
    {                        
        public const int MinSizeResizable = 30;
        public readonly int FavIcon = 22;          
        public readonly int Level = 5;
        public int Order = 60;
        public int ErrorCode = 65;
        public int CWE = 75;
        public int MISRA = 125;
        public int Message = 300;
        public int Project = 200;
        public int ShortFile = 200;
        public int Line = 110;
        public readonly int FalseAlarm = 26;
        public bool Project_IsVisible;
        public bool Order_IsVisible;
    }
}
