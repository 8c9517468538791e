/*
 * Runs the update tool as a single instance. It loops through connecting to the unit at the
 * configured address and showing a form, until a form closes with DialogResult Cancel. Each pass
 * shows CurrentIpForm when the connection fails or the unit is not forensic, and MainForm
 * otherwise. The finally block disconnects and disposes the form, so every pass starts a fresh
 * connection from the config, which the forms may have updated. Exception handlers from WinForms,
 * the AppDomain and ManagableThreadJob all report through ShowUnhandledExceptionMessage.
 * ConnectToServer and Disconnect keep __ConnectingRouter and DSEthernetModule.Instance in step.
 */
using System;
using System.Windows.Forms;
using ATADevices.Ethernet;
using Communication;

namespace DSEthernetUpdate
{
    static class Program
    {
        #region Private members

        static CommandPacketRouter __ConnectingRouter;
        public static CommandPacketRouter ConnectingRouter => __ConnectingRouter;
        public static bool IsConnected => __ConnectingRouter != null && __ConnectingRouter.IsConnected;

        [STAThread]
        static void Main()
        {
            // The named mutex is shared with the related application named in the message, so
            // neither can run while the other holds it.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, "TorvirixInsightForensicIsRunning"))
            {
                // A timeout of 0 tests ownership without waiting; failure means another instance
                // already holds the mutex.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("Torvirix Insight Forensic or DSEthernetUpdate software is running. Only one instance of software can run at a time.", "Torvirix Insight Forensic or DSEthernetUpdate is running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;                
                Common.ManagableThreadJob.OnUnhandledException += ManagableThreadJob_OnUnhandledException;

                var config = Common.InsightConfiguration.Load();

                // Runs until a form closes with Cancel. A return inside try still runs the finally
                // block, and leaving the using block releases the mutex.
                for (;;)
                {
                    Form form = null;
                    try
                    {
                        // Skips the connection attempt when a connection already exists. The
                        // second check sends any failed attempt to the address-entry form.
                        if (!IsConnected) ProgressForm.ConnectToServer(config.DiskSenseIp);
                        if (!IsConnected) form = new CurrentIpForm(config);
                        else
                        {
                            MainForm mainForm = new MainForm(config);
                            // MainForm's constructor has already queried the unit, so a
                            // non-forensic unit is disposed unshown and the user is asked for
                            // another address.
                            if (mainForm.IsForensicUnit)
                            {
                                form = mainForm;
                            }
                            else
                            {
                                MessageBox.Show("Connection to old DiskSense unit is not supported. Try to indicate other IP address", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                mainForm.Dispose();
                                form = new CurrentIpForm(config);
                            }
                        }
                        Application.Run(form);
                        if (form.DialogResult == DialogResult.Cancel) return;
                    }
                    finally
                    {
                        // Drops the connection after every form, so the next pass reconnects using
                        // the possibly changed config.DiskSenseIp.
                        Disconnect();
                        form?.Dispose();
                    }
                }
            }
        }

        public static void ShowUnhandledExceptionMessage(Exception e)
        {
            string addInfo = "Please restart your DiskSense unit";
            // A null e, such as an AppDomain exception object that is not an Exception, gives the
            // message without details.
            if (e != null) addInfo += ". " + Environment.NewLine + Environment.NewLine + "Details: " + e.Message;
            MessageBox.Show(addInfo, "Connection error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            ShowUnhandledExceptionMessage(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowUnhandledExceptionMessage(e.ExceptionObject as Exception);
        }

        private static void ManagableThreadJob_OnUnhandledException(Common.ManagableThreadJob job, Exception e)
        {
            ShowUnhandledExceptionMessage(e);
        }

        public static bool ConnectToServer(string ip)
        {
            try
            {
                // Drops any existing connection first, so __ConnectingRouter never refers to more
                // than one router.
                if (IsConnected) Disconnect();
                
                __ConnectingRouter = new CommandPacketRouter(ip);
                __ConnectingRouter.ConnectToServer(System.Threading.CancellationToken.None);
                DSEthernetModule.Instance.Initialize(__ConnectingRouter);

                return true;
            }
            catch (CommunicationException e)
            {
                Logger.FileLogger.Write("[DSEthernetUpdate] Error connecting to " + ip + ". CommunicationException: " + e.Message);
                // Clearing the router keeps IsConnected false after a failed attempt.
                __ConnectingRouter = null;
                return false;
            }
        }

        public static void Disconnect()
        {
            if (!IsConnected) return;
            Console.WriteLine("");
            Console.WriteLine("");
            // Stops the module only when it holds a router. The reference is then cleared, so
            // IsConnected reads false.
            if (DSEthernetModule.Instance.Router != null)
            {
                DSEthernetModule.Instance.Stop();
            }
            __ConnectingRouter = null;
        }
        #endregion
    }
}
