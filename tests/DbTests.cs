/*
 * Integration tests that drive ClsSqlHelper, ClsFile, ClsCNmaster and the update form through
 * SqlClient against a TdsServer that answers from a SQLite file. DbFixture is built once for the
 * class. It points ClsPub.AppPath at a temp folder, writes HXErp.ini with the server's port and
 * UpDatePrj.ini naming the update table, and creates the tables from HX_Update.sql. Each test gets
 * a new DbTests instance, while the database file, the ini files and ClsPub's static fields carry
 * over between tests.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using SqlServer;
using Xunit;

namespace HX_Update.Tests
{
    /// <summary>
    /// 启动 SQL Server 替身，建表，在临时的 AppPath 里写好 HXErp.ini
    /// </summary>
    public class DbFixture
    {
        public string sDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DbFixture()
        {
            ClsPub.AppPath = Path.Combine(sDir, "app");
            Directory.CreateDirectory(ClsPub.AppPath);
            // Port 0 lets the system pick a free port; Port is read only after Start because the
            // listener's port is assigned when it starts.
            TdsServer oServer = new TdsServer(0, Path.Combine(sDir, "hx.db"));
            oServer.Start();
            File.WriteAllText(Path.Combine(ClsPub.AppPath, "HXErp.ini"), "[Erp]\nServer=127.0.0.1," + oServer.Port + "\nDataBase=master\nUserName=sa\nPassWord=sa\n");
            File.WriteAllText(Path.Combine(ClsPub.AppPath, "UpDatePrj.ini"), "[UpDateCounts]\nsTableName=HX_UPdate\n");
            // The schema script runs only after both ini files exist, and it is read from the test
            // output folder.
            new ClsSqlHelper().RunProc(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HX_Update.sql")));
        }
    }

    public class DbTests : IClassFixture<DbFixture>
    {
        private ClsSqlHelper oSql = new ClsSqlHelper();
        /// <summary>
        /// Built from AppPath, which is already set: xUnit creates the fixture before the test
        /// instance that receives it.
        /// </summary>
        private string sPrj = ClsPub.AppPath + "\\UpDatePrj.ini";

        public DbTests(DbFixture oFixture)
        {
            // All tests share one database file, so each starts from an empty update table.
            oSql.RunProc("delete from HX_UPdate");
        }

        private void AddFile(int iItemID, string sNumber, string sName, byte[] bFile)
        {
            oSql.RunProcReturn("insert into HX_UPdate (FItemID, FNumber, FName, FFile) values (@FItemID, @FNumber, @FName, @FFile)", new SqlParameter[]
            {
                oSql.MakeInParam("@FItemID", SqlDbType.Int, 0, iItemID),
                oSql.MakeInParam("@FNumber", SqlDbType.NVarChar, 50, sNumber),
                oSql.MakeInParam("@FName", SqlDbType.NVarChar, 255, sName),
                oSql.MakeInParam("@FFile", SqlDbType.VarBinary, 0, bFile)
            }, "HX_UPdate");
        }

        /// <summary>
        /// 运行更新窗体直到它自己关闭，返回提示文字
        /// </summary>
        private string RunForm(out int iProgress)
        {
            // The controls are looked up by name before the form runs because Application.Run
            // blocks until the form closes itself; they are read afterwards.
            Form1 oForm = new Form1();
            Control oLabel = oForm.Controls["lblUpdateTxet"];
            ProgressBar oBar = (ProgressBar)oForm.Controls["pb1"];
            Application.Run(oForm);
            Assert.True(oForm.IsDisposed);
            iProgress = oBar.Value;
            return oLabel.Text;
        }

        [Fact]
        public void UpdateWritesTheFilesInsideAppPath()
        {
            AddFile(1, "20261213", "a.txt", new byte[] { 1, 2, 3 });
            AddFile(2, "20261214", "b.dll", new byte[] { 4, 5 });
            // This name climbs out of AppPath. The test expects no x.txt in the parent folder, yet
            // the progress bar still reaches 3.
            AddFile(3, "20261215", "..\\x.txt", new byte[] { 6 });
            ClsIni.WriteIni("UpDateCounts", "LastUpdateID", "0", sPrj);
            int iProgress;

            Assert.Equal("更新完毕,请重新登陆系统！", RunForm(out iProgress));
            Assert.Equal(3, iProgress);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(ClsPub.AppPath, "a.txt")));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(ClsPub.AppPath, "b.dll")));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ClsPub.AppPath), "x.txt"));
            // The expected LastUpdateID is the FNumber of the first row, 20261213, not the
            // highest.
            Assert.Equal("20261213", ClsIni.ReadIni("UpDateCounts", "LastUpdateID", sPrj));
        }

        [Fact]
        public void EmptyTableReportsAFailedUpdate()
        {
            // With no rows the form is expected to report failure, write no file and leave
            // LastUpdateID at 7.
            ClsIni.WriteIni("UpDateCounts", "LastUpdateID", "7", sPrj);
            int iFiles = Directory.GetFiles(ClsPub.AppPath).Length;
            int iProgress;

            Assert.Equal("更新失败，请联系管理员！", RunForm(out iProgress));
            Assert.Equal(iFiles, Directory.GetFiles(ClsPub.AppPath).Length);
            Assert.Equal("7", ClsIni.ReadIni("UpDateCounts", "LastUpdateID", sPrj));
        }

        [Fact]
        public void GetDataBaseLooksUpTheAccount()
        {
            oSql.RunProc("delete from hdsystem_databases");
            oSql.RunProcReturn("insert into hdsystem_databases (number, databasesname) values (@number, @databasesname)", new SqlParameter[]
            {
                oSql.MakeInParam("@number", SqlDbType.NVarChar, 0, "001"),
                oSql.MakeInParam("@databasesname", SqlDbType.NVarChar, 0, "HX_001")
            }, "hdsystem_databases");

            // The test expects the argument to be split at the hyphen into number 001 and name
            // 总公司, both stored in ClsPub; a number with no row gives an empty string.
            Assert.Equal("HX_001", new ClsCNmaster().GetDataBase("001-总公司"));
            Assert.Equal("001", ClsPub.AccNumber);
            Assert.Equal("总公司", ClsPub.AccName);
            Assert.Equal("", new ClsCNmaster().GetDataBase("002-分公司"));
        }

        [Fact]
        public void RunSql()
        {
            AddFile(5, "20261216", "c.txt", null);
            string sErr = "";
            using (ClsSqlHelper oHelper = new ClsSqlHelper())
            {
                DataSet ds = oHelper.RunProcReturn("select FName from HX_UPdate where FItemID=@FItemID", new SqlParameter[] { oHelper.MakeInParam("@FItemID", SqlDbType.Int, 0, 5) }, "HX_UPdate");
                Assert.Equal("c.txt", ds.Tables["HX_UPdate"].Rows[0]["FName"]);
                // With a ref error string, RunProc is expected to fill it and still throw, while
                // RunProcReturn fills it and returns null.
                Assert.Throws<SqlException>(() => oHelper.RunProc("delete from HX_Missing", ref sErr));
                Assert.Contains("HX_Missing", sErr);
                sErr = "";
                Assert.Null(oHelper.RunProcReturn("select * from HX_Missing", "HX_Missing", ref sErr));
                Assert.Contains("HX_Missing", sErr);
                SqlDataReader re = oHelper.RunReader("select FItemID, FFile from HX_UPdate", "HX_UPdate", ref sErr);
                Assert.True(re.Read());
                // GetInt64 is used because the server sends every integer column as 8 bytes.
                Assert.Equal(5L, re.GetInt64(0));
                Assert.True(re.IsDBNull(1));
                re.Close();
                oHelper.CnClose();
                // After CnClose, CheckOpen is expected to reopen the connection and return true;
                // an empty server name makes it throw.
                Assert.True(oHelper.CheckOpen());
                oHelper.sServer = "";
                Assert.Equal("错误的服务器名!", Assert.Throws<Exception>(() => oHelper.CheckOpen()).Message);
            }
        }

        [Fact]
        public void RollBackDropsAndCommitKeepsAnInsert()
        {
            // AddFile goes through the same oSql that began the transaction, so the rollback is
            // expected to drop its insert.
            oSql.BeginTran();
            AddFile(6, "20261217", "d.txt", null);
            oSql.RollBack();
            Assert.Equal(0, oSql.RunProcReturn("select * from HX_UPdate", "HX_UPdate").Tables[0].Rows.Count);

            oSql.BeginTran();
            AddFile(6, "20261217", "d.txt", null);
            oSql.Commit();
            Assert.Equal(1, oSql.RunProcReturn("select * from HX_UPdate", "HX_UPdate").Tables[0].Rows.Count);
        }

        [Fact]
        public void StoredFileIsReadBack()
        {
            // 9000 bytes exceed the 4096-byte packets, so the value crosses several TDS packets in
            // each direction; seed 1 keeps the data the same on every run.
            byte[] bFile = new byte[9000];
            new Random(1).NextBytes(bFile);
            AddFile(7, "20261218", "e.bin", null);
            string sErr = "";
            string sFileName = Path.Combine(ClsPub.AppPath, "e.bin");

            Assert.True(oSql.CreateCommand("update HX_UPdate set FFile=@FileList", bFile, ref sErr), sErr);
            // The connection is rebuilt from oSql's settings. The unfiltered query and update hit
            // only the row this test inserted, because the constructor cleared the table.
            new ClsFile(oSql.sServer, "master", oSql.sUser, oSql.sPassword).Get_File("select FFile from HX_UPdate", "FFile", sFileName);
            Assert.Equal(bFile, File.ReadAllBytes(sFileName));
        }
    }
}
