using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanroFen
{
    public class SettingsForm : Form
    {
        public NotificationIcon owner;

        private TextBox dbLocationBox;
        private TextBox programDirBox;
        private TextBox uploadURLBox;
        private CheckBox autoUploadBox;
        private CheckBox clinicalVersionBox;
        private DataGridView deviceGrid;

        public SettingsForm()
        {
            dbLocationBox = AddTextBox(this, "dbLocationBox", "Database file:", 12);
            dbLocationBox.Width = 272;
            AddButton(this, "browseButton", "Browse...", 430, 10, new EventHandler(BrowseClick));
            programDirBox = AddTextBox(this, "programDirBox", "Data folder:", 40);
            uploadURLBox = AddTextBox(this, "uploadURLBox", "Upload address:", 68);

            autoUploadBox = AddCheckBox("autoUploadBox", "Upload automatically when the database changes", 96);
            clinicalVersionBox = AddCheckBox("clinicalVersionBox", "Clinical version (upload patient details)", 120);

            deviceGrid = new DataGridView();
            deviceGrid.Name = "deviceGrid";
            deviceGrid.Location = new Point(12, 150);
            deviceGrid.Size = new Size(500, 150);
            deviceGrid.AllowUserToAddRows = false;
            deviceGrid.AllowUserToDeleteRows = false;
            Controls.Add(deviceGrid);

            AddSaveCancel(this, 312, new EventHandler(SaveClick));
            Text = "Spiro360 Settings";
        }

        private CheckBox AddCheckBox(string name, string caption, int top)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Name = name;
            checkBox.Text = caption;
            checkBox.Location = new Point(150, top);
            checkBox.Width = 362;
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Adds a captioned text box to form; AdvancedSettings uses it too (and AboutBox uses AddButton).
        /// </summary>
        internal static TextBox AddTextBox(Form form, string name, string caption, int top)
        {
            Label label = new Label();
            label.Text = caption;
            label.Location = new Point(12, top + 3);
            label.Width = 135;
            form.Controls.Add(label);

            TextBox textBox = new TextBox();
            textBox.Name = name;
            textBox.Location = new Point(150, top);
            textBox.Width = 362;
            form.Controls.Add(textBox);
            return textBox;
        }

        internal static Button AddButton(Form form, string name, string caption, int left, int top, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = caption;
            button.Location = new Point(left, top);
            button.Click += click;
            form.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Adds Save and Cancel at the foot of a fixed dialog; Cancel closes it. AdvancedSettings
        /// uses it too.
        /// </summary>
        internal static void AddSaveCancel(Form form, int top, EventHandler save)
        {
            form.AcceptButton = AddButton(form, "saveButton", "Save", 356, top, save);
            form.CancelButton = AddButton(form, "cancelButton", "Cancel", 437, top, delegate { form.Close(); });
            form.ClientSize = new Size(524, top + 35);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
        }

        public void SetDBLocation(string dbLocation)
        {
            dbLocationBox.Text = dbLocation;
        }

        public void SetProgramDir(string programDir)
        {
            programDirBox.Text = programDir;
        }

        public void SetUploadURL(string uploadURL)
        {
            uploadURLBox.Text = uploadURL;
        }

        public void SetAutoUpload(string autoUpload)
        {
            autoUploadBox.Checked = autoUpload == "true";
        }

        public void SetClinicalVersion(string clinicalVersion)
        {
            clinicalVersionBox.Checked = clinicalVersion == "true";
        }

        /// <summary>
        /// Shows the table from NotificationIcon.getDeviceList; only includeInUpload is editable.
        /// </summary>
        public void SetDeviceList(DataTable devices)
        {
            foreach (DataColumn column in devices.Columns)
            {
                column.ReadOnly = column.ColumnName != "includeInUpload";
            }
            deviceGrid.DataSource = devices;
        }

        private void BrowseClick(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Access database (*.mdb)|*.mdb";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                dbLocationBox.Text = dialog.FileName;
                if (File.Exists(dialog.FileName))
                {
                    SetDeviceList(owner.getDeviceList(dialog.FileName));
                }
            }
        }

        private void SaveClick(object sender, EventArgs e)
        {
            deviceGrid.EndEdit();
            Preferences prefs = owner.prefs;
            bool dbChanged = prefs.dbLocation != dbLocationBox.Text;
            prefs.dbLocation = dbLocationBox.Text;
            prefs.programDataDir = programDirBox.Text;
            prefs.httpsUploadURL = uploadURLBox.Text;
            prefs.autoUpload = autoUploadBox.Checked ? "true" : "false";
            prefs.clinicalVersion = clinicalVersionBox.Checked ? "true" : "false";

            DataTable deviceList = deviceGrid.DataSource as DataTable;
            if (deviceList != null)
            {
                foreach (DataRow row in deviceList.Rows)
                {
                    SpiroDevice device = prefs.getDevice(row.Field<int>("deviceId"));
                    if (device == null)
                    {
                        device = new SpiroDevice();
                        device.deviceId = row.Field<int>("deviceId");
                        device.maxTestUploaded = row.Field<int>("lastTestUploaded");
                        prefs.addDevice(device);
                    }
                    device.includeInUpload = row.Field<bool>("includeInUpload");
                }
            }

            if (dbChanged)
            {
                owner.DatabaseLocationChanged();
            }
            owner.SettingsFormSaved();
            Close();
        }
    }
}
