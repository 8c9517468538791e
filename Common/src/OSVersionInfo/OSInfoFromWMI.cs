/*
 * Queries WMI's Win32_OperatingSystem class on demand and caches two values: its trimmed Caption
 * as the name and edition, and a "Service Pack N" string when the major service pack number is
 * nonzero. Either property runs the query while its cached value is null or empty. Any exception
 * from the query is swallowed, leaving the caches as they were.
 */
using System;
using System.Management;

namespace Common.OSVersionInfo
{
    internal static class OSInfoFromWMI
    {
        private static string __NameAndEdition = null;
        internal static string NameAndEdition
        {
            get
            {
                if (string.IsNullOrEmpty(__NameAndEdition))
                {
                    GetOSInfo();
                }                
                return __NameAndEdition;
            }
        }        
        
        private static string __ServicePack = null;
        internal static string ServicePack
        {
            get
            {
                // A system without a service pack never sets __ServicePack, so every ServicePack
                // read reruns the WMI query.
                if (string.IsNullOrEmpty(__ServicePack))
                {
                    GetOSInfo();
                }
                return __ServicePack;
            }
        }
        
        internal static void GetOSInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
                using var collection = searcher.Get();
                // If several objects come back, later ones overwrite the cached caption; a caption
                // that trims to empty skips the service pack check.
                foreach (var managementObject in collection)
                {
                    var caption = managementObject.GetPropertyValue("Caption");
                    if (caption != null)
                    {
                        __NameAndEdition = caption.ToString().Trim();
                        if (!string.IsNullOrEmpty(__NameAndEdition))
                        {
                            var servicePackMajorVersion = managementObject.GetPropertyValue("ServicePackMajorVersion");
                            // Rejects null, empty and "0"; a value of 1, for example, gives
                            // "Service Pack 1".
                            if (servicePackMajorVersion != null && (!string.IsNullOrEmpty(servicePackMajorVersion.ToString()) && servicePackMajorVersion.ToString() != "0"))
                            {
                                __ServicePack = string.Format("Service Pack {0}", servicePackMajorVersion);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }
    }
}
