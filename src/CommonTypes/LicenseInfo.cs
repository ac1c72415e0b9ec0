/*
 * Holds a registration-state enum whose single member, Unregistered, is 0 and so the default.
 */
namespace BelraVex.ObmeRix.CommonTypes
{
    public class LicenseInfo
    {
        public enum RegistrationStates
        {
            Unregistered
        }
    }
}
