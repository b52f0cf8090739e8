/*
 * Plain record of one device's export: highest test id, record count and time.
 */
using System;

namespace LanroFen
{
    public class ExportDeviceResults
    {
        public int maxTestId;
        public int numRecords;
        public int deviceId;
        public DateTime exportedAt;
    }
}
