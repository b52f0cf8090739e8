/*
 * Loads and stores the program's settings: a data directory, the database path, upload addresses,
 * last-run markers and per-device upload state. read takes the data directory from the registry
 * and lets a pipe-delimited SpiroConfig.txt there override any setting. It then fills gaps with
 * fixed defaults and probes known locations for the database. save writes every field back to that
 * file in the format read parses, and records the directory in the registry. Devices sit in a
 * dictionary keyed by id, shared by read, save, getDevice and addDevice, and the other fields stay
 * null until read runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanroFen
{
    public class Preferences
    {

        public String programDataDir;
        public string dbLocation;
        public string uploadURL;
        public string httpsUploadURL;
        public string lastRunDate;
        public string lastTestID;
        public string autoUpload;
        public string clinicalVersion;
        /// <summary>
        /// Ticks of the last database write time seen. DatabaseWatcher converts them with new
        /// DateTime(ticks), and 0 means none is recorded.
        /// </summary>
        public long dbModificationTimestamp;

        /// <summary>
        /// Created by read only when the config file exists, and used there to log parse errors.
        /// </summary>
        private Logger log;

        /// <summary>
        /// Keyed by deviceId. addDevice overwrites, so when a device line repeats in the config,
        /// the last one wins.
        /// </summary>
        private Dictionary<int, SpiroDevice> devices;
      
        public Preferences()
        {
            devices = new Dictionary<int, SpiroDevice>();
        }

        public void read()
        {
            // Reset before parsing, so a config without this key leaves it at 0 rather than at an
            // earlier value.
            dbModificationTimestamp = 0;
            // Becomes true after any line is read, known key or not. If the file is absent or
            // empty it stays false, and the defaults are saved at the end.
            bool seenFields = false;

            try
            {

                // A failure here shows a message and returns at once, leaving every setting unset
                // and no defaults applied.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE");
                key = key.OpenSubKey("Spiro360");
                if (key != null)
                {
                    object dirValue = key.GetValue("ProgramDataDir");
                    if (dirValue != null)
                    {
                        programDataDir = dirValue.ToString();
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show("Error reading registry: " + e.Message, "Spiro360");
                return;
            }

            if (programDataDir == null)
            {
                programDataDir = "C:\\ProgramData\\Spiro360";
            }

            if (System.IO.File.Exists(programDataDir + @"\SpiroConfig.txt"))
            {
                
                log = new Logger(programDataDir);

                System.IO.StreamReader sr = null;
                try
                {
                    sr = new System.IO.StreamReader(programDataDir + @"\SpiroConfig.txt");
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        char[] delimiters = { '|' };
                        // The limit of 2 keeps any further '|' in the value, so "uploadURL|a|b"
                        // gives "a|b". A known key with no '|' has no tokens[1] and throws, which
                        // ends reading at that line.
                        string[] tokens = line.Split(delimiters, 2);
                        if (tokens[0] == "uploadURL")
                        {
                            uploadURL = tokens[1];
                        }
                        else if (tokens[0] == "httpsUploadURL")
                        {
                            httpsUploadURL = tokens[1];
                        }
                        else if (tokens[0] == "dbLocation")
                        {
                            dbLocation = tokens[1];
                        }
                        else if (tokens[0] == "programDataDir")
                        {
                            // The file's own programDataDir overrides the registry value for the
                            // rest of the session and for the next save.
                            programDataDir = tokens[1];
                        }
                        else if (tokens[0] == "lastRunDate")
                        {
                            lastRunDate = tokens[1];
                        }
                        else if (tokens[0] == "lastTestID")
                        {
                            lastTestID = tokens[1];
                        }
                        else if (tokens[0] == "autoUpload")
                        {
                            autoUpload = tokens[1];
                        }
                        else if (tokens[0] == "clinicalVersion")
                        {
                            clinicalVersion = tokens[1];
                        }
                        else if (tokens[0] == "dbModificationTimestamp")
                        {
                            // long.Parse throws on empty or non-numeric text, which ends the read
                            // the same way.
                            dbModificationTimestamp = long.Parse(tokens[1]);
                        }
                        else if (tokens[0].StartsWith("device:"))
                        {
                            // Device lines have four '|' fields, each "name:value". For example,
                            // "device:7|includeInUpload:True|lastUploadDate:x|maxTestUploaded:12"
                            // gives id 7, included, date "x" and max test 12. The ':' split is
                            // limited to 2, so a date holding colons survives. Only the field
                            // order matters, not the names.
                            tokens = line.Split(delimiters, 4);
                            char[] delimiters2 = { ':' };
                            string[] elements = tokens[0].Split(delimiters2, 2);

                            SpiroDevice sd = new SpiroDevice();
                            sd.deviceId = int.Parse(elements[1]);

                            elements = tokens[1].Split(delimiters2, 2);
                            // Only the exact text "True", as save writes it via bool.ToString,
                            // turns inclusion on.
                            sd.includeInUpload = elements[1] == "True";

                            elements = tokens[2].Split(delimiters2, 2);
                            sd.lastUploadDate = elements[1];

                            elements = tokens[3].Split(delimiters2, 2);
                            sd.maxTestUploaded = int.Parse(elements[1]);

                            this.addDevice(sd);
                        }


                        seenFields = true;
                    }
                }
                catch (Exception e)
                {
                    // Settings parsed before the failing line keep their values. Later lines are
                    // skipped, and the defaults below fill the rest.
                    MessageBox.Show("Error reading preferences file.  See log file for details.", "Spiro360");
                    log.LogMessage(e.ToString());
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
            }

            // if registry value does not exist, use default

            if (programDataDir == null)
            {
                programDataDir = "C:\\ProgramData\\Spiro360";
            }

            // Creates the directory with Everyone read access when the chosen path does not exist
            // yet.
            if (!System.IO.Directory.Exists(programDataDir))
            {
                createProgramDataDirectory(programDataDir);
            }


            // The first existing path in this fixed order wins. If none exists, the user is told
            // to set it and dbLocation stays null, which DatabaseWatcher.Watch then logs as a
            // missing file.
            if (dbLocation == null)
            {
                if (System.IO.File.Exists("C:\\Documents and Settings\\All Users\\Application Data\\ndd\\EasyWare.mdb"))
                {
                    dbLocation = "C:\\Documents and Settings\\All Users\\Application Data\\ndd\\EasyWare.mdb";
                }
                else if (System.IO.File.Exists("C:\\ProgramData\\ndd\\EasyWare.mdb"))
                {
                    dbLocation = "C:\\ProgramData\\ndd\\EasyWare.mdb";
                }
                else if (System.IO.File.Exists(@"C:\Users\Public\Documents\EasyWare.mdb"))
                {
                    dbLocation = @"C:\Users\Public\Documents\EasyWare.mdb";
                }
                else if (System.IO.File.Exists(@"C:\Program Files\ndd Medizintechnik\EasyWare\EasyWare.mdb"))
                {
                    dbLocation = @"C:\Program Files\ndd Medizintechnik\EasyWare\EasyWare.mdb";
                }
                else
                {
                    MessageBox.Show("Easyware.mdb not found.  Please supply the location of this file in the 'Settings...' dialog box.", "Spiro360");
                }
            }

            // These defaults apply only to fields still null. save writes null fields as empty
            // text, which read later loads as "" rather than null, so the defaults are then
            // skipped for those fields.
            if (uploadURL == null)
            {
                uploadURL = "http://spiro-upload.example/upload/spiro_upload.php";
            }

            if (httpsUploadURL == null)
            {
                httpsUploadURL = "https://spiro-upload.example/upload/spiro_upload.php";
            }

            if (lastRunDate == null)
            {
                lastRunDate = "1/1/2001";
            }

            if (lastTestID == null)
            {
                // Kept as text like every other field here. Callers parse it themselves.
                lastTestID = "-1";
            }

            if (autoUpload == null)
            {
                autoUpload = "true";
            }

            // Writes a first config file when none was read, so the defaults persist.
            if(!seenFields)
            {
                save();
            }

        }

        public void save()
        {
            try
            {
                // Any failure creating the directory aborts the save before the file is touched.
                createProgramDataDirectory(programDataDir);
            }
       
            catch (Exception e)
            {
                MessageBox.Show("Error creating preferences directory: " + e.Message, "Spiro360");
                return;
            }

            if (System.IO.File.Exists(programDataDir + @"\Spiro360Config.txt"))
            {
                System.IO.File.Delete(programDataDir + @"\Spiro360Config.txt");
            }

            // Overwrites SpiroConfig.txt entirely. Each line is "key|value" as read expects, with
            // null values becoming empty text.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(programDataDir + @"\SpiroConfig.txt");
            sw.WriteLine("uploadURL|" + uploadURL);
            sw.WriteLine("httpsUploadURL|" + httpsUploadURL);
            sw.WriteLine("dbLocation|" + dbLocation);
            sw.WriteLine("programDataDir|" + programDataDir);
            sw.WriteLine("lastRunDate|" + lastRunDate);
            sw.WriteLine("lastTestID|" + lastTestID);
            sw.WriteLine("autoUpload|" + autoUpload);
            sw.WriteLine("clinicalVersion|" + clinicalVersion);
            sw.WriteLine("dbModificationTimestamp|" + dbModificationTimestamp);
            
            foreach (KeyValuePair<int, SpiroDevice> entry in devices)
            {
                // A bool renders as "True" or "False", matching the check in read.
                sw.WriteLine("device:" + entry.Value.deviceId + "|includeInUpload:" + entry.Value.includeInUpload + "|lastUploadDate:" + entry.Value.lastUploadDate + "|maxTestUploaded:" + entry.Value.maxTestUploaded);
            }

            sw.Close();

            // save the programDataDir under the registry.

            {
                try
                {

                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE");
                    // Opens the subkey for writing. If it does not exist, nothing is created and
                    // the directory is not recorded. Failures are only shown, and the saved file
                    // stays in place.
                    key = key.OpenSubKey("Spiro360", true);

                    if (key != null)
                    {
                        key.SetValue("ProgramDataDir", programDataDir);
                    }

                }
                catch (Exception e)
                {
                    MessageBox.Show("Error updating registry: " + e.Message, "Spiro360");
                }
            }
        }

        /// <summary>
        /// Grants Everyone read-and-execute access that inherits to subfolders and files, but only
        /// when the directory is newly created. An existing directory keeps its permissions.
        /// </summary>
        public void createProgramDataDirectory(string directoryName)
        {
            SecurityIdentifier everyoneIdentity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            FileSystemAccessRule accessRule = new FileSystemAccessRule(
                everyoneIdentity,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );

            DirectorySecurity security = new DirectorySecurity();
            security.AddAccessRule(accessRule);


            if (!System.IO.Directory.Exists(directoryName))
            {
                System.IO.Directory.CreateDirectory(directoryName, security);
            }
        }

        /// <summary>
        /// Returns null for an unknown id rather than throwing.
        /// </summary>
        public SpiroDevice getDevice(int deviceId)
        {
            if (devices.ContainsKey(deviceId))
            {
                return devices[deviceId];
            }

            return null;
        }

        public void addDevice(SpiroDevice device)
        {
            devices[device.deviceId] = device;
        }

    }
}
