namespace PELBETOR.Gas
{
    /// <summary>
    /// Thông tin file (hoặc thư mục) trên Google Drive do Gas trả về
    /// </summary>
    public class EGasFile
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string md5checksum { get; set; }
        public string url { get; set; }
    }
}
