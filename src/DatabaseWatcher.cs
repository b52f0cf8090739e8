/*
 * Watches the folder of the configured .mdb database for writes, creations and deletions, and
 * forwards each event to the owning tray icon's handler. Watch builds the watcher on its first
 * call and only re-enables it on later calls. Ignore either pauses the watcher or disposes it, so
 * the next Watch rebuilds it from the current database path. Unless an exception reaches the
 * message box, Watch ends by asking the owner to refresh its icon.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace LanroFen
{
    public class DatabaseWatcher
    {
        private Preferences prefs;
        private Logger log;
        private FileSystemWatcher dbWatcher;
        private NotificationIcon owner;

        public DatabaseWatcher(NotificationIcon owner, Preferences prefs, Logger log)
        {
            this.owner = owner;
            this.prefs = prefs;
            this.log = log;
        }

        public void Watch()
        {
            if(prefs.dbLocation != null && File.Exists(prefs.dbLocation))
            {
                try
                {
                    DateTime dt = File.GetLastWriteTime(prefs.dbLocation);
                    // dbModificationTimestamp holds ticks. At its default of 0 this is
                    // DateTime.MinValue, so any existing file compares as newer (cmp > 0).
                    DateTime modDate = new DateTime(prefs.dbModificationTimestamp);
                    int cmp = DateTime.Compare(dt, modDate);

                    if (dbWatcher == null)
                    {
                        dbWatcher = new FileSystemWatcher();
                        // The path is read only when the watcher is built, so a changed dbLocation
                        // takes effect only after Ignore(true) discards this watcher.
                        dbWatcher.Path = System.IO.Path.GetDirectoryName(prefs.dbLocation);
                        // The filter matches every .mdb file in that folder, not only the
                        // configured one, so the handler can fire for other databases beside it.
                        dbWatcher.Filter = "*.mdb";
                        dbWatcher.IncludeSubdirectories = false;
                        dbWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                        dbWatcher.Changed += new FileSystemEventHandler(owner.OnEasyWareDBChanged);
                        dbWatcher.Created += new FileSystemEventHandler(owner.OnEasyWareDBChanged);
                        dbWatcher.Deleted += new FileSystemEventHandler(owner.OnEasyWareDBChanged);
                        dbWatcher.EnableRaisingEvents = true;
                        log.LogMessage("Enable monitor for database " + prefs.dbLocation);

                        // Events are already enabled here. Touching the write time of a file that
                        // changed since the last recorded check therefore lets the watcher report
                        // it as a Changed event.
                        if (cmp > 0)
                        {
                            log.LogMessage("DB Timestamp is " + dt + ", last check is: " + modDate);
                            File.SetLastWriteTime(prefs.dbLocation, DateTime.Now);
                        }
                    }
                    else
                    {
                        // Ignore(false) leaves the watcher configured, so only raising events
                        // needs switching back on.
                        log.LogMessage("Re-enable monitor for file: " + prefs.dbLocation);
                        dbWatcher.EnableRaisingEvents = true;
                    }

                    owner.UpdateIcon();
                }
                catch(Exception ex)
                {
                    log.LogMessage("Error while monitoring file " + prefs.dbLocation + " : " + ex.ToString());
                    MessageBox.Show("Error while monitoring file " + prefs.dbLocation + " : " + ex.Message);
                }
            }
            else
            {
                // Reached when dbLocation is null or the file is missing. No watcher is created,
                // but the icon is still refreshed.
                log.LogMessage("Error monitoring EasyWare.mdb: file '" + prefs.dbLocation + "' does not exist");
                owner.UpdateIcon();
            }
        }

        /// <summary>
        /// With deleteMonitor true the watcher is disposed, so the next Watch creates a fresh one.
        /// With false it is only paused. Nothing happens when no watcher exists yet.
        /// </summary>
        public void Ignore(bool deleteMonitor)
        {
            if (dbWatcher != null)
            {
                try
                {
                    log.LogMessage("Disable monitor for directory: " + dbWatcher.Path);
                    dbWatcher.EnableRaisingEvents = false;

                    if(deleteMonitor)
                    {
                       dbWatcher.Dispose();
                       dbWatcher = null;
                    }
                }
                catch (Exception e)
                {
                    log.LogMessage("Error disabling monitor: " + e.ToString());
                }
            }
        }
    }
}
