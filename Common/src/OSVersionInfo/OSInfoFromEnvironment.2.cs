/*
 * Builds a Windows name either from the runtime's reported version number or from registry values,
 * and reads the build number from the registry. GetOSName caches its result in a static field
 * after the first nonempty computation, while the registry lookups read fresh on every call.
 * GetOSNameByReg prefers the local machine CurrentVersion key and falls back to the current user's
 * setup key only when the first lookup yields null or an empty string.
 */
using Microsoft.Win32;
using System;

namespace Common.OSVersionInfo
{
    internal static class OSInfoFromEnvironment
    {
        /// <summary>
        /// Cache for GetOSName; null or empty means not yet computed.
        /// </summary>
        private static string __Name;

        internal static string GetOSName()
        {
            if (string.IsNullOrEmpty(__Name))
            {
                var version = Environment.OSVersion.Version;
                __Name = GetWindowName(version);
            }

            return __Name;
        }

        internal static string GetOSNameByReg()
        {
            var result = GetNameByLocalMachineReg();

            if (string.IsNullOrEmpty(result))
            {
                result = GetNameByCurrentUserReg();
            }

            return result;
        }

        /// <summary>
        /// Maps major.minor to a family name, e.g. 6.1 gives "Windows 7 or servers". An unknown
        /// major gives "Windows Unrecognized M-m", but an unlisted minor under major 5 or 6 leaves
        /// the result empty, so GetOSName recomputes on each call.
        /// </summary>
        private static string GetWindowName(Version version)
        {
            string result = string.Empty;
            switch (version.Major)
            {
                case 10:
                    result = "Windows 10 or servers";
                    break;

                case 6:
                    switch (version.Minor)
                    {
                        case 3:
                            result = "Windows 8.1 or servers";
                            break;

                        case 2:
                            result = "Windows 8 or servers";
                            break;

                        case 1:
                            result = "Windows 7 or servers";
                            break;

                        case 0:
                            result = "Vista or servers";
                            break;
                    }
                    break;

                case 5:
                    switch (version.Minor)
                    {
                        case 2:
                            result = "Windows 2003 or servers";
                            break;

                        case 1:
                            result = "Windows XP";
                            break;

                        case 0:
                            result = "Windows 2000";
                            break;
                    }
                    break;

                default:
                    result = $"Windows Unrecognized {version.Major}-{version.Minor}";
                    break;
            }

            return result;
        }

        private static string GetNameByLocalMachineReg()
        {
            var localKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");

            if (localKey == null)
            {
                return null;
            }

            var productName = localKey.GetValue("ProductName");
            var currentBuild = localKey.GetValue("CurrentBuild");

            // A missing build, or one reading "0", is replaced by the CurrentVersion value so the
            // text still carries a version.
            if (currentBuild == null || currentBuild.ToString() == "0")
            {
                currentBuild = localKey.GetValue("CurrentVersion");
            }

            // Returns empty rather than null when the key exists but has no ProductName; either
            // way the caller then tries the current-user key.
            return productName == null ? string.Empty : $"{productName} Version {currentBuild}";
        }

        private static string GetNameByCurrentUserReg()
        {
            // This key reads its version from a "Version" value rather than CurrentBuild.
            var localKey = Registry.CurrentUser.OpenSubKey("SYSTEM\\Setup\\Source OS");
            if (localKey == null)
            {
                return null;
            }

            var productName = localKey.GetValue("ProductName");
            var currentBuild = localKey.GetValue("Version");

            return productName == null ? string.Empty : $"{productName} Version {currentBuild}";
        }

        /// <summary>
        /// Returns the CurrentBuild text, or CurrentVersion when the build is missing or "0"; any
        /// exception, including ToString on an absent CurrentVersion, yields null.
        /// </summary>
        public static string GetBildByReg()
        {
            try
            {
                var localKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");

                if (localKey == null)
                {
                    return null;
                }

                var currentBuild = localKey.GetValue("CurrentBuild");

                return currentBuild == null || currentBuild.ToString() == "0" ? localKey.GetValue("CurrentVersion").ToString() : currentBuild.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
