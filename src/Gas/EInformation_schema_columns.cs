namespace PELBETOR.Gas
{
    /// <summary>
    /// Dòng của information_schema.columns cần dùng khi kiểm tra cấu trúc bảng
    /// </summary>
    public class EInformation_schema_columns
    {
        public string table_schema { get; set; }
        public string table_name { get; set; }
        public string column_name { get; set; }
    }
}
