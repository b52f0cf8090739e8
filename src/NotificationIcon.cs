/*
 * Runs a system-tray agent that copies a local spirometry Access database, writes each device's
 * new test rows to a tab-separated file and hands each file to an uploader. Main allows one
 * instance through a named mutex, builds the tray object and, when auto-upload is on, starts the
 * database watcher. A menu click or a change to the watched database file both go through
 * ExportSpiroData, which runs the export on a BackgroundWorker; a request that arrives during a
 * run sets a flag, and the completion handler then starts one more run. Each run copies the
 * database, walks the device table, exports and uploads the rows above each device's last uploaded
 * record number, and saves the new high-water marks and the source file's write time in the
 * preferences.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Data.Odbc;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanroFen {
	/// <summary>
	/// Owns the tray icon, its menu and the export runs; the preferences object and connection
	/// string are public so the settings and about forms can read and change them.
	/// </summary>
	public sealed class NotificationIcon {
		private NotifyIcon notifyIcon;
		private ContextMenu notificationMenu;
		/// <summary>
		/// Built with a reference to this instance and watches the file at prefs.dbLocation;
		/// OnEasyWareDBChanged is the handler that receives its file events.
		/// </summary>
		private DatabaseWatcher dbWatcher;
		private ProgressForm progressForm;
		/// <summary>
		/// Replaced by a new worker on each run; its IsBusy flag is what ExportSpiroData checks to
		/// detect a run in progress.
		/// </summary>
		private BackgroundWorker bwkr;
		private Logger log;
		public Preferences prefs;
		public string connectionString;
		private String defaultNotifyIconText;
		/// <summary>
		/// Set when an export is requested while the worker is busy, and read by RunWorkerCompleted
		/// to start one follow-up run.
		/// </summary>
		private bool runPending;

		/// <summary>
		/// Returns one row per maneuver, joining session, pre/post and trial rows on serial number
		/// and record number, with the patient identity columns forced to NULL. DateDiff('m', ...)
		/// gives the age in months at the session date. ExportDevice replaces the two $ tokens by
		/// plain text substitution, so only sessions with a record number above the last uploaded
		/// one are returned, ordered by record number.
		/// </summary>
		public string SELECT_TESTS_SQL = @"SELECT s.SerNr AS serial_number, s.RecNum AS record_number, s.Date AS session_date, -(p.PrePost) AS test_kind, " +
					@"	p.NoOfTrials AS maneuver_total, p.QCGrade AS device_grade, s.TechnID AS coach,  " +
					@"	NULL AS patient_id, NULL AS patient_name, NULL AS birth_date,  " +
					@"	DateDiff('m',s.BirthDate,s.Date) AS age, -(s.Gender) AS gender, s.Ethnic AS ethnicity, s.Height AS height,  " +
					@"	s.Weight AS weight, s.Smoker AS smoker, s.Asthma AS asthma, m.TrialNo AS maneuver_order, " +
					@"	m.TrialNum AS maneuver_rank, m.Date AS maneuver_time, m.FVC AS fvc, m.FEV1 AS fev1, m.PEF AS pef, m.FEF2575 AS fef2575, m.FEV6 AS fev6, " +
					@"	m.FET AS fet, m.PEFT AS peft, m.BEV AS bev, m.CurveFV AS fv_array, m.CurveVT AS vt_array, -(m.Accept) AS device_acceptable,  " +
					@"	Now() AS created_at " +
					@"FROM (PrePost AS p INNER JOIN TestDescr AS s ON (p.RecNum=s.RecNum) AND (p.SerNr=s.SerNr)) INNER JOIN Trial AS m ON (p.PrePost=m.PrePost) AND (s.RecNum=m.RecNum) AND (s.SerNr=m.SerNr) " +
					@"WHERE s.TypeOfTest In (2,3,4,5,6,7,8,9) AND s.SerNr = $SERIAL_NUMBER AND s.RecNum > $MIN_RECORD_NUMBER AND s.Date>#1/1/2001# " +
					@"ORDER BY s.SerNr, s.RecNum ASC";

		/// <summary>
		/// Same query, but it returns the patient ID, name and birth date; getRecordsSQLString
		/// picks it when clinicalVersion is "true".
		/// </summary>
		public string SELECT_TESTS_PHI_SQL = @"SELECT s.SerNr AS serial_number, s.RecNum AS record_number, s.Date AS session_date, -(p.PrePost) AS test_kind, " +
					@"	p.NoOfTrials AS maneuver_total, p.QCGrade AS device_grade, s.TechnID AS coach,  " +
					@"	s.PatientID AS patient_id, s.Name AS patient_name, s.BirthDate AS birth_date,  " +
					@"	DateDiff('m',s.BirthDate,s.Date) AS age, -(s.Gender) AS gender, s.Ethnic AS ethnicity, s.Height AS height,  " +
					@"	s.Weight AS weight, s.Smoker AS smoker, s.Asthma AS asthma, m.TrialNo AS maneuver_order, " +
					@"	m.TrialNum AS maneuver_rank, m.Date AS maneuver_time, m.FVC AS fvc, m.FEV1 AS fev1, m.PEF AS pef, m.FEF2575 AS fef2575, m.FEV6 AS fev6, " +
					@"	m.FET AS fet, m.PEFT AS peft, m.BEV AS bev, m.CurveFV AS fv_array, m.CurveVT AS vt_array, -(m.Accept) AS device_acceptable,  " +
					@"	Now() AS created_at " +
					@"FROM (PrePost AS p INNER JOIN TestDescr AS s ON (p.RecNum=s.RecNum) AND (p.SerNr=s.SerNr)) INNER JOIN Trial AS m ON (p.PrePost=m.PrePost) AND (s.RecNum=m.RecNum) AND (s.SerNr=m.SerNr) " +
					@"WHERE s.TypeOfTest In (2,3,4,5,6,7,8,9) AND s.SerNr = $SERIAL_NUMBER AND s.RecNum > $MIN_RECORD_NUMBER AND s.Date>#1/1/2001# " +
					@"ORDER BY s.SerNr, s.RecNum ASC";

		/// <summary>
		/// Columns are read by position elsewhere: getDeviceList renames 0, 1 and 2, and the export
		/// loop reads column 0 as an int device ID.
		/// </summary>
		public string SELECT_DEVICES_SQL = "SELECT sernr, recnum, syncdate FROM devices";

		/// <summary>
		/// Order matters: prefs must be read before the logger and the connection string are built,
		/// because both use programDataDir.
		/// </summary>
		public NotificationIcon() {
			// create supporting classes
			prefs = new Preferences();
			prefs.read();
			log = new Logger(prefs.programDataDir);
			dbWatcher = new DatabaseWatcher(this, prefs, log);

			defaultNotifyIconText = "Spiro360 Feedback Agent";

			// set the connection string
			connectionString = @"Driver={Microsoft Access Driver (*.mdb)};Dbq=" + prefs.programDataDir + "\\EasyWare.mdb;UID=dbuser;PWD=PASSWORD_PLACEHOLDER;";

			// The tray icon is created before UpdateIcon is called, because UpdateIcon returns
			// without doing anything while notifyIcon is null.
			notifyIcon = new NotifyIcon();
			notificationMenu = new ContextMenu(InitializeMenu());
			ComponentResourceManager resources = new ComponentResourceManager(typeof(NotificationIcon));
			Bitmap iconBitmap = (Bitmap)resources.GetObject("spiro360_logo_green");
			notifyIcon.Icon = Icon.FromHandle(iconBitmap.GetHicon());
			notifyIcon.ContextMenu = notificationMenu;
			notifyIcon.Text = defaultNotifyIconText;
			// Replaces the icon set above with the warning icon and tooltip when the selected
			// database file does not exist.
			UpdateIcon();
		}

		/// <summary>
		/// Each entry is bound to one click handler below; the array order is the order shown in
		/// the tray menu.
		/// </summary>
		private MenuItem[] InitializeMenu() {
			MenuItem[] menu = new MenuItem[] {
				new MenuItem("Upload Spirometry Data Now!", menuRunClick),
				new MenuItem("Settings...", menuSettingsClick),
				new MenuItem("Advanced Settings...", menuAdvancedClick),
				new MenuItem("Go to Spirometry 360 Website", menuWebsiteClick),
				new MenuItem("View Log File", menuViewLogFileClick),
				new MenuItem("About...", menuAboutClick),
				new MenuItem("Exit", menuExitClick),
			};
			return menu;
		}

		/// <summary>
		/// Windows Forms needs a single-threaded apartment for the UI thread, and that includes the
		/// tray icon and its dialogs.
		/// </summary>
		[STAThread]
		public static void Main(string[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// see http://stackoverflow.com/questions/10285346/starting-and-stopping-a-net-application-as-a-windows-service
			// to make the service exit more gracefully
			bool created;
			// The mutex is requested as initially owned; created comes back false when another
			// process already holds the name, and the using block releases it when Main returns.
			using (new Mutex(true, "Spiro360FeedbackAgent", out created)) {
				if (created) {
					NotificationIcon ni = new NotificationIcon();
					// Preference flags are stored as strings, so only the exact text "true" turns
					// on watching.
					if (ni.prefs.autoUpload == "true") {
						ni.dbWatcher.Watch();
					}
					ni.notifyIcon.Visible = true;
					// Runs a message loop with no main form; it returns only after menuExitClick
					// calls Application.Exit.
					Application.Run();
					// Disposing removes the icon from the tray right away instead of leaving it
					// until the mouse passes over it.
					ni.notifyIcon.Dispose();
				} else {
					MessageBox.Show("The Spiro360 program is already running.");
				}
			}
		}

		private void menuSettingsClick(object sender, EventArgs e) {
			var settings = new SettingsForm();
			settings.owner = this;
			settings.SetDBLocation(prefs.dbLocation);
			settings.SetProgramDir(prefs.programDataDir);
			settings.SetUploadURL(prefs.httpsUploadURL);
			settings.SetAutoUpload(prefs.autoUpload);
			settings.SetClinicalVersion(prefs.clinicalVersion);
			// The device list is loaded only when the file exists, because getDeviceList opens
			// that file directly and would throw otherwise.
			if (prefs.dbLocation != null && File.Exists(prefs.dbLocation)) {
				settings.SetDeviceList(getDeviceList(prefs.dbLocation));
			}
			settings.Show();
		}

		/// <summary>
		/// Reads the device table straight from the chosen file, not from the working copy, and
		/// merges in the saved per-device state. After renaming the three columns it adds
		/// includeInUpload, lastTestUploaded and lastUpload from prefs, then moves the checkbox
		/// column to the front.
		/// </summary>
		public DataTable getDeviceList(string databaseFile) {
			IDbConnection tmpConn;
			string tmpConnString = @"Driver={Microsoft Access Driver (*.mdb)};Dbq=" + databaseFile + ";UID=dbuser;PWD=PASSWORD_PLACEHOLDER;";
			tmpConn = new OdbcConnection(tmpConnString);
			tmpConn.Open();
			IDbCommand cmd = tmpConn.CreateCommand();
			cmd.CommandText = SELECT_DEVICES_SQL;
			IDataReader dataReader = cmd.ExecuteReader();
			var dataTable = new DataTable();
			dataTable.Load(dataReader);
			dataTable.Columns[0].ColumnName = "deviceId";
			dataTable.Columns[1].ColumnName = "maxTestNumber";
			dataTable.Columns[2].ColumnName = "lastSync";
			dataTable.Columns.Add("includeInUpload", typeof(bool));
			dataTable.Columns.Add("lastTestUploaded", typeof(int));
			dataTable.Columns.Add("lastUpload", typeof(string));
			SpiroDevice spiroDevice;

			foreach (DataRow dataRow in dataTable.Rows) {
				// Field<int> requires the device ID column to hold a non-null integer.
				spiroDevice = prefs.getDevice(dataRow.Field<int>("deviceId"));
				// A device with no saved entry is shown as included, with 0 as its last uploaded
				// test and an empty upload date, which matches how the export loop treats unknown
				// devices.
				dataRow["includeInUpload"] = (spiroDevice == null || spiroDevice.includeInUpload);
				dataRow["lastTestUploaded"] = (spiroDevice == null ? 0 : spiroDevice.maxTestUploaded);
				dataRow["lastUpload"] = (spiroDevice == null ? "" : spiroDevice.lastUploadDate);
			}

			dataTable.Columns["includeInUpload"].SetOrdinal(0);

			dataReader.Close();
			cmd.Dispose();
			cmd = null;
			tmpConn.Close();
			tmpConn = null;
			return dataTable;
		}

		private void menuAboutClick(object sender, EventArgs e) {
			AboutBox aboutForm = new AboutBox(this);
			aboutForm.Show();
		}

		private void menuAdvancedClick(object sender, EventArgs e) {
			AdvancedSettings advancedForm = new AdvancedSettings();
			advancedForm.owner = this;
			advancedForm.SetupUI();
			advancedForm.Show();
		}

		private void menuRunClick(object sender, EventArgs e) {
			// Manual runs pass true, so the progress dialog is shown and errors are reported in
			// message boxes.
			ExportSpiroData(true);
		}

		private void menuWebsiteClick(object sender, EventArgs e) {
			System.Diagnostics.Process.Start("http://www.lung-coaching.example/");
		}

		private void menuViewLogFileClick(object sender, EventArgs e) {
			if (File.Exists(prefs.programDataDir + @"\spiro_export.log")) {
				System.Diagnostics.Process.Start(prefs.programDataDir + @"\spiro_export.log");
			} else {
				MessageBox.Show("Log file not found.  The log file was not found in its expected location (" + prefs.programDataDir + @"\spiro_export.log)");
			}
		}

		private void menuExitClick(object sender, EventArgs e) {
			Application.Exit();
		}

		/// <summary>
		/// Reacts only to events for the exact configured path. A delete pauses the monitor and
		/// switches to the warning icon, while a change or create starts a background export with
		/// no dialog.
		/// </summary>
		public void OnEasyWareDBChanged(object sender, FileSystemEventArgs e) {
			if (e.ChangeType == WatcherChangeTypes.Deleted && e.FullPath == prefs.dbLocation) {
				// If the file the user had selected was deleted, disable the autoupload
				// still want to watch the file, will check to see if they create a new file
				log.LogMessage("EasyWare Database Deleted: " + e.FullPath + ", disabling monitor");
				dbWatcher.Ignore(true); // turn off monitor, but still watch for new files
				UpdateIcon();
			} else if (e.FullPath == prefs.dbLocation && (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Created)) {
				// process a new/changed file
				ExportSpiroData(false);
			}
		}

		/// <summary>
		/// Runs after DoWork returns. It closes the dialog, then serves any request that came in
		/// during the run with one fresh export that shows no dialog.
		/// </summary>
		private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (progressForm != null) {
				progressForm.Close();
			}
			if (runPending) {
				ExportSpiroData(false);
			}
		}

		private void ProgressChanged(object sender, ProgressChangedEventArgs e) // This event fires when the background update thread
		{                                                                           // has made some progress.			
			// Only DoWork reports progress, and only when the dialog is shown: 25 when extraction
			// starts and 99 at the end.
			if (progressForm != null) {
				progressForm.SetProgressValue(e.ProgressPercentage);
			}
		}

		public string getRecordsSQLString() {
			if (prefs.clinicalVersion == "true") {
				return SELECT_TESTS_PHI_SQL;
			} else {
				return SELECT_TESTS_SQL;
			}
		}

		/// <summary>
		/// Called after the database path changes; the watcher is told to ignore the old file
		/// before the icon is redrawn for the new path.
		/// </summary>
		public void DatabaseLocationChanged() {
			if (prefs.autoUpload == "true") {
				// stop watching the old file
				dbWatcher.Ignore(true);
			}
			UpdateIcon();
		}

		public void SettingsFormSaved() {
			// Rebuilt before saving because the program data directory may have changed, and the
			// working copy is kept in that directory.
			connectionString = @"Driver={Microsoft Access Driver (*.mdb)};Dbq=" + prefs.programDataDir + "\\EasyWare.mdb;UID=dbuser;PWD=PASSWORD_PLACEHOLDER;";
			prefs.save();
			if (prefs.autoUpload == "true") {
				dbWatcher.Watch();
			} else {
				dbWatcher.Ignore(false);
			}
		}

		/// <summary>
		/// Reloads the icon from resources on each call; the exclamation variant and error tooltip
		/// are shown whenever the configured file is unset or missing.
		/// </summary>
		public void UpdateIcon() {
			if (notifyIcon == null) {
				return;
			}
			Bitmap iconBitmap;
			ComponentResourceManager resources = new ComponentResourceManager(typeof(NotificationIcon));
			if (prefs.dbLocation != null && File.Exists(prefs.dbLocation)) {
				iconBitmap = (Bitmap)resources.GetObject("spiro360_logo_green");
				notifyIcon.Text = defaultNotifyIconText;
			} else {
				iconBitmap = (Bitmap)resources.GetObject("spiro360_logo_green_exclaim");
				notifyIcon.Text = "Spiro360\nERROR: No EasyWare Database!\nPlease pick a database.";
			}
			notifyIcon.Icon = Icon.FromHandle(iconBitmap.GetHicon());
		}

		/// <summary>
		/// Synchronized locks the instance, so a menu click and a watcher callback on another
		/// thread cannot both see the worker idle and start two runs.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void ExportSpiroData(bool showProgressDialog) {
			// A run asked for while another is busy would take over bwkr, progressForm and the
			// copy; it starts without a dialog once the busy run completes.
			if (bwkr != null && bwkr.IsBusy) {
				runPending = true;
				return;
			}
			// Cleared before starting, so a request that arrives during this run will set it
			// again.
			runPending = false;
			bwkr = new BackgroundWorker();
			bwkr.WorkerReportsProgress = true;
			bwkr.WorkerSupportsCancellation = false;
			bwkr.DoWork += new DoWorkEventHandler(ExportSpiroData_DoWork);
			bwkr.ProgressChanged += new ProgressChangedEventHandler(this.ProgressChanged);
			bwkr.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.RunWorkerCompleted);

			if (showProgressDialog) {
				progressForm = new ProgressForm();
				progressForm.Show();
			} else {
				progressForm = null;
			}
			// The dialog flag is passed to DoWork, where it decides between message boxes and
			// progress reports or a balloon tip.
			bwkr.RunWorkerAsync(showProgressDialog);
		}

		/// <summary>
		/// Make a copy of the source file (EasyWare Database) in case they have it open in EasyWare
		/// </summary>
		public void CopyDB() {
			if (!Directory.Exists(prefs.programDataDir)) {
				prefs.createProgramDataDirectory(prefs.programDataDir);  // when they select a database file, should default to the app data folder
			}
			DeleteDBCopy();
			File.Copy(prefs.dbLocation, prefs.programDataDir + "\\EasyWare.mdb");
		}

		public void DeleteDBCopy() {
			if (File.Exists(prefs.programDataDir + "\\EasyWare.mdb")) {
				File.Delete(prefs.programDataDir + "\\EasyWare.mdb");
			}
		}

		/// <summary>
		/// Runs on the worker thread. Failures while copying, exporting or deleting the copy are
		/// each logged, and message boxes appear only on dialog runs. The device-table reader stays
		/// open while ExportDevice opens its own second connection for each device.
		/// </summary>
		private void ExportSpiroData_DoWork(object sender, DoWorkEventArgs e) {
			bool notifyOnCompletion = (bool)e.Argument;
			try {
				CopyDB();
			} catch (Exception ex) {
				if (notifyOnCompletion) {
					MessageBox.Show("Error exporting EasyWare database.  See log file for details.");
				}
				log.LogMessage(ex.ToString());
			}
			IDbConnection dbcon = null;
			IDbCommand cmd = null;
			IDataReader dataReader = null;
			int numRecordsUploaded = 0;
			try {
				// One uploader serves every device in this run and receives the worker and dialog
				// so it can report its own progress.
				Uploader uploader = new Uploader(prefs, progressForm, notifyOnCompletion, bwkr, log);
				if (notifyOnCompletion) {
					progressForm.SetProgressLabel("Extracting data...");
					bwkr.ReportProgress(25);
				}
				log.LogMessage("Run started at: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt K"));
				log.LogMessage("Using database from: " + prefs.dbLocation);

				dbcon = new OdbcConnection(connectionString);
				dbcon.Open();

				cmd = dbcon.CreateCommand();
				cmd.CommandText = SELECT_DEVICES_SQL;
				dataReader = cmd.ExecuteReader();

				int deviceId;
				SpiroDevice spDevice;
				ExportDeviceResults exportStats;

				while (dataReader.Read()) {
					deviceId = dataReader.GetInt32(0);
					spDevice = prefs.getDevice(deviceId);
					// Devices not yet in prefs are exported and, after their first upload that
					// contains records, added to prefs with includeInUpload set.
					if (spDevice == null || spDevice.includeInUpload) {
						log.LogMessage("Exporting device: " + deviceId);
						if (spDevice == null) {
							spDevice = new SpiroDevice();
							spDevice.deviceId = deviceId;
							spDevice.includeInUpload = true;
						}
						exportStats = ExportDevice(notifyOnCompletion, deviceId, spDevice.maxTestUploaded);
						// For example, with 120 stored as the last upload and new records 121 to
						// 125 exported, 5 is added to the run total, the file is uploaded, and 125
						// becomes the device's new high-water mark.
						if (exportStats != null && exportStats.numRecords > 0) {
							numRecordsUploaded += exportStats.numRecords;
							uploader.UploadExportFile(deviceId, exportStats.numRecords);
							spDevice.lastUploadDate = exportStats.exportedAt.ToString();
							spDevice.maxTestUploaded = exportStats.maxTestId;
							prefs.addDevice(spDevice);
						} else {
							// ExportDevice always creates the export file, so an empty export is
							// removed here instead of being uploaded.
							File.Delete(prefs.programDataDir + @"\spiro_export.txt");
						}
					}
				}
			} catch (Exception ex) {
				if (notifyOnCompletion) {
					MessageBox.Show("Error exporting EasyWare database.  See log file for details.");
				}
				log.LogMessage(ex.ToString());
			} finally {
				// close connection
				if (dataReader != null) {
					dataReader.Close();
					dataReader = null;
				}
				if (cmd != null) {
					cmd.Dispose();
					cmd = null;
				}
				if (dbcon != null) {
					dbcon.Close();
					dbcon = null;
				}
			}
			if (notifyOnCompletion) {
				progressForm.SetProgressLabel("Finishing...");
				bwkr.ReportProgress(99);
				// The pause keeps the dialog on the finishing message long enough to be read
				// before RunWorkerCompleted closes it.
				Thread.Sleep(800);
			} else {
				// display balloon tip
				if (numRecordsUploaded > 0) {
					notifyIcon.BalloonTipText = numRecordsUploaded + " records uploaded.";
					notifyIcon.BalloonTipTitle = "Spiro360";
					notifyIcon.ShowBalloonTip(60);
				}
			}

			try {
				DeleteDBCopy();
			} catch (Exception ex) {
				if (notifyOnCompletion) {
					MessageBox.Show("Error exporting EasyWare database.  See log file for details.");
				}
				log.LogMessage(ex.ToString());
			}
			// The source file's last write time, in ticks, is stored after every run, including
			// failed ones.
			prefs.dbModificationTimestamp = File.GetLastWriteTime(prefs.dbLocation).Ticks;
			prefs.save();
			e.Result = 100;
		}

		/// <summary>
		/// Overwrites the export file with one line per maneuver row, with the columns in query
		/// order and each value followed by a tab. It uses its own connection to the working copy
		/// and returns the row count and the highest record number it saw.
		/// </summary>
		private ExportDeviceResults ExportDevice(bool showProgressDialog, int serialNumber, int lastUploadedRecord) {
			StreamWriter writer = new StreamWriter(prefs.programDataDir + @"\spiro_export.txt");

			IDbConnection dbcon = new OdbcConnection(connectionString);
			IDbCommand cmd;
			IDataReader dataReader;
			try {
				dbcon.Open();
				cmd = dbcon.CreateCommand();
				string sqlStr = getRecordsSQLString().Replace("$SERIAL_NUMBER", serialNumber.ToString());
				sqlStr = sqlStr.Replace("$MIN_RECORD_NUMBER", lastUploadedRecord.ToString());
				cmd.CommandText = sqlStr;
				dataReader = cmd.ExecuteReader();
			} catch {
				// Closed here so that the export file and the copy are not left open for later runs.
				writer.Close();
				dbcon.Close();
				throw;
			}

			int recordNum = -1;
			int numRecords = 0;
			// Stays 0 when no rows come back, but numRecords is then also 0, so the caller never
			// saves it.
			int maxRecordNum = 0;
			string previousException = null;
			int numTimesErrorRepeated = 0;

			while (dataReader.Read()) {
				int i = 0;
				bool moreColumns = true;
				// A row stops early at an empty column name or after the first column that throws.
				while (i < dataReader.FieldCount && moreColumns) {
					string columnName = "";
					try {
						columnName = dataReader.GetName(i);
						if (columnName != null && columnName != "") {
							if (columnName == "serial_number") {
								// The serial number is written from the parameter, not read from
								// the row.
								writer.Write(serialNumber + "\t");
							} else if (columnName == "record_number") {
								// Rows are maneuvers, so one record number repeats; rows for
								// records 121, 121 and 122 give numRecords 3 and a maximum of 122.
								recordNum = dataReader.GetInt32(i);
								if (recordNum > maxRecordNum) {
									maxRecordNum = recordNum;
								}
								writer.Write(recordNum + "\t");
							} else if (!dataReader.IsDBNull(i)) {
								// Binary curve columns are written as Base64, dates as
								// year-month-day with 24-hour time, numeric types as they are, and
								// empty text as a bare tab.
								if (dataReader.GetDataTypeName(i) == "LONGBINARY") {
									byte[] curve = (byte[])dataReader.GetValue(i);
									string base64encoded = Convert.ToBase64String(curve);
									writer.Write(base64encoded + "\t");
								} else if (dataReader.GetDataTypeName(i) == "DATETIME") {
									writer.Write(dataReader.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss") + "\t");
								} else if (dataReader.GetDataTypeName(i) == "SMALLINT" || dataReader.GetDataTypeName(i) == "BYTE" || dataReader.GetDataTypeName(i) == "REAL" || dataReader.GetDataTypeName(i) == "INTEGER") {
									//write these exactly as is
									writer.Write(dataReader.GetValue(i) + "\t");
								} else {
									string text = dataReader.GetString(i);
									if (text != "") {
										writer.Write(dataReader.GetValue(i) + "\t");
									} else {
										writer.Write("\t");
									}
								}
							} else {
								writer.Write("\t");
							}
							i++;
						} else {
							moreColumns = false;
						}
					} catch (Exception e) {
						if (e.ToString().Equals(previousException)) {
							numTimesErrorRepeated++;
						} else {
							if (numTimesErrorRepeated > 0) {
								log.LogMessage("previous error repeated " + numTimesErrorRepeated + " times.");
								numTimesErrorRepeated = 0;
							}
							log.LogMessage("Error extracting data: column " + i + ", named " + columnName + " " + e.ToString());
							previousException = e.ToString();
						}
						moreColumns = false;
					}
				}
				// A row cut short by an error is still ended and counted, so the uploaded line may
				// have fewer fields.
				writer.WriteLine("");
				numRecords++;
			}
			if (numTimesErrorRepeated > 0) {
				log.LogMessage("previous error repeated " + numTimesErrorRepeated + " times.");
			}
			log.LogMessage("Run finished at: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt K") + ", " + numRecords + " records selected from device " + serialNumber);

			dataReader.Close();
			dataReader = null;
			cmd.Dispose();
			cmd = null;
			dbcon.Close();
			dbcon = null;

			// The file is closed before returning so the uploader reads the complete content.
			writer.Close();
			var result = new ExportDeviceResults();
			result.deviceId = serialNumber;
			result.maxTestId = maxRecordNum;
			result.numRecords = numRecords;
			result.exportedAt = DateTime.Now;
			return result;
		}
	}
}
