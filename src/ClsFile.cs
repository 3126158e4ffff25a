/*
 * Runs a query with the connection settings inherited from ClsSqlHelper and saves a binary column
 * of the first result row as a file; the constructor fills the four connection fields that
 * Get_File's query uses.
 */
using System.Data;
using System.IO;

namespace HX_Update
{
    public class ClsFile : ClsSqlHelper
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        public ClsFile(string sServer, string sDataBase, string sUser, string sPassword)
        {
            this.sServer = sServer;
            this.sDataBase = sDataBase;
            this.sUser = sUser;
            this.sPassword = sPassword;
        }

        /// <summary>
        /// 把查询结果第一行的文件字段写入文件
        /// </summary>
        /// <param name="sSQL">查询语句</param>
        /// <param name="sField">文件字段</param>
        /// <param name="sFileName">文件名</param>
        public void Get_File(string sSQL, string sField, string sFileName)
        {
            DataSet ds = RunProcReturn(sSQL, "File");
            CnClose();
            // With no rows nothing is written and any existing file is left as it was.
            if (ds.Tables[0].Rows.Count == 0)
                return;
            // Only the first row counts, WriteAllBytes replaces an existing file, and a NULL field
            // fails the byte[] cast.
            File.WriteAllBytes(sFileName, (byte[])ds.Tables[0].Rows[0][sField]);
        }
    }
}
