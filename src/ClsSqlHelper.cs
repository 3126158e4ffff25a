/*
 * Wraps one SqlConnection per instance, built from four public settings that the constructor fills
 * from HXErp.ini. Every execute method calls CnOpen, which validates the settings, creates the
 * connection on first use, opens it if closed and leaves it open afterwards. CnClose closes the
 * connection and Dispose releases it. BeginTran stores a transaction in MainTran, every command
 * attaches MainTran so it enlists, and Commit or RollBack end it and close the connection.
 * Overloads report errors either by throwing or by filling a ref sErr string.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace HX_Update
{
    public class ClsSqlHelper : IDisposable
    {
        /// <summary>
        /// Created lazily by CnOpen and reused across calls; changing the settings after the first
        /// open has no effect until CnDispose nulls this field.
        /// </summary>
        private SqlConnection MainCn = null;
        /// <summary>
        /// Stays null until BeginTran; commands assign it as their Transaction, and null means they
        /// run outside any transaction.
        /// </summary>
        private SqlTransaction MainTran = null;

        /// <summary>
        /// Derived classes overwrite these after the base constructor runs, and CnOpen reads them
        /// only when it builds a new connection.
        /// </summary>
        public string sServer;
        public string sDataBase;
        public string sUser;
        public string sPassword;

        /// <summary>
        /// 开始事务
        /// </summary>
        public void BeginTran()
        {
            // CnOpen either returns true or throws, so a bad setting or failed open propagates out
            // of BeginTran as an exception.
            if (!CnOpen()) return;
            MainTran = MainCn.BeginTransaction();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // Requires a prior BeginTran. Closing afterwards means the next command reopens the
            // same connection object through CnOpen.
            MainTran.Commit();
            CnClose();
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public void RollBack()
        {
            MainTran.Rollback();
            CnClose();
        }
        /// <summary>
        /// 构造方法
        /// </summary>
        public ClsSqlHelper()
        {
            // ClsPub.AppPath must already be set, as Program.Main does. A missing key yields the
            // fallback text, which CnOpen and CheckOpen reject for server and database but not for
            // user or password.
            sServer = ClsIni.ReadIni("Erp", "Server", ClsPub.AppPath + "\\HXErp.ini");
            sDataBase = ClsIni.ReadIni("Erp", "DataBase", ClsPub.AppPath + "\\HXErp.ini");
            sUser = ClsIni.ReadIni("Erp", "UserName", ClsPub.AppPath + "\\HXErp.ini");
            sPassword = ClsIni.ReadIni("Erp", "PassWord", ClsPub.AppPath + "\\HXErp.ini");

        }
        /// <summary>
        /// 检测数据库连接状态
        /// </summary>
        public bool CheckOpen()
        {
            SqlConnection Cn;
            if ((sServer == "") || (sServer == "没有找到！"))
                throw new Exception("错误的服务器名!");
            if ((sDataBase == "") || (sDataBase == "没有找到！"))
                throw new Exception("错误的数据库名!");
            
            // Connects to master rather than sDataBase, so this only proves the server and
            // credentials, yet sDataBase must still pass the check above. It uses its own
            // connection and leaves MainCn untouched.
            Cn = new SqlConnection("Data Source=" + sServer + ";DataBase=master" + ";User ID=" + sUser + ";PWD=" + sPassword + " ");
            try
            {
                Cn.Open();
                Cn.Close();
                return true;
            }
            catch (Exception e)
            {
                // The server and database names are appended to the driver message so a failure
                // shows which settings were used.
                throw new Exception(e.Message + "," + sServer + "," + sDataBase);
            }
        }

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        private bool CnOpen()
        {
            if ((sServer == "") || (sServer == "没有找到！"))
                throw new Exception("错误的服务器名!");
            if ((sDataBase == "") || (sDataBase == "没有找到！"))
                throw new Exception("错误的数据库名!");

            if (MainCn == null) MainCn = new SqlConnection("Data Source=" + sServer + ";DataBase=" + sDataBase + ";User ID=" + sUser + ";PWD=" + sPassword + " ");
            // Any state other than Closed returns true without reopening.
            if (MainCn.State == ConnectionState.Closed)
                try
                {
                    MainCn.Open();
                    return true;
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message + "," + sServer + "," + sDataBase);
                }
            else
                return true;
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void CnClose()
        {
            if (MainCn != null)
                MainCn.Close();
        }

        /// <summary>
        /// 释放连接
        /// </summary>
        public void CnDispose()
        {
            if (MainCn != null)
            {
                // Nulling the field makes the next CnOpen build a fresh connection from the
                // current settings.
                MainCn.Dispose();
                MainCn = null;
            }
        }

        /// <summary>
        /// 制作输入参数
        /// </summary>
        /// <param name="ParamName">参数名称</param>
        /// <param name="DbType">参数类型</param>
        /// <param name="Size">长度</param>
        /// <param name="Value">参数值</param>
        /// <returns>新参数对象</returns>
        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, Object Value)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }

        /// <summary>
        /// 制作参数
        /// </summary>
        /// <param name="ParamName">参数名称</param>
        /// <param name="DbType">参数类型</param>
        /// <param name="Size">长度</param>
        /// <param name="Direction">数据方向</param>
        /// <param name="Value">参数值</param>
        /// <returns>新参数对象</returns>
        private SqlParameter MakeParam(string ParamName, SqlDbType DbType, Int32 Size, ParameterDirection Direction, Object Value)
        {
            SqlParameter Param;
            // A Size of zero or less omits the length and lets the provider infer it; GetDataBase
            // passes 0 for its NVarChar parameter.
            if (Size > 0)
                Param = new SqlParameter(ParamName, DbType, Size);
            else
                Param = new SqlParameter(ParamName, DbType);

            Param.Direction = Direction;
            // Only an Output parameter with a null value keeps Value unset; every other
            // combination assigns Value, null included.
            if (!(Direction == ParameterDirection.Output && Value == null))
                Param.Value = Value;
            return Param;
        }

        /// <summary>
        /// 通过命令执行命令
        /// </summary>
        /// <param name="procName">命令名称</param>

        public void RunProc(string procName)
        {
            // The text runs as a plain SQL command without parameters, inside MainTran if one is
            // active, and the connection stays open afterwards.
            if (!CnOpen())
            {
                return;
            }
            try
            {
                SqlCommand cmd = new SqlCommand(procName, MainCn);
                cmd.Transaction = MainTran;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// The message is written to sErr before rethrowing, so the caller gets both the text and
        /// the exception.
        /// </summary>
        public void RunProc(string procName, ref string sErr)
        {
            if (!CnOpen())
            {
                sErr = "连接数据库失败！";
                return;
            }
            try
            {
                SqlCommand cmd = new SqlCommand(procName, MainCn);
                cmd.Transaction = MainTran;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sErr = ex.Message;
                throw ex;
            }
        }
        /// <summary>
        /// 运行存储命令
        /// </summary>
        /// <param name="procName">命令名称</param>
        /// <param name="prams">参数集</param>
        /// <param name="tbName">表名</param>
        /// <returns></returns>
        public DataSet RunProcReturn(string procName, SqlParameter[] prams, string tbName)
        {
            // Fill names the new table tbName, so callers can use that name or Tables[0].
            SqlDataAdapter adapter = CreateDataAdaper(procName, prams);
            if (adapter == null) return null;
            DataSet ds = new DataSet();
            try
            {
                adapter.Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }

        /// <summary>
        /// 运行存储命令
        /// </summary>
        /// <param name="procName">命令名称</param>
        /// <param name="tbName">表名</param>
        /// <returns></returns>
        public DataSet RunProcReturn(string procName, string tbName)
        {
            SqlDataAdapter adapter = CreateDataAdaper(procName, null);
            DataSet ds = new DataSet();
            try
            {
                adapter.Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 运行存储命令
        /// </summary>
        /// <param name="procName">命令名称</param>
        /// <param name="tbName">表名</param>
        /// <returns></returns>
        public DataSet RunProcReturn(string procName, string tbName, ref string sErr)
        {
            // Only Fill errors become sErr plus a null return; a failure inside CnOpen is raised
            // before the try block and still throws.
            SqlDataAdapter adapter = CreateDataAdaper(procName, null);
            DataSet ds = new DataSet();
            try
            {
                adapter.Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                sErr = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 创建数据适配器
        /// </summary>
        /// <param name="procName">命令名称</param>
        /// <param name="prams">参数集</param>
        /// <returns>数据适配器</returns>
        private SqlDataAdapter CreateDataAdaper(string procName, SqlParameter[] prams)
        {
            if (CnOpen())
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter(procName, MainCn);
                dataAdapter.SelectCommand.CommandType = CommandType.Text;
                // Queries may run up to 120 seconds before timing out.
                dataAdapter.SelectCommand.CommandTimeout = 120;
                dataAdapter.SelectCommand.Transaction = MainTran;


                if (prams != null)
                {
                    foreach (SqlParameter parameter in prams)
                        dataAdapter.SelectCommand.Parameters.Add(parameter);
                }
                // The caller's SqlParameter objects now belong to this command's collection, and
                // ADO.NET rejects adding the same object to a second command's collection.
                dataAdapter.SelectCommand.Parameters.Add(
                    new SqlParameter("ReturnValue",
                    SqlDbType.Int,
                    4,
                    ParameterDirection.ReturnValue,
                    false,
                    0,
                    0,
                    string.Empty,
                    DataRowVersion.Default,
                    null));

                return dataAdapter;
            }
            else
            {
                return null;
            }
        }


        /*创建执行SQL语句的命令*/

        private SqlCommand CreateCommand(string procName, SqlParameter[] prams)
        {

            bool b = CnOpen();
            if (b)
            {

                SqlCommand cmd;
                cmd = new SqlCommand(procName, MainCn);
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = MainTran;


                if (prams != null)
                {
                    foreach (SqlParameter parameter in prams)
                        cmd.Parameters.Add(parameter);
                }
                cmd.Parameters.Add(
                    new SqlParameter("ReturnValue",
                    SqlDbType.Int,
                    4,
                    ParameterDirection.ReturnValue,
                    false,
                    0,
                    0,
                    string.Empty,
                    DataRowVersion.Default,
                    null));

                return cmd;
            }
            else return null;
        }


        public Boolean CreateCommand(string procName, byte[] FileList, ref string sErr)
        {
            try
            {
                bool b = CnOpen();
                if (b)
                {

                    SqlCommand cmd;
                    cmd = new SqlCommand(procName, MainCn);
                    cmd.Transaction = MainTran;

                    cmd.Parameters.AddWithValue("@FileList", FileList);

                    cmd.ExecuteNonQuery();
                    return true;
                }
                else
                {
                    sErr = "连接失败！";
                    return false;
                }

            }
            catch (Exception e)
            {
                sErr = e.Message;
                return false;
            }
        }
        //返回一个流
        public System.Data.SqlClient.SqlDataReader RunReader(String sSQL, string tbName, ref string sErr)
        {
            // The returned reader keeps MainCn busy; the caller must close it before running
            // another command on this instance.
            if (!CnOpen())
            {
                sErr = "连接数据库失败！";
                return null;
            }
            else
            {
                try
                {
                    SqlCommand cmd = new SqlCommand(sSQL, MainCn);
                    cmd.Transaction = MainTran;
                    SqlDataReader re = cmd.ExecuteReader();
                    return re;
                }
                catch (Exception e)
                {
                    sErr = e.Message;
                    return null;
                }
            }
        }

        #region IDisposable 成员

        public void Dispose()
        {
            CnDispose();
        }

        #endregion
    }
}
