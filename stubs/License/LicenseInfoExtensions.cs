// STAND-IN: the product's licence check can't be had here. This replacement is compiled into the
// library and always refuses: whatever the settings hold, the result is never "valid".
namespace BelraVex.ObmeRix.CommonTypes
{
    public static class LicenseInfoExtensions
    {
        public enum LicenseTypes
        {
            None
        }

        public static void GetLicenseInfo(out string result, out LicenseTypes type, out string message, ApplicationSettings settings)
        {
            result = "invalid";
            type = LicenseTypes.None;
            message = "The licence can't be checked by this build.";
        }
    }
}
