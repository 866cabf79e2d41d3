using System;
using DaltaZo.Services;

namespace DaltaZo
{
    /// <summary>The program starts only with a valid licence for this machine.</summary>
    internal static class StartupGuard
    {
        public static bool CanStart()
        {
            return CanStart(() => RegistrationService.ShowActivationDialog(null));
        }

        /// <summary>Without a licence, activation is offered once and the licence checked again.</summary>
        internal static bool CanStart(Action offerActivation)
        {
            if (LicenseGuard.IsActivated())
            {
                return true;
            }

            offerActivation();
            return LicenseGuard.IsActivated();
        }
    }
}
