/*
 * Updater window that runs its work once, on the first timer tick. It reads a table name from
 * UpDatePrj.ini, defaulting to HX_UPdate, lists all rows of that table through a master-database
 * helper and, for each row, has ClsFile write the stored FFile content to the file named by FName
 * under the app folder, advancing the progress bar. Afterwards it saves the first row's FNumber as
 * LastUpdateID, pauses and closes the form.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using System.IO;

namespace HX_Update
{
    public partial class Form1 : Form
    {
        public ClsFile oFile;
        public string sServer = "";
        public string sDataBase = "";
        public string sUser = "";
        public string sPassword = "";
        /// <summary>
        /// This field initializer runs before the constructor body and reads HXErp.ini, so
        /// ClsPub.AppPath must be set before Form1 is created.
        /// </summary>
        private ClsCNmaster oCn = new ClsCNmaster();
        public Form1()
        {
            InitializeComponent();

            sServer = ClsIni.ReadIni("Erp", "Server", ClsPub.AppPath + "\\HXErp.ini");
            sDataBase = "master";
            sUser = ClsIni.ReadIni("Erp", "UserName", ClsPub.AppPath + "\\HXErp.ini");
            sPassword = ClsIni.ReadIni("Erp", "PassWord", ClsPub.AppPath + "\\HXErp.ini");

            oFile = new ClsFile(sServer, sDataBase, sUser, sPassword);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Disabling the timer first makes the 2000 ms tick run once; the DoEvents calls inside
            // UpDateItem could otherwise dispatch another tick and re-enter.
            timer1.Enabled = false;
            UpDateItem();
            Application.DoEvents();
            // The pause keeps the final message visible, and the window does not respond during
            // the Sleep.
            Thread.Sleep(2000);
            Application.DoEvents();
            this.Close();
        }
        private void UpDateItem()
        {
            DataSet ds = new DataSet();
            long lItemID = 0;
            string sName = "";
            string sNewLastID = "0";
            string sTablename = "";

            sTablename = ClsIni.ReadIni("UpDateCounts", "sTableName", ClsPub.AppPath + "\\UpDatePrj.ini");
            if (sTablename == "没有找到！" || sTablename == "") sTablename = "HX_UPdate";

            ds = oCn.RunProcReturn("select * from " + sTablename + " ", "Hx_Update");

            if (ds == null || ds.Tables[0].Rows.Count == 0)
            {
                lblUpdateTxet.Text = "更新失败，请联系管理员！";
                return;
            }
            else
            {
                // The query has no ORDER BY, so the "first" row is whichever row the server
                // returns first.
                sNewLastID = ClsPub.isStrNull(ds.Tables[0].Rows[0]["FNumber"]);
                // Example: with 3 rows the bar is set to 1, 2 and 3 and ends full at Maximum.
                pb1.Maximum = ds.Tables[0].Rows.Count;
                pb1.Value = 0;
                Application.DoEvents();
                for (int ii = 0; ii <= ds.Tables[0].Rows.Count - 1; ii++)
                {
                    lItemID = ClsPub.isLong(ds.Tables[0].Rows[ii]["FItemID"]);
                    sName = ClsPub.AppPath + "\\" + ClsPub.isStrNull(ds.Tables[0].Rows[ii]["FName"]);

                    lblUpdateTxet.Text = "正在更新...........\\" + ClsPub.isStrNull(ds.Tables[0].Rows[ii]["FName"]);
                    Application.DoEvents();

                    // Rows whose FName resolves outside the app folder are skipped but still
                    // advance the bar; "..\\x.dll", for example, resolves to the parent folder.
                    if (IsUnderAppPath(sName))
                        this.UpDateExe(lItemID, sName, sTablename);
                    pb1.Value = ii + 1;
                    Application.DoEvents();
                    Thread.Sleep(200);
                }
                Application.DoEvents();
                // LastUpdateID is written after the loop even when some rows were skipped.
                lblUpdateTxet.Text = "更新完毕,请重新登陆系统！";
                Application.DoEvents();
                //修改文件中的记录
                ClsIni.WriteIni("UpDateCounts", "LastUpdateID", sNewLastID, ClsPub.AppPath + "\\UpDatePrj.ini");
            }
        }

        private static bool IsUnderAppPath(string sPath)
        {
            // The trailing separator stops a sibling such as "C:\\AppOther\\x" from matching base
            // "C:\\App\\". GetFullPath resolves ".." segments before the comparison.
            string sBase = Path.GetFullPath(ClsPub.AppPath + "\\");
            string sFull = Path.GetFullPath(sPath);
            return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        private void UpDateExe(long lItemID, string sFileName, string sTablename)
        {
            // Only a row whose FFile is non-null is selected, and the numeric id is inserted as
            // text.
            oFile.Get_File("select FFile from " + sTablename + " Where FItemID=" + lItemID.ToString() + " and FFile is not null ", "FFile", sFileName);
        }
    }
}
