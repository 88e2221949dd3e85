namespace PELBETOR.Common
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Các hàm hệ thống dùng chung khi khởi động chương trình
    /// </summary>
    public static class CommonSystem
    {
        /// <summary>
        /// Mã đơn vị (bệnh viện) truyền cho các hàm khởi động
        /// </summary>
        public static string mabvbh = "01";

        /// <summary>
        /// Thiết lập mặc định Windows Forms
        /// </summary>
        public static void SetDefaultWindowForms()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Chương trình đã chạy rồi (có tiến trình khác cùng tên)
        /// </summary>
        public static bool RunCheckActiveUser()
        {
            var current = Process.GetCurrentProcess();
            var nameExe = current.ProcessName + ".exe";
            return Process.GetProcesses().Where(x => x.Id != current.Id).Any(x =>
            {
                try
                {
                    //Dưới Mono các tiến trình khác mang tên mono: tìm chương trình trong các module đã nạp
                    return x.ProcessName == current.ProcessName
                        || (x.ProcessName.StartsWith("mono") && x.Modules.Cast<ProcessModule>().Any(m => string.Equals(m.ModuleName, nameExe, StringComparison.OrdinalIgnoreCase)));
                }
                catch
                {
                    return false;
                }
            });
        }
    }
}
