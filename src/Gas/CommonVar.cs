namespace PELBETOR.Gas
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Các biến dùng chung của chương trình đang chạy
    /// </summary>
    public static class CommonVar
    {
        /// <summary>
        /// Assembly chương trình đang chạy (dưới Mono Process.MainModule là mono nên lấy EntryAssembly)
        /// </summary>
        static Assembly AssemblyExeRunning { get => Assembly.GetEntryAssembly(); }

        /// <summary>
        /// Tên file chương trình đang chạy
        /// </summary>
        public static string NameExeRunning
        {
            get => AssemblyExeRunning != null ? Path.GetFileName(AssemblyExeRunning.Location) : AppDomain.CurrentDomain.FriendlyName;
        }

        /// <summary>
        /// Thư mục chứa chương trình đang chạy, không có dấu phân cách ở cuối
        /// </summary>
        public static string PathDirExeRunning
        {
            get => (AssemblyExeRunning != null ? Path.GetDirectoryName(AssemblyExeRunning.Location) : AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Phiên bản chương trình đang chạy
        /// </summary>
        public static string VersionExeRunning
        {
            get => AssemblyExeRunning?.GetName().Version?.ToString() ?? "";
        }

        static string urlGas;

        /// <summary>
        /// Địa chỉ thay cho https://script.google.com trong các URL Gas (appSettings "UrlGas"), rỗng thì giữ nguyên
        /// </summary>
        public static string UrlGas
        {
            get => urlGas ?? (urlGas = ConfigurationManager.AppSettings["UrlGas"] ?? "");
            set => urlGas = value;
        }
    }
}
