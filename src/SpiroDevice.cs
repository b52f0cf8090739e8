namespace LanroFen
{
    public class SpiroDevice
    {
        public int deviceId;
        public bool includeInUpload;
        public string lastUploadDate;
        public int maxTestUploaded;
    }
}
