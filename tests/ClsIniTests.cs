/*
 * Checks ClsIni on a fresh ini file in a random temp folder. A read is expected to give the
 * not-found text before any write, section and key names are expected to match regardless of case,
 * and a differently cased write is expected to replace the existing key.
 */
using System.IO;
using Xunit;

namespace HX_Update.Tests
{
    public class ClsIniTests
    {
        /// <summary>
        /// 写入后读出，键名不分大小写；没有的键返回"没有找到！"
        /// </summary>
        [Fact]
        public void WriteThenRead()
        {
            string sDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sDir);
            string sFile = sDir + "\\UpDatePrj.ini";

            Assert.Equal("没有找到！", ClsIni.ReadIni("UpDateCounts", "LastUpdateID", sFile));
            ClsIni.WriteIni("UpDateCounts", "sTableName", "HX_UPdate", sFile);
            ClsIni.WriteIni("UpDateCounts", "LastUpdateID", "1", sFile);
            ClsIni.WriteIni("updatecounts", "LASTUPDATEID", "更新2", sFile);

            Assert.Equal("更新2", ClsIni.ReadIni("UpDateCounts", "LastUpdateID", sFile));
            Assert.Equal("HX_UPdate", ClsIni.ReadIni("UPDATECOUNTS", "stablename", sFile));
            Assert.Equal("没有找到！", ClsIni.ReadIni("Erp", "Server", sFile));
            // Three lines are one section header and two keys, so the rewrite did not add a second
            // LastUpdateID.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(sDir, "UpDatePrj.ini")).Length);
            Directory.Delete(sDir, true);
        }
    }
}
