/*
 * Builds documentation links for diagnostic codes in Russian or English, and links to CWE entries.
 * A blank code gives an empty string. "Renew" and "Trial" map to fixed pages, and any other code
 * is lowercased into a per-code path.
 */
namespace BelraVex.ObmeRix.CommonTypes
{
    public static class ErrorCodeUrlHelper
    {
        public static string GetVivaUrlCode(
            string errorCode,
            bool isRusLang,
            bool isPrint = false)
        {
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                return string.Empty;
            }

            // These are exact, case-sensitive matches, so "renew" falls through to the general
            // per-code path.
            if (errorCode == "Renew")
            {
                return isRusLang
                    ? "https://www.analyzer-docs.example/ru/renewal/"
                    : "https://www.analyzer-docs.example/en/renewal/";
            }

            if (errorCode == "Trial")
            {
                return isRusLang
                    ? "https://www.analyzer-docs.example/ru/download/#trial_form"
                    : "https://www.analyzer-docs.example/en/download/#trial_form";
            }

            // For example, "V501" in English gives .../en/w/v501/, and with isPrint the path ends
            // in "print". ToLower follows the current culture.
            return string.Format(
                "https://www.analyzer-docs.example/{0}/w/{1}/{2}",
                isRusLang ? "ru" : "en",
                errorCode.ToLower(),
                isPrint ? "print" : ""
            );
        }

        public static string GetVivaExamplesUrlCode(string errorCode, bool isRusLang)
        {
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                return string.Empty;
            }

            // This method has no "Trial" case, so "Trial" becomes an ordinary examples path here.
            if (errorCode == "Renew")
            {
                return isRusLang
                    ? "https://www.analyzer-docs.example/ru/renewal/"
                    : "https://www.analyzer-docs.example/en/renewal/";
            }

            return string.Format(
                "https://www.analyzer-docs.example/{0}/examples/{1}/",
                isRusLang ? "ru" : "en",
                errorCode.ToLower()
            );
        }

        public static string GetCWEUrl(ErrorInfo errorInfo)
        {
            // Returns an empty string unless ToCWEString yields a name starting with "CWE-".
            return GetCWEUrl(errorInfo.ToCWEString());
        }

        public static string GetCWEUrl(string cweFullName)
        {
            if (string.IsNullOrWhiteSpace(cweFullName) || !cweFullName.StartsWith("CWE-"))
            {
                return string.Empty;
            }

            // For example, "CWE-476" gives .../definitions/476.html, with whatever follows the
            // prefix inserted as is.
            return string.Format(
                "https://cwe.mitre.org/data/definitions/{0}.html",
                cweFullName.Substring("CWE-".Length)
            );
        }
    }
}
