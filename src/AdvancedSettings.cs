using System;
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

            SettingsForm.AddSaveCancel(this, 76, new EventHandler(SaveClick));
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
    }
}
