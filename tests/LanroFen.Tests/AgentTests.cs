using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanroFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanroFen.Tests
{
    /// <summary>
    /// Each test runs the program's classes in a fresh working folder, as the program runs from
    /// its own: the default data folder "C:\ProgramData\Spiro360" is a relative name there.
    /// </summary>
    public class AgentTests : IDisposable
    {
        private const string DataDir = @"C:\ProgramData\Spiro360";
        private readonly string work = Path.Combine(Path.GetTempPath(), "lanrofen-" + Guid.NewGuid().ToString("N"));
        private readonly string db;
        private readonly string uploads;
        private readonly Process server;
        private int port;

        public AgentTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "sample.mdb")))
            {
                root = Path.GetDirectoryName(root);
            }
            Directory.CreateDirectory(Path.Combine(work, "db"));
            db = Path.Combine(work, "db", "EasyWare.mdb");
            File.Copy(Path.Combine(root, "stubs", "sample.mdb"), db);
            uploads = Path.Combine(work, "uploads");
            Directory.CreateDirectory(uploads);
            Directory.SetCurrentDirectory(work);
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "upload_server.py") + "\" " + FreePort() + " \"" + uploads + "\"") { UseShellExecute = false });
        }

        public void Dispose()
        {
            server.Kill();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
            }
        }

        private int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The upload stand-in's address, once it listens.</summary>
        private string ServerUrl
        {
            get
            {
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(50); }
                }
                return "http://127.0.0.1:" + port + "/upload";
            }
        }

        private string ConfigFile => Path.Combine(work, DataDir + @"\SpiroConfig.txt");

        private NotificationIcon Start(string url, params string[] lines)
        {
            File.WriteAllLines(ConfigFile, new[] { "httpsUploadURL|" + url, "dbLocation|" + db, "autoUpload|false" }.Concat(lines));
            return new NotificationIcon();
        }

        private static T Field<T>(NotificationIcon ni, string name)
        {
            return (T)typeof(NotificationIcon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ni);
        }

        private static void WaitForRun(NotificationIcon ni)
        {
            BackgroundWorker worker = Field<BackgroundWorker>(ni, "bwkr");
            for (int i = 0; i < 600 && worker.IsBusy; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.False(worker.IsBusy);
        }

        private static void AutomaticRun(NotificationIcon ni)
        {
            string db = ni.prefs.dbLocation;
            ni.OnEasyWareDBChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(db), Path.GetFileName(db)));
            WaitForRun(ni);
        }

        private string[] Upload(string device)
        {
            return File.ReadAllLines(Directory.GetFiles(uploads, device + "_*.txt").Single());
        }

        private static T OpenForm<T>(NotificationIcon ni, int menuItem) where T : Form
        {
            Field<ContextMenu>(ni, "notificationMenu").MenuItems[menuItem].PerformClick();
            Application.DoEvents();
            return Application.OpenForms.OfType<T>().Single();
        }

        private static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void StartReadsPrefsAndSaveWritesThemBack()
        {
            string device = "device:1001|includeInUpload:False|lastUploadDate:11/30/2026 10:00:00|maxTestUploaded:7";
            NotificationIcon ni = Start("http://127.0.0.1:9/upload", device);

            Assert.Equal("http://127.0.0.1:9/upload", ni.prefs.httpsUploadURL);
            Assert.Equal(7, ni.prefs.getDevice(1001).maxTestUploaded);
            Assert.False(ni.prefs.getDevice(1001).includeInUpload);

            ni.prefs.save();
            string[] saved = File.ReadAllLines(ConfigFile);
            Assert.Contains("httpsUploadURL|http://127.0.0.1:9/upload", saved);
            Assert.Contains("dbLocation|" + db, saved);
            Assert.Contains(device, saved);
        }

        [Fact]
        public void DeviceListMergesPrefsIntoTheDatabaseDevices()
        {
            NotificationIcon ni = Start("http://127.0.0.1:9/upload", "device:1001|includeInUpload:False|lastUploadDate:then|maxTestUploaded:10");

            DataTable devices = ni.getDeviceList(db);

            Assert.Equal("includeInUpload", devices.Columns[0].ColumnName);
            Assert.Equal(2, devices.Rows.Count);
            DataRow known = devices.Select("deviceId = 1001").Single(), other = devices.Select("deviceId = 2002").Single();
            Assert.Equal(new object[] { false, 10, "then" }, new[] { known["includeInUpload"], known["lastTestUploaded"], known["lastUpload"] });
            Assert.Equal(new object[] { true, 0, "" }, new[] { other["includeInUpload"], other["lastTestUploaded"], other["lastUpload"] });
        }

        [Fact]
        public void AutomaticUploadSendsEachDevicesNewRecordsOnce()
        {
            NotificationIcon ni = Start(ServerUrl);

            AutomaticRun(ni);

            string[] first = Upload("1001");
            Assert.Equal(5, first.Length);
            Assert.StartsWith("1001\t10\t2026-10-05 08:15:00\t0\t3\tA\ttech1\t\t\t\t559\t1\t1\t165.5\t60.5\t0\t0\t1\t2\t2026-10-05 08:16:00\t3.5\t", first[0]);
            Assert.Contains("\tAAECAw==\tCgs=\t1\t", first[0]);
            Assert.All(first, line => Assert.EndsWith("\t", line));
            Assert.Equal(2, Upload("2002").Length);
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("device:1001|includeInUpload:True|", config);
            Assert.Contains("|maxTestUploaded:11", config);
            Assert.Contains("|maxTestUploaded:21", config);

            AutomaticRun(ni);
            Assert.Equal(2, Directory.GetFiles(uploads).Length);
        }

        [Fact]
        public void ClinicalVersionUploadsThePatientColumns()
        {
            NotificationIcon ni = Start(ServerUrl, "clinicalVersion|true");

            AutomaticRun(ni);

            Assert.StartsWith("1001\t10\t2026-10-05 08:15:00\t0\t3\tA\ttech1\tP-1\tAnn Smith\t1980-03-20 00:00:00\t559\t", Upload("1001")[0]);
        }

        [Fact]
        public void FailedUploadLeavesTheDevicesPrefsAsTheyWere()
        {
            FreePort();
            NotificationIcon ni = Start("http://127.0.0.1:" + port + "/upload", "device:1001|includeInUpload:True|lastUploadDate:then|maxTestUploaded:10");

            AutomaticRun(ni);

            Assert.Contains("device:1001|includeInUpload:True|lastUploadDate:then|maxTestUploaded:10", File.ReadAllLines(ConfigFile));
            Assert.Contains("System.Net.WebException", File.ReadAllText(Path.Combine(work, DataDir + @"\spiro_export.log")));
        }

        [Fact]
        public void DeletedDatabaseShowsTheErrorIcon()
        {
            NotificationIcon ni = Start("http://127.0.0.1:9/upload");
            File.Delete(db);

            ni.OnEasyWareDBChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(db), Path.GetFileName(db)));

            Assert.StartsWith("Spiro360\nERROR: No EasyWare Database!", Field<NotifyIcon>(ni, "notifyIcon").Text);
        }

        [Fact]
        public void UploadNowFromTheTrayMenuShowsProgressAndUploads()
        {
            NotificationIcon ni = Start(ServerUrl);

            OpenForm<ProgressForm>(ni, 0);
            // A database change while the upload runs is exported after it, not beside it.
            AutomaticRun(ni);
            WaitForRun(ni);

            Assert.Empty(Application.OpenForms.OfType<ProgressForm>());
            Assert.Equal(5, Upload("1001").Length);
            Assert.Equal(2, Upload("2002").Length);
        }

        [Fact]
        public void SettingsSaveStoresTheValuesAndCancelChangesNothing()
        {
            NotificationIcon ni = Start("http://127.0.0.1:9/upload", "autoUpload|true");
            SettingsForm settings = OpenForm<SettingsForm>(ni, 1);
            Assert.Equal(db, Control<TextBox>(settings, "dbLocationBox").Text);
            Assert.Equal("http://127.0.0.1:9/upload", Control<TextBox>(settings, "uploadURLBox").Text);
            Assert.True(Control<CheckBox>(settings, "autoUploadBox").Checked);
            DataGridView grid = Control<DataGridView>(settings, "deviceGrid");
            Assert.Equal(2, grid.Rows.Count);

            Control<TextBox>(settings, "uploadURLBox").Text = "http://127.0.0.1:10/upload";
            Control<CheckBox>(settings, "autoUploadBox").Checked = false;
            grid.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["deviceId"].Value == 2002).Cells["includeInUpload"].Value = false;
            Control<Button>(settings, "saveButton").PerformClick();

            string[] saved = File.ReadAllLines(ConfigFile);
            Assert.Contains("httpsUploadURL|http://127.0.0.1:10/upload", saved);
            Assert.Contains("autoUpload|false", saved);
            Assert.Contains("device:2002|includeInUpload:False|lastUploadDate:|maxTestUploaded:0", saved);
            Assert.Contains("device:1001|includeInUpload:True|lastUploadDate:|maxTestUploaded:0", saved);

            settings = OpenForm<SettingsForm>(ni, 1);
            Control<TextBox>(settings, "uploadURLBox").Text = "http://127.0.0.1:11/upload";
            Control<Button>(settings, "cancelButton").PerformClick();
            Assert.Equal(saved, File.ReadAllLines(ConfigFile));
        }

        [Fact]
        public void AdvancedSettingsSaveStoresTheAddresses()
        {
            NotificationIcon ni = Start("http://127.0.0.1:9/upload");
            AdvancedSettings advanced = OpenForm<AdvancedSettings>(ni, 2);
            Assert.Equal("http://127.0.0.1:9/upload", Control<TextBox>(advanced, "httpsUploadURLBox").Text);

            Control<TextBox>(advanced, "uploadURLBox").Text = "http://127.0.0.1:12/upload";
            Control<Button>(advanced, "saveButton").PerformClick();

            Assert.Contains("uploadURL|http://127.0.0.1:12/upload", File.ReadAllLines(ConfigFile));
        }
    }
}
