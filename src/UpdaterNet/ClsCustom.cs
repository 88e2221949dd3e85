namespace PELBETOR.UpdaterNet
{
    using PELBETOR.Gas;
    using System;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Khởi động và tự cập nhật chương trình
    /// </summary>
    public static class ClsCustom
    {
        /// <summary>
        /// Chương trình đã chạy: báo cho người dùng, không mở gì thêm
        /// </summary>
        public static void StartActiveUser(string mabvbh)
        {
            MessageBox.Show(CommonMethod.ToTFormat("Chương trình {0} đang chạy cho đơn vị {1}.", CommonVar.NameExeRunning, mabvbh),
                "PELBETOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Kiểm tra cập nhật lúc khởi động và sau mỗi minutes phút, theo timer sống cùng frmMain
        /// </summary>
        public static void StartCustom(string mabvbh, bool isShowMessage, Form frmMain, int minutes, bool isRestart)
        {
            var timer = new Timer() { Interval = 1000 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                timer.Interval = minutes * 60 * 1000;
                try
                {
                    if (UpdateFiles())
                    {
                        if (isShowMessage) MessageBox.Show(CommonMethod.ToTFormat("Đã cập nhật phiên bản mới cho đơn vị {0}.", mabvbh), "PELBETOR");
                        if (isRestart)
                        {
                            Application.Restart();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CommonMethod.LogException(ex, mabvbh);
                }
                timer.Start();
            };
            frmMain.Disposed += (sender, e) => timer.Dispose();
            timer.Start();
        }

        /// <summary>
        /// Ghi đè các file của chương trình có md5 khác với bản trong CSDL app
        /// </summary>
        /// <returns>Có file được thay hay không</returns>
        static bool UpdateFiles()
        {
            var pathExe = CommonMethod.CombinePath(CommonVar.PathDirExeRunning, CommonVar.NameExeRunning);
            var dbApp = new CommonPgDbApp(pathExe);
            var isUpdated = false;
            dbApp.ListFile.ForEach(x =>
            {
                var pathFile = CommonMethod.CombinePath(CommonVar.PathDirExeRunning, x.name);
                if (CommonMethod.EqualsIgnoreCase(x.md5checksum, CommonMethod.GetMD5Checksum(pathFile))) return;
                var pathTemp = CommonMethod.CombinePath(Path.GetTempPath(), "PELBETOR", "Update", CommonVar.NameExeRunning, x.name);
                CommonMethod.CreateDirAndWarnForce(CommonMethod.GetDirectoryName(pathTemp));
                File.WriteAllBytes(pathTemp, dbApp.GetLargeObjectAppDb(Convert.ToInt32(x.noid)));
                isUpdated |= CommonMethod.FileCopyToTryOverwrite(pathTemp, pathFile, 3, 1);
            });
            return isUpdated;
        }
    }
}
