/*
 * Shows the Windows credential dialog through credui's CredUIPromptForCredentials for the target
 * name given to the constructor, and keeps the entered user name and password as plain strings.
 * Callers construct it, call PromptForPassword, and only then read User and UnsecurePassword,
 * which stay null until the first prompt.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BelraVex.ObmeRix
{
    public class AuthPrompt
    {
        private string _user;
        private string _unsecurePassword;
        private string serverName;

        /// <summary>
        /// Mirrors the native credential-dialog info structure; field order and Unicode marshalling
        /// must match the native layout, so the fields must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [Flags]
        enum CREDUI_FLAGS
        {
            INCORRECT_PASSWORD = 0x1,
            DO_NOT_PERSIST = 0x2,
            REQUEST_ADMINISTRATOR = 0x4,
            EXCLUDE_CERTIFICATES = 0x8,
            REQUIRE_CERTIFICATE = 0x10,
            SHOW_SAVE_CHECK_BOX = 0x40,
            ALWAYS_SHOW_UI = 0x80,
            REQUIRE_SMARTCARD = 0x100,
            PASSWORD_ONLY_OK = 0x200,
            VALIDATE_USERNAME = 0x400,
            COMPLETE_USERNAME = 0x800,
            PERSIST = 0x1000,
            SERVER_CREDENTIAL = 0x4000,
            EXPECT_CONFIRMATION = 0x20000,
            GENERIC_CREDENTIALS = 0x40000,
            USERNAME_TARGET_CREDENTIALS = 0x80000,
            KEEP_USERNAME = 0x100000,
        }

        public enum CredUIReturnCodes
        {
            NO_ERROR = 0,
            ERROR_CANCELLED = 1223,
            ERROR_NO_SUCH_LOGON_SESSION = 1312,
            ERROR_NOT_FOUND = 1168,
            ERROR_INVALID_ACCOUNT_NAME = 1315,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_FLAGS = 1004,
        }

        /// <summary>
        /// User name and password are passed as StringBuilders, and their capacity must be at least
        /// the max lengths passed with them, since the native side writes into them.
        /// </summary>
        [DllImport("credui", CharSet = CharSet.Unicode)]
        static extern CredUIReturnCodes CredUIPromptForCredentials(ref CREDUI_INFO credUiInfo,
            string targetName,
            IntPtr reserved1,
            int iError,
            StringBuilder userName,
            int maxUserName,
            StringBuilder password,
            int maxPassword,
            [MarshalAs(UnmanagedType.Bool)] ref bool pfSave,
            CREDUI_FLAGS flags);

        public bool PromptForPassword()
        {
            StringBuilder password = new StringBuilder(100);
            StringBuilder username = new StringBuilder(100);

            CREDUI_INFO info = new CREDUI_INFO();
            // The native call checks cbSize against the struct size, so it is taken from the
            // marshalled size of the struct itself.
            info.cbSize = Marshal.SizeOf(info);

            bool save = false;
            // The dialog is shown every time, for generic credentials, with nothing offered for
            // saving, so save stays false.
            CREDUI_FLAGS flags = CREDUI_FLAGS.DO_NOT_PERSIST | CREDUI_FLAGS.ALWAYS_SHOW_UI | CREDUI_FLAGS.GENERIC_CREDENTIALS;
            CredUIReturnCodes result = CredUIPromptForCredentials(ref info, serverName, IntPtr.Zero, 0, username, 100, password, 100, ref save, flags);

            // The buffers are copied into the fields whatever the result, so after a cancel the
            // properties hold the buffer contents rather than the values from an earlier prompt.
            _user = username.ToString();
            _unsecurePassword = password.ToString();

            // Only NO_ERROR counts as success; cancellation (1223) and every other code yield
            // false.
            return result == CredUIReturnCodes.NO_ERROR;
        }

        public string User
        {
            get { return _user; }
        }

        public string UnsecurePassword
        {
            get { return _unsecurePassword; }
        }

        public AuthPrompt(string serverName)
        {
            this.serverName = serverName;
        }
    }
}
