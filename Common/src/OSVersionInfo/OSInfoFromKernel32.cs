/*
 * Reads the edition and family name of the running Windows system. GetOSEdition asks kernel32's
 * GetProductInfo for a product-type code, passing the runtime's major and minor version with
 * service pack 0.0, then maps known codes to edition names and everything else to "Unknown".
 * GetOSName maps the runtime's major and minor version to a family name and falls back to "Windows
 * Unrecognized M-m" text. Neither method caches; each call queries again, and neither ever returns
 * an empty string.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.OSVersionInfo
{
    internal static class OSInfoFromKernel32
    {
        /// <summary>
        /// The product type comes back through the ref parameter; the boolean result tells whether
        /// the call succeeded.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProductInfo")]
        private static extern bool GetProductInfo(int dwOSMajorVersion, int dwOSMinorVersion, int dwSpMajorVersion, int dwSpMinorVersion, ref int pdwReturnedProductType);
        
        internal static string GetOSEdition()
        {
            var edition = string.Empty;
            {
                // Starts at 0, which no case lists, so if GetProductInfo leaves it unchanged the
                // edition falls to "Unknown".
                var edType = 0;
                var ver = Environment.OSVersion.Version;
                // Service pack arguments are fixed at 0, and the boolean result is not checked;
                // only edType decides the outcome.
                GetProductInfo(ver.Major, ver.Minor, 0, 0, ref edType);
                // Cases follow no numeric order, so a new code can go anywhere, but a repeated
                // case value will not compile.
                switch (edType)
                {
                    case 0x00000006:
                        {
                            edition = "Business";
                            break;
                        }
                    case 0x00000010:
                        {
                            edition = "Business N";
                            break;
                        }
                    case 0x00000012:
                        {
                            edition = "Cluster Server";
                            break;
                        }
                    case 0x00000008:
                        {
                            edition = "Datacenter";
                            break;
                        }
                    case 0x0000000C:
                        {
                            edition = "Datacenter Server Core";
                            break;
                        }
                    case 0x00000001:
                        {
                            edition = "Home Basic";
                            break;
                        }
                    case 0x00000002:
                        {
                            edition = "Home Premium";
                            break;
                        }
                    case 0x00000005:
                        {
                            edition = "Enterprise";
                            break;
                        }
                    case 0x0000001B:
                        {
                            edition = "Enterprise N";
                            break;
                        }
                    case 0x0000000A:
                        {
                            edition = "Enterprise Server";
                            break;
                        }
                    case 0x0000000F:
                        {
                            edition = "Enterprise Server Core";
                            break;
                        }
                    case 0x0000000E:
                        {
                            edition = "Enterprise Server Core V";
                            break;
                        }
                    case 0x00000040:
                        {
                            edition = "Server Hyper Core";
                            break;
                        }
                    case 0x0000001E:
                        {
                            edition = "Web Server";
                            break;
                        }
                    case 0x00000026:
                        {
                            edition = "WebServer2";
                            break;
                        }
                    case 0x00000011:
                        {
                            edition = "Web Server Server Core";
                            break;
                        }
                    case 0x000003E9:
                        {
                            edition = "Essential Business Server MGMT";
                            break;
                        }
                    case 0x000003EA:
                        {
                            edition = "Essential Business Server ADDL";
                            break;
                        }
                    case 0x000003EB:
                        {
                            edition = "Essential Business Server MGMTSVC";
                            break;
                        }
                    case 0x000003EC:
                        {
                            edition = "Essential Business Server ADDLSVC";
                            break;
                        }
                    // Any code not listed above, including the initial 0, lands here.
                    default:
                        {
                            edition = "Unknown";
                            break;
                        }
                }
            }
            return edition;
        }

        /// <summary>
        /// Uses default-then-override: name starts as the unrecognized text and is replaced only
        /// when a case set verType.
        /// </summary>
        internal static string GetOSName()
        {
            // Default kept when no case matches, e.g. version 6.4 gives "Windows Unrecognized
            // 6-4". Unlisted minors under major 5 or 6 get this text too, so the result is never
            // empty.
            var name = "Windows Unrecognized " + Environment.OSVersion.Version.Major.ToString() + "-" + Environment.OSVersion.Version.Minor.ToString();

            var verType = string.Empty;
            var osVer = Environment.OSVersion.Version;
            switch (osVer.Major)
            {
                case 10:
                    verType = "Windows 10 or servers";
                    break;
                case 6:
                    {
                        switch (osVer.Minor)
                        {
                            case 0:
                                verType = "Vista or servers";
                                break;
                            case 1:
                                verType = "Windows 7 or servers";
                                break;
                            case 2:
                                verType = "Windows 8 or servers";
                                break;
                            case 3:
                                verType = "Windows 8.1 or servers";
                                break;
                        }
                        break;
                    }
                case 5:
                    {
                        switch (osVer.Minor)
                        {
                            case 0:
                                verType = "Windows 2000";
                                break;
                            case 1:
                                verType = "Windows XP";
                                break;
                            case 2:
                                verType = "Windows 2003 or servers";
                                break;
                        }
                        break;
                    }
            }
            // verType stays empty only when no case matched, including an unlisted minor under
            // major 5 or 6.
            if (verType != string.Empty)
            {
                name = verType;
            }

            return name;
        }
    }
}
