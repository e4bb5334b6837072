/*
 * Turns a firmware version, given as a byte part and a ushort part, into static feature flags that
 * the rest of the program can read. VersionInit sets every flag on each call, so it must run
 * before the flags are read; until then they all stay false.
 */
using System.Windows.Forms;

namespace Battery_Insider
{
    public static class Features
    {
        public static bool OldFirmwareNotice { get; private set; }
        public static bool SafetyOptionsAvailable { get; private set; }
        public static bool ExternalCurrentSensorAvailable { get; private set; }
        public static bool ShowFullFwVersion { get; private set; }
        public static bool ChargeDelayAvailable { get; private set; }
        public static bool SohAvailable { get; private set; }
        public static bool DisOverCurrtmoAvailable { get; private set; }
        public static bool DisPeakCurrCuttoffAvailable { get; private set; }
        public static bool ChargeRestartLevelAvailble { get; private set; }
        public static bool BootloaderVersionAvailable { get; private set; }

        private static uint CombinedVersion(byte pub, ushort local)
        {
            // Puts pub in the upper 16 bits and local in the lower 16, so plain integer comparison
            // orders by pub first, then by local. For example, (1, 300) becomes 65836, which is
            // below (3, 251) at 196859.
            return (uint)pub << 16 | local;
        }

        public static void VersionInit(byte pub, ushort local)
        { 
            if (CombinedVersion(pub, local) < CombinedVersion(1, 241)) { OldFirmwareNotice = true; }
            else { OldFirmwareNotice = false; }

            if (CombinedVersion(pub, local) >= CombinedVersion(1, 243)) { SafetyOptionsAvailable = true; }
            else { SafetyOptionsAvailable = false; }

            // True in two separate ranges: 1.248 through 1.299, or 3.251 and above. A version such
            // as 1.300 or any 2.x version falls between them and gives false.
            if ((CombinedVersion(pub, local) >= CombinedVersion(1, 248) && CombinedVersion(pub, local) <= CombinedVersion(1, 299)) || CombinedVersion(pub, local) >= CombinedVersion(3, 251)) { ExternalCurrentSensorAvailable = true; }
            else { ExternalCurrentSensorAvailable = false; }

            if (CombinedVersion(pub, local) >= CombinedVersion(3, 251)) { ChargeDelayAvailable = true; SohAvailable = true; DisOverCurrtmoAvailable = true; DisPeakCurrCuttoffAvailable = true; }
            else { ChargeDelayAvailable = false; SohAvailable = false; DisOverCurrtmoAvailable = false; DisPeakCurrCuttoffAvailable = false; }

            if (CombinedVersion(pub, local) >= CombinedVersion(3, 253)) { ChargeRestartLevelAvailble = true; }
            else { ChargeRestartLevelAvailble = false; }

            // Since (2, 0) is the lowest value for pub 2, any pub of 2 or more turns this on,
            // whatever local is.
            if (CombinedVersion(pub, local) >= CombinedVersion(2, 0)) { ShowFullFwVersion = true; }
            else { ShowFullFwVersion = false; }

            if (CombinedVersion(pub, local) >= CombinedVersion(3, 259)) { BootloaderVersionAvailable = true; }
            else { BootloaderVersionAvailable = false; }
        }
    }
}
