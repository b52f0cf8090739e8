using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanroFen
{
    public class AdvancedSettings : Form
    {
        public NotificationIcon owner;

        private TextBox uploadURLBox;
        private TextBox httpsUploadURLBox;

        public AdvancedSettings()
        {
            uploadURLBox = SettingsForm.AddTextBox(this, "uploadURLBox", "Upload address:", 12);
            httpsUploadURLBox = SettingsForm.AddTextBox(this, "httpsUploadURLBox", "Secure upload address:", 40);

            Button saveButton = new Button();
            saveButton.Name = "saveButton";
            saveButton.Text = "Save";
            saveButton.Location = new Point(356, 76);
            saveButton.Click += new EventHandler(SaveClick);
            Controls.Add(saveButton);

            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(437, 76);
            cancelButton.Click += new EventHandler(CancelClick);
            Controls.Add(cancelButton);

            AcceptButton = saveButton;
            CancelButton = cancelButton;
            ClientSize = new Size(524, 111);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Spiro360 Advanced Settings";
        }

        public void SetupUI()
        {
            uploadURLBox.Text = owner.prefs.uploadURL;
            httpsUploadURLBox.Text = owner.prefs.httpsUploadURL;
        }

        private void SaveClick(object sender, EventArgs e)
        {
            owner.prefs.uploadURL = uploadURLBox.Text;
            owner.prefs.httpsUploadURL = httpsUploadURLBox.Text;
            owner.prefs.save();
            Close();
        }

        private void CancelClick(object sender, EventArgs e)
        {
            Close();
        }
    }
}
