/*
 * Event data holding the registration state that applies after a license reload, set once at
 * construction.
 */
using System;

namespace BelraVex.ObmeRix.CommonTypes
{
    public class LicenseReloadedEventArgs : EventArgs
    {
        public LicenseInfo.RegistrationStates NewRegistrationState { get; private set; }

        public LicenseReloadedEventArgs(LicenseInfo.RegistrationStates newRegistrationState)
        {
            NewRegistrationState = newRegistrationState;
        }
    }
}
