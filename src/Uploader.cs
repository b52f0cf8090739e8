using System;
using System.ComponentModel;
using System.Net;
using System.Text;

namespace LanroFen
{
    public class Uploader
    {
        private Preferences prefs;
        private ProgressForm progressForm;
        private bool notifyOnCompletion;
        private BackgroundWorker bwkr;
        private Logger log;

        public Uploader(Preferences prefs, ProgressForm progressForm, bool notifyOnCompletion, BackgroundWorker bwkr, Logger log)
        {
            this.prefs = prefs;
            this.progressForm = progressForm;
            this.notifyOnCompletion = notifyOnCompletion;
            this.bwkr = bwkr;
            this.log = log;
        }

        /// <summary>
        /// Sends the export file to httpsUploadURL as a multipart file upload, with the device id
        /// and the record count in the query string. Throws when the upload fails, so the caller
        /// leaves the device's prefs as they were.
        /// </summary>
        public void UploadExportFile(int deviceId, int numRecords)
        {
            if (notifyOnCompletion)
            {
                progressForm.SetProgressLabel("Uploading " + numRecords + " records from device " + deviceId + "...");
                bwkr.ReportProgress(50);
            }
            log.LogMessage("Uploading " + numRecords + " records from device " + deviceId + " to " + prefs.httpsUploadURL);

            using (WebClient client = new WebClient())
            {
                client.QueryString.Add("deviceId", deviceId.ToString());
                client.QueryString.Add("numRecords", numRecords.ToString());
                byte[] response = client.UploadFile(prefs.httpsUploadURL, prefs.programDataDir + @"\spiro_export.txt");
                log.LogMessage("Server response: " + Encoding.UTF8.GetString(response));
            }

            if (notifyOnCompletion)
            {
                bwkr.ReportProgress(75);
            }
        }
    }
}
