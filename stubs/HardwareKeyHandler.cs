// Stand-in for the hardware key (a USB dongle) that holds the user's licences. This machine has
// no such device, so no key is attached and CurrentLicenses is always empty: no licence is granted.
using System.Collections.ObjectModel;

namespace MelbeBex.Common.External.Security
{
    public static class HardwareKeyHandler
    {
        public enum License
        {
            GWM,
            GWMPro,
            DieselMaxPro,
        }

        private static readonly ReadOnlyCollection<License> noLicenses = new ReadOnlyCollection<License>(new License[0]);

        /// <summary>
        /// The licences on the attached key; empty, since no key is attached.
        /// </summary>
        public static ReadOnlyCollection<License> CurrentLicenses
        {
            get { return noLicenses; }
        }
    }
}
