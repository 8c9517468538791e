using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Common;
using DSEthernetUpdate;
using NUnit.Framework;

namespace DSEthernetUpdate.Tests
{
    /// <summary>
    /// Each test runs Program.Main on its own UI thread against the stand-in unit on 127.0.0.1 and
    /// drives its windows from the test thread, as a user would. Needs an X display (xvfb-run).
    /// </summary>
    [TestFixture, NonParallelizable]
    public class DSEthernetUpdateTests
    {
        private static readonly Type Program = typeof(MainForm).Assembly.GetType("DSEthernetUpdate.Program");
        private DiskSenseUnit.Unit __Unit;
        private string SettingsFile;
        private string __Folder;
        private Thread __Main;
        private Exception __MainError;
        private Form __LastMessageBox;

        [SetUp]
        public void SetUp()
        {
            __Folder = Path.Combine(Path.GetTempPath(), "DSEthernetUpdateTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(__Folder);
            // The settings file is read beside the program; the tests point it into their folder.
            SettingsFile = Path.Combine(__Folder, InsightConfiguration.FILE_NAME);
            typeof(InsightConfiguration).GetField("FilePath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, SettingsFile);
            new InsightConfiguration { DiskSenseIp = "127.0.0.1" }.SaveXml();
            __Unit = new DiskSenseUnit.Unit();
            __MainError = null;
            __LastMessageBox = null;
        }

        [TearDown]
        public void TearDown()
        {
            foreach (Form form in OpenForms()) form.BeginInvoke((Action)form.Close);
            if (__Main != null && !__Main.Join(10000)) __Main.Abort();
            __Unit.Stop();
            Directory.Delete(__Folder, true);
        }

        [Test]
        public void Start_UnitNotReachable_AsksForAnotherAddressAndConnectsToIt()
        {
            // The unit listens on 127.0.0.1 only, so 127.0.0.2 refuses the connection.
            new InsightConfiguration { DiskSenseIp = "127.0.0.2" }.SaveXml();
            __Unit.Start();
            StartMain();

            CurrentIpForm ask = WaitForm<CurrentIpForm>();
            ask.Invoke((Action)(() =>
            {
                Field<TextBox>(ask, "tbIp").Text = "127.0.0.1";
                Field<Button>(ask, "btnOK").PerformClick();
            }));

            MainForm main = WaitForm<MainForm>();
            Assert.AreEqual("127.0.0.1", ((Communication.CommandPacketRouter)Program.GetProperty("ConnectingRouter").GetValue(null)).CurrentIP);
            main.BeginInvoke((Action)main.Close);
            AssertMainEnds();
        }

        [Test]
        public void Start_OldUnit_IsRefusedWithItsMessage()
        {
            __Unit.IsForensic = false;
            __Unit.Start();
            StartMain();

            StringAssert.Contains("Connection to old DiskSense unit is not supported", ClickMessageBox("OK"));
            CurrentIpForm ask = WaitForm<CurrentIpForm>();
            ask.BeginInvoke((Action)(() => Field<Button>(ask, "btnCancel").PerformClick()));
            AssertMainEnds();
        }

        [Test]
        public void MainForm_ShowsUnitsIpListWithCurrentAddressSelected()
        {
            __Unit.Ips = new List<string> { "10.0.0.5/255.0.0.0", "127.0.0.1/255.255.255.0", "127.0.0.10/255.0.0.0" };
            __Unit.Start();
            StartMain();

            MainForm main = WaitForm<MainForm>();
            ListBox list = Field<ListBox>(main, "lbNewIps");
            main.Invoke((Action)(() =>
            {
                CollectionAssert.AreEqual(__Unit.Ips, list.Items.Cast<string>());
                CollectionAssert.AreEqual(new[] { 1 }, list.SelectedIndices.Cast<int>());
            }));
            Exit(main);
        }

        [Test]
        public void IpList_EditDeleteNewApply_SendsListSavesSettingsAndReconnects()
        {
            __Unit.Ips = new List<string> { "127.0.0.1/255.0.0.0", "10.0.0.5/255.0.0.0" };
            __Unit.Start();
            StartMain();
            MainForm main = WaitForm<MainForm>();
            ListBox list = Field<ListBox>(main, "lbNewIps");

            main.BeginInvoke((Action)(() => Field<Button>(main, "btnEditIP").PerformClick()));
            EnterIP("127.0.0.1/255.255.255.0");
            main.Invoke((Action)(() =>
            {
                list.ClearSelected();
                list.SetSelected(1, true);
            }));
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnDeleteIP").PerformClick()));
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnAddNewIP").PerformClick()));
            EnterIP("127.0.0.1/255.255.0.0");
            File.Delete(SettingsFile);
            int connections = __Unit.Connections;
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnSetNewIP").PerformClick()));

            StringAssert.Contains("DiskSense IPs have been changed", ClickMessageBox("OK"));
            // The repeated address is dropped; the single one left is saved.
            CollectionAssert.AreEqual(new[] { "127.0.0.1/255.255.255.0" }, __Unit.Ips);
            Exit(WaitForm<MainForm>(form => form != main));
            Assert.AreEqual("127.0.0.1", InsightConfiguration.Load().DiskSenseIp);
            Assert.Greater(__Unit.Connections, connections);
        }

        [Test]
        public void IpList_AddressThatBeginsAnEarlierOne_IsSelectedAndSent()
        {
            __Unit.Ips = new List<string> { "127.0.0.10/255.0.0.0", "127.0.0.1/255.0.0.0" };
            __Unit.Start();
            StartMain();
            MainForm main = WaitForm<MainForm>();
            main.Invoke((Action)(() => CollectionAssert.AreEqual(new[] { 1 }, Field<ListBox>(main, "lbNewIps").SelectedIndices.Cast<int>())));
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnSetNewIP").PerformClick()));

            StringAssert.Contains("DiskSense IPs have been changed", ClickMessageBox("OK"));
            CollectionAssert.AreEqual(new[] { "127.0.0.10/255.0.0.0", "127.0.0.1/255.0.0.0" }, __Unit.Ips);
            Exit(WaitForm<MainForm>(form => form != main));
        }

        [Test]
        public void IpList_DropBelowTheEnd_MovesTheItemToTheLastPlace()
        {
            __Unit.Ips = new List<string> { "127.0.0.1/255.0.0.0", "10.0.0.5/255.0.0.0", "10.0.0.6/255.0.0.0" };
            __Unit.Start();
            StartMain();
            MainForm main = WaitForm<MainForm>();
            ListBox list = Field<ListBox>(main, "lbNewIps");

            main.Invoke((Action)(() =>
            {
                System.Drawing.Point below = list.PointToScreen(new System.Drawing.Point(5, list.ClientSize.Height - 2));
                var drop = new DragEventArgs(new DataObject("127.0.0.1/255.0.0.0"), 0, below.X, below.Y, DragDropEffects.Move, DragDropEffects.Move);
                typeof(MainForm).GetMethod("lbNewIps_DragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, new object[] { list, drop });
                CollectionAssert.AreEqual(new[] { "10.0.0.5/255.0.0.0", "10.0.0.6/255.0.0.0", "127.0.0.1/255.0.0.0" }, list.Items.Cast<string>());
            }));
            Exit(main);
        }

        [Test]
        public void EnterIP_AddressWithoutMask_IsRefused()
        {
            __Unit.Start();
            StartMain();
            MainForm main = WaitForm<MainForm>();
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnAddNewIP").PerformClick()));

            EnterIPForm enter = WaitForm<EnterIPForm>();
            TextBox text = Field<TextBox>(enter, "tbIp");
            Button ok = Field<Button>(enter, "btnOK");
            enter.Invoke((Action)(() => text.Text = "10.1.2.3"));
            Assert.IsFalse((bool)enter.Invoke((Func<bool>)(() => ok.Enabled)));
            enter.Invoke((Action)(() => text.Text = "10.1.2.3/255.0.0.0"));
            Assert.IsTrue((bool)enter.Invoke((Func<bool>)(() => ok.Enabled)));
            enter.BeginInvoke((Action)(() => Field<Button>(enter, "btnCancel").PerformClick()));
            WaitFor(() => enter.IsDisposed ? "" : null);
            Exit(main);
        }

        [Test]
        public void Firmware_SentInChunksAndInstalledWithProgress()
        {
            __Unit.Start();
            // Over 2 MiB of content, so the file goes out as more than one chunk.
            string file = MakeFirmware("update.ade", "root/ds/Version", "4.7.0", 3 << 20);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            WaitForm<Form>(form => form.GetType().Name == "MessageBoxForm");
            Assert.AreEqual(100, (int)main.Invoke((Func<int>)(() => Field<ProgressBar>(main, "firmwareProgressBar").Value)));
            StringAssert.Contains("Firmware has been succesfully updated", ClickMessageBox("OK"));
            Assert.AreEqual("4.7.0", __Unit.Version, string.Join("\n", __Unit.Log));
            Exit(WaitForm<MainForm>(form => form != main));
        }

        [Test]
        public void Firmware_UnitBelow410_TakesWholeFileAtStart()
        {
            __Unit.Version = "4.0.2";
            __Unit.Start();
            string file = MakeFirmware("update.ade", "root/ds/Version", "4.5.0", 0);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            StringAssert.Contains("Firmware has been succesfully updated", ClickMessageBox("OK"));
            Assert.AreEqual("4.5.0", __Unit.Version);
            Exit(WaitForm<MainForm>(form => form != main));
        }

        [Test]
        public void Firmware_UnitBelow400_TakesTheOldCommand()
        {
            __Unit.Version = "3.9.0";
            __Unit.Start();
            string file = MakeFirmware("update.ade", "root/ds/Version", "4.0.0", 0);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            // The old command installs at once: no upload and finish steps, so no progress.
            WaitForm<Form>(form => form.GetType().Name == "MessageBoxForm");
            Assert.AreEqual(0, (int)main.Invoke((Func<int>)(() => Field<ProgressBar>(main, "firmwareProgressBar").Value)));
            StringAssert.Contains("Firmware has been succesfully updated", ClickMessageBox("OK"));
            Assert.AreEqual("4.0.0", __Unit.Version);
            Exit(WaitForm<MainForm>(form => form != main));
        }

        [Test]
        public void Firmware_OtherExtension_IsRefused()
        {
            __Unit.Start();
            string file = MakeFirmware("update.zip", "root/ds/Version", "4.7.0", 0);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            StringAssert.Contains("Invalid firmware file", ClickMessageBox("OK"));
            Assert.AreEqual("4.6.0", __Unit.Version);
            Exit(main);
        }

        [Test]
        public void Firmware_UnitReportsFailure_ShowsItsLastLogRecords()
        {
            __Unit.Capacity = 1000;
            __Unit.Start();
            string file = MakeFirmware("update.ade", "root/ds/Version", "4.7.0", 4096);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            StringAssert.Contains("do not fit in 1000 bytes", ClickMessageBox("OK"));
            Assert.AreEqual("4.6.0", __Unit.Version);
            Exit(main);
        }

        [Test]
        public void Firmware_UnitCannotInstallIt_ShowsTheUnitsErrorAndEnds()
        {
            __Unit.Start();
            string file = MakeFirmware("update.ade", "root/ds/NoVersion", "4.7.0", 0);
            StartMain();
            MainForm main = WaitForm<MainForm>();

            UpdateFirmware(main, file);

            string text = ClickMessageBox("OK");
            StringAssert.Contains("Please restart your DiskSense unit", text);
            StringAssert.Contains("No root/ds/Version in the firmware", text);
            AssertMainEnds();
        }

        [Test]
        public void Exit_EndsTheProgramWithoutReconnecting()
        {
            __Unit.Start();
            StartMain();
            MainForm main = WaitForm<MainForm>();
            int connections = __Unit.Connections;

            Exit(main);

            Assert.AreEqual(connections, __Unit.Connections);
            Assert.IsFalse((bool)Program.GetProperty("IsConnected").GetValue(null));
        }

        private void StartMain()
        {
            MethodInfo main = Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            __Main = new Thread(() =>
            {
                try { main.Invoke(null, null); }
                catch (Exception e) { __MainError = e; }
            });
            __Main.SetApartmentState(ApartmentState.STA);
            __Main.IsBackground = true;
            __Main.Start();
        }

        private void Exit(MainForm main)
        {
            // A click handled inside a message box's modal loop would close the form there and
            // leave the program's loop waiting, so Exit waits for that loop to end.
            WaitFor(() => __LastMessageBox != null && __LastMessageBox.Modal ? null : "");
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnExit").PerformClick()));
            AssertMainEnds();
        }

        private void AssertMainEnds()
        {
            Assert.IsTrue(__Main.Join(20000), "The program still runs");
            Assert.IsNull(__MainError);
        }

        private static void EnterIP(string ip)
        {
            EnterIPForm enter = WaitForm<EnterIPForm>();
            enter.Invoke((Action)(() => Field<TextBox>(enter, "tbIp").Text = ip));
            enter.BeginInvoke((Action)(() => Field<Button>(enter, "btnOK").PerformClick()));
            WaitFor(() => enter.IsDisposed ? "" : null);
        }

        /// <summary>
        /// Clicks Update... and picks the file in the open file dialog.
        /// </summary>
        private static void UpdateFirmware(MainForm main, string file)
        {
            OpenFileDialog dialog = Field<OpenFileDialog>(main, "ofdZipFile");
            // Mono's dialog opens in the folder it last used (kept in ~/.mono), and refuses any name
            // while that folder is gone: the user's own folder is where the dialog starts.
            dialog.InitialDirectory = Path.GetDirectoryName(file);
            main.BeginInvoke((Action)(() => Field<Button>(main, "btnUpdateFirmware").PerformClick()));
            Form dialogForm = WaitFor(() => Field<Form>(dialog, "form") is Form f && f.Visible ? f : null);
            dialogForm.BeginInvoke((Action)(() =>
            {
                Field<ComboBox>(dialog, "fileNameComboBox").Text = file;
                Field<Button>(dialog, "openSaveButton").PerformClick();
            }));
            WaitFor(() => dialogForm.Visible ? null : dialogForm);
        }

        /// <summary>
        /// Waits for a message box, clicks its button and returns its text.
        /// </summary>
        private string ClickMessageBox(string button)
        {
            Form box = __LastMessageBox = WaitForm<Form>(form => form.GetType().Name == "MessageBoxForm");
            return (string)box.Invoke((Func<string>)(() =>
            {
                Field<Button[]>(box, "buttons").First(b => b != null && b.Text.Replace("&", "") == button).PerformClick();
                return Field<string>(box, "msgbox_text");
            }));
        }

        private string MakeFirmware(string name, string versionPath, string version, int padding)
        {
            string file = Path.Combine(__Folder, name);
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry(versionPath).Open())) writer.Write(version);
                var bytes = new byte[padding];
                new Random(1).NextBytes(bytes);
                using (Stream stream = zip.CreateEntry("root/ds/image", CompressionLevel.NoCompression).Open()) stream.Write(bytes, 0, bytes.Length);
            }
            return file;
        }

        private static T WaitForm<T>(Func<T, bool> match = null) where T : Form
        {
            return WaitFor(() => OpenForms().OfType<T>().FirstOrDefault(form => form.Visible && (match == null || match(form))));
        }

        private static List<Form> OpenForms()
        {
            for (;;)
            {
                try { return Application.OpenForms.Cast<Form>().ToList(); }
                catch (InvalidOperationException) { }
            }
        }

        private static T WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 300; i++)
            {
                T found = probe();
                if (found != null) return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Waited 30 s for " + typeof(T).Name);
        }

        private static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            FieldInfo field = null;
            while (field == null && type != null)
            {
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                type = type.BaseType;
            }
            return (T)field.GetValue(owner);
        }
    }
}
