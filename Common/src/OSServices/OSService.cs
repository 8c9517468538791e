/*
 * Exposes Win32 service-control constants and P/Invoke declarations for the Service Control
 * Manager in advapi32, plus GetLastError from kernel32. The usual call order is OpenSCManager to
 * get a manager handle, OpenService on that handle, then StartService, ControlService,
 * QueryServiceStatus or DeleteService on the service handle, with CloseServiceHandle releasing
 * each handle. The constants are public mutable statics rather than const.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.OSServices
{
    public class OSService
    {
        #region Constants by MSDN
        /// <summary>
        /// Current-state values found in a queried service status.
        /// </summary>
        public static int SERVICE_RUNNING = 4;
        public static int SERVICE_STOPPED = 1;

        public static int SC_MANAGER_CREATE_SERVICE = 0x0002;
        public static int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        public static int SERVICE_KERNEL_DRIVER = 0x00000001;
        public static int SERVICE_DEMAND_START = 0x00000003;
        public static int SERVICE_ERROR_NORMAL = 0x00000001;
        public static int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        public static int SERVICE_QUERY_CONFIG = 0x00000001;
        public static int SERVICE_CHANGE_CONFIG = 0x00000002;
        public static int SERVICE_QUERY_STATUS = 0x00000004;
        public static int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        public static int SERVICE_START = 0x00000010;
        public static int SERVICE_STOP = 0x00000020;
        public static int SERVICE_PAUSE_CONTINUE = 0x00000040;
        public static int SERVICE_INTERROGATE = 0x00000080;
        public static int SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        /// <summary>
        /// Combines the standard required rights with every specific service right above. Static
        /// initializers run in textual order, so each field it reads must stay declared before it
        /// or it would read 0.
        /// </summary>
        public static int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);

        public static int SERVICE_AUTO_START = 0x00000002;
        public static int SERVICE_CONTROL_STOP = 0x00000001;

        public static int SC_MANAGER_ALL_ACCESS = 0xF003F;
        #endregion

        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern int GetLastError();

        [DllImport("advapi32.dll", SetLastError =true)]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        //Upon successful completion the function returns true
        [DllImport("advapi32.dll", SetLastError= true)]
        public static extern bool StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        /// <summary>
        /// Returns IntPtr.Zero on failure; a returned handle must be released with
        /// CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);

        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern bool DeleteService(IntPtr SVHANDLE);

        /// <summary>
        /// Status points to a caller-allocated SERVICE_STATUS buffer that receives the latest
        /// status; Control takes codes such as SERVICE_CONTROL_STOP.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool ControlService(IntPtr Service, 
                                                        Int32 Control, 
                                                        IntPtr Status);

        /// <summary>
        /// Fills the same kind of status buffer; its current-state field can be compared with
        /// SERVICE_RUNNING or SERVICE_STOPPED.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(IntPtr Service, IntPtr Status);


        /// <summary>
        /// A null machine name targets the local computer and a null database the default one;
        /// scParameter is the access mask, such as SC_MANAGER_ALL_ACCESS.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError =true)]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
    }
}
