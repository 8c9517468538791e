/*
 * Fills a shared read-only array with each SCSIResult value once, in the static constructor,
 * before the class is first used.
 */
using System;

namespace ATADevices
{
    public static class ATADevicesConstants
    {
        static ATADevicesConstants()
        {
            var values = Enum.GetValues(typeof(SCSIResult));
            SCSI_RESULTS = new SCSIResult[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                // GetValue returns object, so each element is cast back.
                SCSI_RESULTS[i] = (SCSIResult)values.GetValue(i);
            }
        }

        public static readonly SCSIResult[] SCSI_RESULTS;
    }
}
