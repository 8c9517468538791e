/*
 * Builds readable Windows version strings from the runtime's OSVersion and from the local machine
 * registry's CurrentVersion key. The two registry readers return null instead of throwing when the
 * key or value is missing or cannot be read. GetOSName maps platform and major/minor version
 * numbers to a release name, and falls back to the platform name plus the version string when no
 * case matches.
 */
using Microsoft.Win32;
using System;

namespace Common.OSVersionInfo;

internal static class OSInfoFromEnvironment {

    private const string PRODUCT_NAME_REG_KEY = "ProductName";
    private const string BILD_NAME_REG_KEY = "CurrentBuild";
    private const string REG_PATH_CURRENT_VERSION = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Returns "None" instead of an empty or whitespace-only string, so callers always get text
    /// they can display.
    /// </summary>
    internal static string GetOSServicePack() {
        if(!string.IsNullOrWhiteSpace(Environment.OSVersion.ServicePack)) {
            return Environment.OSVersion.ServicePack;
        }
        return "None";
    }

    /// <summary>
    /// Reads the ProductName value. Any failure gives null, including a missing key, denied access,
    /// or a non-string value that fails the cast.
    /// </summary>
    internal static string? GetOSNameByReg() {
        try {
            var reg = Registry.LocalMachine.OpenSubKey(REG_PATH_CURRENT_VERSION);
            if(reg is not null) {
                var value = reg.GetValue(PRODUCT_NAME_REG_KEY);
                reg.Close();
                return (string?)value;
            }
            return null;
        }catch{
            return null;
        }
    }

    /// <summary>
    /// Follows the same pattern as GetOSNameByReg, but reads the CurrentBuild value.
    /// </summary>
    internal static string? GetBildByReg() {
        try {
            var reg = Registry.LocalMachine.OpenSubKey(REG_PATH_CURRENT_VERSION);
            if(reg is not null) {
                var value = reg.GetValue(BILD_NAME_REG_KEY);
                reg.Close();
                return (string?)value;
            }
            return null;
        } catch {
            return null;
        }
    }

    internal static string GetOSName() {
        var os = Environment.OSVersion;
        var version = os.Version;
        var strResult = "Windows ";
        string fullName;

        // fullName is the fallback used whenever a platform or version number has no named case
        // below.
        fullName = string.Format("{0} {1}", os.Platform.ToString(), os.VersionString);

        switch(os.Platform) {
        case PlatformID.Win32Windows:
            // On the Win32Windows platform the minor number picks the release: 0 gives "Windows
            // 95", 90 gives "Windows Me", and any unlisted minor gives fullName.
            switch(version.Minor) {
            case 0:
                strResult += "95"; break;
            case 10:
                if(version.Revision.ToString() == "2222A")
                    strResult += "98SE";
                else
                    strResult += "98";
                break;
            case 90:
                strResult += "Me"; break;
            default:
                strResult = fullName;
                break;
            }
            break;
        case PlatformID.Win32NT:
            switch(version.Major) {
            case 3:
                strResult += "NT 3.51"; break;
            case 4:
                strResult += "NT 4.0"; break;
            case 5:
                // Major 5 with minor 0 gives "Windows 2000" and minor 1 gives "Windows XP". Any
                // higher minor gives "Windows Server 2003".
                if(version.Minor == 0)
                    strResult += "2000";
                else if(version.Minor == 1)
                    strResult += "XP";
                else
                    strResult += "Server 2003";
                break;
            case 6:
                // Major 6 with minor 0 gives "Windows Vista" and minor 1 gives "Windows 7". Every
                // other minor gives "Windows 8".
                if(version.Minor == 0)
                    strResult += "Vista";
                else if(version.Minor == 1)
                    strResult += "7";
                else
                    strResult += "8";
                break;
            // Any major without a case, such as 10, returns the platform name followed by
            // VersionString.
            default:
                strResult = fullName;
                break;
            }
            break;
        default:
            strResult = fullName;
            break;
        }
        return strResult;
    }
}
