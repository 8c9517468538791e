using System;
using System.Text;

namespace Common.OSVersionInfo
{    
    /// <summary>
    /// Provides OS version, edition, and bitness information.
    /// Version is available through the <seealso cref="System.Environment"/> class
    /// </summary>
    public static class OSVersionInfo
    {

        /// <summary>
        /// Returns bits of current operating system
        /// </summary>        
        public static int Bits
        {
            get
            {
                // OS bitness, not process bitness: a 32-bit process on 64-bit Windows still gets
                // 64.
                return System.Environment.Is64BitOperatingSystem ? 64 : 32;
            }//get
        }//Bits

        // The Edition of Operating System
        private static string __Edition = null;

        /// <summary>
        /// Gets the operating system's edition
        /// </summary>        
        public static string Edition
        {
            get
            {
                // GetOSEdition always returns a non-empty string ("Unknown" at worst), so the
                // kernel32 call runs only on the first read.
                if (string.IsNullOrEmpty(__Edition))
                {
                    __Edition = OSInfoFromKernel32.GetOSEdition();
                }//if
                
                return __Edition;
            }//get
        }//Edition

        // The Name of Operating System
        private static string __Name = null;

        /// <summary>
        /// Gets the operating system's name
        /// </summary>
        public static string Name
        {
            get
            {
                // The kernel32 name is tried first; the environment table is only a fallback for
                // an empty result.
                if(string.IsNullOrEmpty(__Name))
                {
                    __Name = OSInfoFromKernel32.GetOSName();
                }//if

                if (string.IsNullOrEmpty(__Name))
                {

                    __Name = OSInfoFromEnvironment.GetOSName();
                }//if

                return __Name;
            }//get
        }//Name

        // Name/Edition
        private static string __NameAndEdition = null;

        /// <summary>
        /// Gets the operating system's name and edition.
        /// </summary>
        public static string NameAndEdition
        {
            get
            {
                if (string.IsNullOrEmpty(__NameAndEdition))
                {
                    __NameAndEdition = OSInfoFromWMI.NameAndEdition;
                }//if

                // For 6.2 the value is rebuilt on every read, because the registry branch below
                // always overwrites what was cached.
                if (string.IsNullOrEmpty(__NameAndEdition) || 
                    (MajorVersion == 6 && MinorVersion == 2))
                {
                    __NameAndEdition = string.Format("{0} {1}", Name, Edition);
                }

                // On Windows 8 and newer, "Edition" is returned as an empty string, so we must get it from the Windows Registry
                if (MajorVersion == 6 && MinorVersion == 2)
                {
                    // The registry name wins on 6.2, e.g. "<ProductName> Version 9200". Null or
                    // empty from the registry falls back to "Name Edition".
                    __NameAndEdition = OSInfoFromEnvironment.GetOSNameByReg();

                    if (string.IsNullOrEmpty(__NameAndEdition))
                    {

                        __NameAndEdition = string.Format("{0} {1}", Name, Edition);
                    }//if                    
                }

                return __NameAndEdition;
            }//get
        }//NameAndEdition

        /// <summary>
        /// Gets the operating system's major version
        /// </summary>        
        public static int MajorVersion
        {
            get
            {
                return System.Environment.OSVersion.Version.Major;
            }
        }//MajorVersion

        /// <summary>
        /// Gets the operating system's minor version
        /// </summary>        
        public static int MinorVersion
        {
            get
            {                
                return System.Environment.OSVersion.Version.Minor;            }//get
        }//Minor

        /// <summary>
        /// Gets the operating system's build
        /// </summary>
        public static int Build
        {
            get
            {
                // On Windows 8 and newer, the build reported by .NET seems incorrect, so we use the Windows Registry
                if (MajorVersion == 6 && MinorVersion == 2)
                {
                    // int.Parse throws on null or non-numeric text, for example when the registry
                    // key is missing. In that case the Environment build is used instead.
                    var buildStr = OSInfoFromEnvironment.GetBildByReg();
                    
                    try
                    {
                        return int.Parse(buildStr);
                    }
                    catch 
                    {
                        return System.Environment.OSVersion.Version.Build;
                    }
                }

                return System.Environment.OSVersion.Version.Build;
            }//get
        }//Build        

        public static string GetOSInfoReport()
        {
            var report = new StringBuilder(string.Empty);
            // Example: "64-bit Windows 10 Pro Version 10.0 (Build: 19045)".
            report.AppendFormat("{0}-bit {1} Version {2}.{3} (Build: {4})", Bits, NameAndEdition, MajorVersion, MinorVersion, Build);
            return report.ToString();
        }
        
    }//OSVersionInfo
}
