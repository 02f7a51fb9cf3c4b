// Stand-in for SMO's Backup: copies the stand-in database file (see StandInStore) into the file
// device and reports the percent done.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum BackupActionType
    {
        Database
    }

    public enum DeviceType
    {
        File
    }

    public class PercentCompleteEventArgs : EventArgs
    {
        public PercentCompleteEventArgs(int pPercent)
        {
            Percent = pPercent;
        }

        public int Percent { get; private set; }
    }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    /// <summary>
    /// The files a backup writes to.
    /// </summary>
    public class BackupDeviceList : List<string>
    {
        public void AddDevice(string pName, DeviceType pDeviceType)
        {
            Add(pName);
        }
    }

    /// <summary>
    /// A full backup of one database into its devices.
    /// </summary>
    public class Backup
    {
        public Backup()
        {
            Devices = new BackupDeviceList();
        }

        public event PercentCompleteEventHandler PercentComplete;

        public BackupActionType Action { get; set; }

        public string Database { get; set; }

        public BackupDeviceList Devices { get; private set; }

        public bool Incremental { get; set; }

        public bool Initialize { get; set; }

        public int PercentCompleteNotification { get; set; }

        /// <summary>
        /// Copies the database into each device, raising PercentComplete every
        /// PercentCompleteNotification percent up to 100; a missing database throws.
        /// </summary>
        public void SqlBackup(Server pServer)
        {
            if (!pServer.Databases.Contains(Database))
            {
                throw new InvalidOperationException(string.Format("Backup failed: database '{0}' does not exist.", Database));
            }

            byte[] content = File.ReadAllBytes(StandInStore.DatabaseFile(pServer.InstanceFolder, Database));
            int step = PercentCompleteNotification > 0 ? PercentCompleteNotification : 100;

            foreach (string device in Devices)
            {
                using (var target = new FileStream(device, FileMode.Create))
                {
                    int written = 0;

                    for (int percent = 0; percent < 100;)
                    {
                        percent = Math.Min(percent + step, 100);
                        int end = (int)((long)content.Length * percent / 100);
                        target.Write(content, written, end - written);
                        written = end;

                        if (PercentComplete != null)
                        {
                            PercentComplete(this, new PercentCompleteEventArgs(percent));
                        }
                    }
                }
            }
        }
    }
}
