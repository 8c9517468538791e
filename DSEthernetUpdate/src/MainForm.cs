/*
 * Provides the main maintenance dialog for a connected unit. It changes the unit's list of IP
 * addresses and uploads firmware to it. The constructor reads the server version, the unit type
 * and the current address list from DSEthernetModule.Instance. Before Program shows the form it
 * checks IsForensicUnit. Each action finishes by closing the form with DialogResult OK, which
 * makes Program's loop reconnect and show a form again. Any other close leaves DialogResult at
 * Cancel, set by MainForm_FormClosing, and ends the program. The list box can be reordered by drag
 * and drop, and Apply sends the entries in list order.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using ATADevices.Ethernet;
using Common;
using Helper = Common.Helper;
using System.Drawing;

namespace DSEthernetUpdate
{
    public partial class MainForm : Form
    {
        #region Private members

        private readonly InsightConfiguration __Config;
        /// <summary>
        /// Reads Program.ConnectingRouter on every access, so after Program.Disconnect this returns
        /// null.
        /// </summary>
        private Communication.CommandPacketRouter Router => Program.ConnectingRouter;
        /// <summary>
        /// Empty when the version query failed; the firmware branches below use this value to pick
        /// an update protocol.
        /// </summary>
        private string __ServerVersion;

        /// <summary>
        /// Compared against the lowercased file name, so a selected file must end with the
        /// extension for the unit type, in any letter case.
        /// </summary>
        const string FIRMWARE_FILE_EXTENSION = ".ade";
        const string DS2_FIRMWARE_FILE_EXTENSION = ".ds2";

        /// <summary>
        /// Stays false when not connected or when the version query throws, because the exception
        /// skips the read of IsForensicUnit.
        /// </summary>
        bool __IsForensicUnit;

        #endregion

        #region Constructor

        public MainForm(InsightConfiguration config)
        {
            InitializeComponent();

            __Config = config;

            // Removes the designer's sample entry so the list holds only addresses from the unit
            // or the fallback below.
            lbNewIps.Items.Clear();
            if (DSEthernetModule.Instance.IsConnected)
            {
                try
                {
                    __ServerVersion = DSEthernetModule.Instance.GetServerVersion();
                    __IsForensicUnit = DSEthernetModule.Instance.IsForensicUnit;
                }
                catch (Communication.CommunicationException)
                {
                    __ServerVersion = "";
                }
                // A non-forensic unit leaves the list empty; Program then shows a message and
                // disposes this form without showing it.
                if (!__IsForensicUnit) return;
            }

            try
            {
                lbNewIps.Items.AddRange(DSEthernetModule.Instance.GetServerIps().ToArray());
                for (int i = 0; i < lbNewIps.Items.Count; i++)
                {
                    // Preselects the first entry with the router's current address.
                    if (((string)lbNewIps.Items[i]).Split('/')[0] == Router.CurrentIP)
                    {
                        lbNewIps.SetSelected(i, true);
                        break;
                    }
                }
            }
            catch (Communication.CommunicationException)
            {
                lbNewIps.Items.Add(Router.CurrentIP + "/255.0.0.0");
                lbNewIps.SetSelected(0, true);
            }
        }
        #endregion

        #region Public members

        public bool IsForensicUnit
        {
            get { return __IsForensicUnit; }
        }
        #endregion

        #region Events

        private void btnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnUpdateFirmware_Click(object sender, EventArgs e)
        {
            // Resets the progress bar before the dialog opens, so a cancelled or failed earlier
            // run does not leave a stale value.
            firmwareProgressBar.Value = 0;
            ProgressState progress = new ProgressState(new FirmwareProgressBar(firmwareProgressBar));
            
            if (ofdZipFile.ShowDialog() == DialogResult.OK)
            {
                Refresh();
                string file = ofdZipFile.FileName;
                try
                {
                    bool isDS2 = DSEthernetModule.Instance.IsDiskSense2;
                    string EXT = isDS2 ? DS2_FIRMWARE_FILE_EXTENSION : FIRMWARE_FILE_EXTENSION;
                    // DS2 units accept only DS2_FIRMWARE_FILE_EXTENSION and other units only
                    // FIRMWARE_FILE_EXTENSION.
                    if (!file.ToLower().EndsWith(EXT))
                    {
                        MessageBox.Show("Invalid firmware file", "Cannot proceed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    
                    Cursor.Current = Cursors.WaitCursor;
                    
                    // There are three upload paths: the old single-call method for old non-DS2
                    // servers, the older start call for non-DS2 servers below 4.1.0, and chunked
                    // streaming for all other servers.
                    if (!isDS2 && Communication.Services.ServerScriptCaller.IsServerWithOldUpdateFirmwareCommand(__ServerVersion))
                    {
                        Communication.Services.ServerScriptCaller.UpdateFirmwareWithOldMethod(Router, file);
                    }
                    else
                    {
                        if (!isDS2 && Communication.Services.ServerScriptCaller.ServerVersionStrictlyLessThan410(__ServerVersion))
                        {
                            // A pre-4.1 server cannot go straight to 4.6.0 or later. The user
                            // either agrees to install the bundled 4.1 file from the application's
                            // Firmware folder first, or the click does nothing.
                            if (Helper.GreaterOrEquals(Helper.GetVersionFromFirmware(file), "4.6.0"))
                            {
                                if (MessageBox.Show("Firmware upgrade from version 4.0 to version 4.6 and higher has to be performed transitively through version 4.1. Do you want to upgrade firmware to version 4.1 now? After that you may proceed to upgrading to your desired firmware.", "Transitive upgrade", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                {
                                    file = Path.Combine(Application.StartupPath, "Firmware\\Firmware410.ade");
                                }
                                else return;
                            }
                            if (!Communication.Services.ServerScriptCaller.OldUpdateFirmwareStart(Router, isDS2, file))
                            {
                                UpdateFailed();
                                return;
                            }
                        }
                        else
                        {
                            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                            {
                                if (!Communication.Services.ServerScriptCaller.UpdateFirmwareStart(DSEthernetModule.Instance.Router, isDS2, fs.Length))
                                {
                                    UpdateFailed();
                                    return;
                                }
                                // Streams the file in 0x200000-byte (2 MiB) chunks. A 5 MiB file
                                // gives three reads of 2 MiB, 2 MiB and 1 MiB, and len limits each
                                // send to the bytes actually read.
                                byte[] buffer = new byte[0x200000];
                                int len = 0;
                                while ((len = fs.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (!Communication.Services.ServerScriptCaller.UpdateFirmwareChunk(DSEthernetModule.Instance.Router, isDS2, buffer, len))
                                    {
                                        UpdateFailed();
                                        return;
                                    }
                                }
                            }
                        }

                        // The upload counts as the first 20% of the bar. The finish step reports
                        // into the remaining 80% slice; the old-method path bypasses both.
                        progress.AddProgress(20);

                        Communication.Services.ServerScriptCaller.UpdateFirmwareFinish(Router, isDS2, false, progress.GetProgressSlice(80));
                    }

                    MessageBox.Show("Firmware has been succesfully updated", "Success!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    // Assigned after Close because Close raises MainForm_FormClosing, which sets
                    // Cancel; OK makes Program reconnect instead of exiting.
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    // Any failure, including file or communication errors, shows the error and
                    // ends the whole application.
                    Program.ShowUnhandledExceptionMessage(ex);
                    Application.Exit();
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Shows the module's latest log records so the user sees why the unit rejected the upload.
        /// </summary>
        static void UpdateFailed()
        {
            MessageBox.Show("DiskSense TOOL: Update error \n\n" + DSEthernetModule.Instance.GetLastLogRecords(), "Update error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // DS2 units keep their number of addresses: only Edit and Apply remain usable.
            if (DSEthernetModule.Instance.IsDiskSense2)
            {
                btnAddNewIP.Enabled = false;
                btnDeleteIP.Enabled = false;
            }

            lbNewIps.Focus();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Makes every close default to Cancel, including the Exit button and the window's
            // close box, so Program's loop returns. The success paths overwrite this after Close.
            DialogResult = DialogResult.Cancel;
        }

        private void btnSetNewIP_Click(object sender, EventArgs e)
        {
            if (lbNewIps.Items.Count == 0)
            {
                MessageBox.Show("At least one IP address should be specified", "Cannot apply IP addresses", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Captured before the update, because Router.Stop below ends the connection this
                // value comes from.
                string currentIP = Router.CurrentIP;

                List<string> newIPs = new List<string>();
                foreach (string ip in lbNewIps.Items)
                {
                    bool isAdd = true;
                    foreach (string addedIP in newIPs)
                    {
                        if (addedIP.Split('/')[0] == ip.Split('/')[0])
                        {
                            isAdd = false;
                            break;
                        }
                    }
                    if (isAdd)
                    {
                        if (ip.IndexOf('/') == -1) newIPs.Add(ip + "/255.0.0.0");
                        else newIPs.Add(ip);
                    }
                }

                Communication.Services.ServerScriptCaller.UpdateDiskSenseIP(Router, newIPs);
                // Pauses two seconds after sending the new addresses before stopping the router.
                System.Threading.Thread.Sleep(2000);
                Router.Stop();

                MessageBox.Show("DiskSense IPs have been changed succesfully", "Success!", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // With one address the saved config follows it. With several, the address in use
                // before the change is kept.
                if (newIPs.Count == 1) __Config.DiskSenseIp = newIPs[0].Split('/')[0];
                else __Config.DiskSenseIp = currentIP;
                __Config.SaveXml();

                Close();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Program.ShowUnhandledExceptionMessage(ex);
                Application.Exit();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void btnAddNewIP_Click(object sender, EventArgs e)
        {
            string ip = EnterIPForm.ShowTo(null, s => Helper.IsIPmaskValid(s), null);
            if (ip != null) lbNewIps.Items.Add(ip);
        }

        private void btnDeleteIP_Click(object sender, EventArgs e)
        {
            // Collects the selected items first, because removing by index while scanning would
            // shift the indices of later items.
            List<object> lst = new List<object>();
            for (int i = 0; i < lbNewIps.Items.Count; i++)
            {
                if(lbNewIps.GetSelected(i))
                {
                    lst.Add(lbNewIps.Items[i]);
                }
            }
            foreach(object item in lst)
            {
                lbNewIps.Items.Remove(item);
            }
        }

        private void btnEditIP_Click(object sender, EventArgs e)
        {
            // With multiple selection, SelectedItem and SelectedIndex refer to the lowest selected
            // index, so only that entry is edited.
            if (lbNewIps.SelectedItem == null) return;
            string ip = EnterIPForm.ShowTo(lbNewIps.SelectedItem.ToString(), s => Helper.IsIPmaskValid(s), null);
            if (ip != null) lbNewIps.Items[lbNewIps.SelectedIndex] = ip;
        }

        private void lbNewIps_MouseDown(object sender, MouseEventArgs e)
        {
            if (lbNewIps.SelectedItem == null) return;
            // Starts a move-drag of the selected string; lbNewIps_DragDrop reinserts it at the
            // drop position.
            lbNewIps.DoDragDrop(lbNewIps.SelectedItem, DragDropEffects.Move);
        }

        private void lbNewIps_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        private void lbNewIps_DragDrop(object sender, DragEventArgs e)
        {
            Point point = lbNewIps.PointToClient(new Point(e.X, e.Y));
            int index = this.lbNewIps.IndexFromPoint(point);
            // A drop below the last item resolves to index -1 and is mapped to the last position,
            // computed before the removal below.
            if (index < 0) index = lbNewIps.Items.Count - 1;
            object data = e.Data.GetData(typeof(string));
            if (data != null)
            {
                // Removes the string, then inserts it at the target index. In [A, B, C], dropping
                // A on C removes it to give [B, C], then inserts at 2 to give [B, C, A].
                lbNewIps.Items.Remove(data);
                lbNewIps.Items.Insert(index, data);
            }
        }

        #endregion
    }
}
