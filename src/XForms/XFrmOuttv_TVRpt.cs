/*
 * The form shows the queue numbers currently served at each counter of one unit, read from
 * public.outtv into a large-font, read-only grid. The Load event reads the rows once and then
 * starts a five-second timer that reads them again on every tick. Each read replaces the grid's
 * data source; a failed read is logged and leaves the previous rows on screen. The timer is
 * disposed together with the form.
 */
namespace PELBETOR.XForms.HosPrinter.Inputs
{
    using PELBETOR.Gas;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Màn hình TV: số thứ tự đang phục vụ tại các quầy của đơn vị (bảng public.outtv)
    /// </summary>
    public class XFrmOuttv_TVRpt : Form
    {
        readonly string mabvbh;
        readonly DataGridView grdOuttv;
        readonly Timer timerReload;
        CommonTblExe commonTblExe;

        public XFrmOuttv_TVRpt(string mabvbh)
        {
            // A null unit code becomes "", so the query then matches only rows whose mabvbh is
            // empty.
            this.mabvbh = (mabvbh ?? "").Trim();
            this.Text = "Màn hình gọi số";
            this.grdOuttv = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 72
            };
            // Row and header heights of 72 leave room for the 36-point bold font, which the
            // headers share with the cells.
            this.grdOuttv.RowTemplate.Height = 72;
            this.grdOuttv.DefaultCellStyle.Font = new Font(FontFamily.GenericSansSerif, 36, FontStyle.Bold);
            this.grdOuttv.ColumnHeadersDefaultCellStyle.Font = this.grdOuttv.DefaultCellStyle.Font;
            this.Controls.Add(grdOuttv);
            this.timerReload = new Timer() { Interval = 5000 };
            // The WinForms Timer ticks on the UI thread, so LoadOuttv can set DataSource directly.
            this.timerReload.Tick += (sender, e) => LoadOuttv();
            this.Load += (sender, e) =>
            {
                LoadOuttv();
                timerReload.Start();
            };
            this.Disposed += (sender, e) => timerReload.Dispose();
        }

        /// <summary>
        /// Đọc các dòng outtv của đơn vị từ CSDL chính; lỗi thì ghi log, lưới giữ dữ liệu cũ
        /// </summary>
        void LoadOuttv()
        {
            try
            {
                // The connection helper is built on first use and reused; if its constructor
                // throws, the field stays null and the next tick tries again.
                if (commonTblExe == null) commonTblExe = new CommonTblExe(CommonMethod.CombinePath(CommonVar.PathDirExeRunning, CommonVar.NameExeRunning));
                var sSQL = "";
                sSQL += " SELECT quay AS \"Quầy\", stt AS \"Số thứ tự\" FROM public.outtv ";
                // ToTPgVar quotes the unit code as a literal, so 01 becomes '01' in the WHERE
                // clause.
                sSQL += CommonMethod.ToTFormat(" WHERE mabvbh = {0} ", CommonMethod.ToTPgVar(mabvbh));
                sSQL += " ORDER BY quay; ";
                // The column aliases become the grid's headers when DataSource is replaced.
                grdOuttv.DataSource = commonTblExe.GetDataTable(sSQL, v_PGDatabase.MainDb);
            }
            catch (Exception ex)
            {
                CommonMethod.LogException(ex, mabvbh);
            }
        }
    }
}
