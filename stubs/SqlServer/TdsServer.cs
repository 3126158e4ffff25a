// SQL Server 的替身：在 127.0.0.1 上讲 SqlClient 所用的那部分 TDS，
// 把每条语句连同按名绑定的参数交给 SQLite（Mono.Data.Sqlite）执行，结果与错误以 TDS 送回。
// 只为在没有 SQL Server 的机器上运行 HX_Update 与其测试，不属于程序本身。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        private TcpListener oListener;
        private string sDbFile;
        private static long lTranCount = 0;

        /// <summary>
        /// 端口为 0 时取一个空闲端口
        /// </summary>
        public TdsServer(int iPort, string sDbFile)
        {
            oListener = new TcpListener(IPAddress.Loopback, iPort);
            this.sDbFile = sDbFile;
        }

        public int Port
        {
            get { return ((IPEndPoint)oListener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// 开始在后台接受连接
        /// </summary>
        public void Start()
        {
            oListener.Start();
            Thread oThread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient oClient = oListener.AcceptTcpClient();
                    new Thread(() => Serve(oClient)) { IsBackground = true }.Start();
                }
            });
            oThread.IsBackground = true;
            oThread.Start();
        }

        static void Main(string[] args)
        {
            TdsServer oServer = new TdsServer(int.Parse(args[0]), args[1]);
            oServer.Start();
            Console.WriteLine("SqlServer listening on 127.0.0.1," + oServer.Port + ", database " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 一个连接：一个 SQLite 连接，逐条回答消息
        /// </summary>
        private void Serve(TcpClient oClient)
        {
            long lTranID = 0;
            try
            {
                using (oClient)
                using (NetworkStream oStream = oClient.GetStream())
                using (SqliteConnection oCn = new SqliteConnection("Data Source=" + sDbFile))
                {
                    oCn.Open();
                    int iType;
                    byte[] bBody;
                    while ((bBody = ReadMessage(oStream, out iType)) != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(ms);
                        BinaryReader r = new BinaryReader(new MemoryStream(bBody), Encoding.Unicode);
                        if (iType == 0x12)
                        {
                            // 预登录：版本与“不加密”
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (iType == 0x10)
                        {
                            // Any user name and password are accepted and the database named at
                            // login is ignored, because every connection opens the one SQLite file
                            // given to the constructor; SQL Server checks the login and switches
                            // to that database.
                            Token(w, 0xAD, t =>
                            {
                                t.Write((byte)1);
                                t.Write(new byte[] { 0x74, 0, 0, 4 });
                                BVarChar(t, "SqlServer");
                                t.Write(new byte[] { 15, 0, 0, 0 });
                            });
                            Token(w, 0xE3, t =>
                            {
                                t.Write((byte)4);
                                BVarChar(t, "4096");
                                BVarChar(t, "4096");
                            });
                            Token(w, 0xE3, t => t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
                            Done(w, 0, 0);
                        }
                        else if (iType == 0x01)
                        {
                            r.BaseStream.Position = r.ReadInt32();
                            // SQLite runs the batch text, so T-SQL that SQLite does not understand
                            // comes back as an error instead of running as it would on SQL Server.
                            Execute(oCn, Encoding.Unicode.GetString(r.ReadBytes(bBody.Length)), new List<SqliteParameter>(), w);
                        }
                        else if (iType == 0x03)
                        {
                            Rpc(oCn, r, w);
                        }
                        else if (iType == 0x0E)
                        {
                            r.BaseStream.Position = r.ReadInt32();
                            int iRequest = r.ReadUInt16();
                            // Only begin (5) and commit (7) are told apart; any other request, a
                            // savepoint included, rolls back here, unlike SQL Server.
                            string sSql = iRequest == 5 ? "BEGIN" : iRequest == 7 ? "COMMIT" : "ROLLBACK";
                            using (SqliteCommand cmd = new SqliteCommand(sSql, oCn))
                                cmd.ExecuteNonQuery();
                            if (iRequest == 5)
                                lTranID = Interlocked.Increment(ref lTranCount);
                            Token(w, 0xE3, t =>
                            {
                                t.Write((byte)(iRequest == 5 ? 8 : iRequest == 7 ? 9 : 10));
                                if (iRequest != 5)
                                    t.Write((byte)0);
                                t.Write((byte)8);
                                t.Write(lTranID);
                                if (iRequest == 5)
                                    t.Write((byte)0);
                            });
                            Done(w, 0, 0);
                        }
                        Send(oStream, ms.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// sp_executesql：第一个无名参数是语句，其余无名的是声明，有名的按名绑定
        /// </summary>
        private static void Rpc(SqliteConnection oCn, BinaryReader r, BinaryWriter w)
        {
            string sSql = null;
            List<SqliteParameter> lParams = new List<SqliteParameter>();
            try
            {
                r.BaseStream.Position = r.ReadInt32();
                int iNameLen = r.ReadUInt16();
                // The procedure name or ID is skipped, so every RPC is handled as sp_executesql,
                // whereas SQL Server runs the procedure it names.
                r.ReadBytes(iNameLen == 0xFFFF ? 2 : iNameLen * 2);
                r.ReadUInt16();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string sName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    object oValue = ReadValue(r);
                    if (sName != "")
                        lParams.Add(new SqliteParameter(sName, oValue));
                    else if (sSql == null)
                        sSql = (string)oValue;
                }
            }
            catch (Exception ex)
            {
                Error(w, ex.Message);
                return;
            }
            Execute(oCn, sSql, lParams, w);
        }

        /// <summary>
        /// 读一个参数值：int、nvarchar、varbinary（含 max 的 PLP 形式）
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            byte bType = r.ReadByte();
            if (bType == 0x26)
            {
                r.ReadByte();
                byte[] b = r.ReadBytes(r.ReadByte());
                if (b.Length == 0)
                    return DBNull.Value;
                return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
            }
            if (bType != 0xE7 && bType != 0xA5)
                throw new NotSupportedException("参数类型 0x" + bType.ToString("X2") + " 不支持");
            int iMax = r.ReadUInt16();
            if (bType == 0xE7)
                r.ReadBytes(5);
            MemoryStream ms = new MemoryStream();
            if (iMax == 0xFFFF)
            {
                if (r.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                for (uint n = r.ReadUInt32(); n != 0; n = r.ReadUInt32())
                    ms.Write(r.ReadBytes((int)n), 0, (int)n);
            }
            else
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF)
                    return DBNull.Value;
                ms.Write(r.ReadBytes(n), 0, n);
            }
            return bType == 0xE7 ? (object)Encoding.Unicode.GetString(ms.ToArray()) : ms.ToArray();
        }

        /// <summary>
        /// 交给 SQLite 执行，每个结果集送回列、行与 DONE，出错送回 ERROR
        /// </summary>
        private static void Execute(SqliteConnection oCn, string sSql, List<SqliteParameter> lParams, BinaryWriter w)
        {
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sSql, oCn))
                {
                    cmd.Parameters.AddRange(lParams.ToArray());
                    using (SqliteDataReader re = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (re.FieldCount > 0)
                                WriteResult(re, w);
                        } while (re.NextResult());
                        Done(w, 0x10, Math.Max(re.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                Error(w, ex.Message);
            }
        }

        /// <summary>
        /// 列的类型取自其第一个非空值：整数、实数、二进制，其余为文本
        /// </summary>
        private static void WriteResult(SqliteDataReader re, BinaryWriter w)
        {
            int iCols = re.FieldCount;
            List<object[]> lRows = new List<object[]>();
            while (re.Read())
            {
                object[] oValues = new object[iCols];
                re.GetValues(oValues);
                lRows.Add(oValues);
            }
            byte[] bTypes = new byte[iCols];
            w.Write((byte)0x81);
            w.Write((ushort)iCols);
            for (int i = 0; i < iCols; i++)
            {
                object[] oFirst = lRows.Find(o => !(o[i] is DBNull));
                object o1 = oFirst == null ? "" : oFirst[i];
                // Column types come from the values, not the declarations: every integer goes out
                // as an 8-byte intn, dates and GUIDs as nvarchar(max), and an all-NULL column as
                // nvarchar. SQL Server sends each column's declared type.
                bTypes[i] = o1 is byte[] ? (byte)0xA5 : o1 is double || o1 is float || o1 is decimal ? (byte)0x6D : o1 is string || o1 is DateTime || o1 is Guid ? (byte)0xE7 : (byte)0x26;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(bTypes[i]);
                if (bTypes[i] == 0x26 || bTypes[i] == 0x6D)
                    w.Write((byte)8);
                else
                    w.Write((ushort)0xFFFF);
                if (bTypes[i] == 0xE7)
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(w, re.GetName(i));
            }
            foreach (object[] oValues in lRows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < iCols; i++)
                {
                    object o = oValues[i];
                    if (bTypes[i] == 0x26 || bTypes[i] == 0x6D)
                    {
                        w.Write((byte)(o is DBNull ? 0 : 8));
                        if (o is DBNull)
                            continue;
                        if (bTypes[i] == 0x26)
                            w.Write(Convert.ToInt64(o));
                        else
                            w.Write(Convert.ToDouble(o));
                    }
                    else if (o is DBNull)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] b = o as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(o, CultureInfo.InvariantCulture));
                        w.Write((ulong)b.Length);
                        if (b.Length > 0)
                        {
                            w.Write(b.Length);
                            w.Write(b);
                        }
                        w.Write(0);
                    }
                }
            }
            Done(w, 0x11, lRows.Count);
        }

        private static void Error(BinaryWriter w, string sMessage)
        {
            Token(w, 0xAA, t =>
            {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)sMessage.Length);
                t.Write(Encoding.Unicode.GetBytes(sMessage));
                BVarChar(t, "SqlServer");
                BVarChar(t, "");
                t.Write(1);
            });
            Done(w, 0x02, 0);
        }

        private static void Done(BinaryWriter w, int iStatus, long lRows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)iStatus);
            w.Write((ushort)0);
            w.Write(lRows);
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>
        /// 带 u16 长度的标记
        /// </summary>
        private static void Token(BinaryWriter w, byte bToken, Action<BinaryWriter> fill)
        {
            MemoryStream ms = new MemoryStream();
            fill(new BinaryWriter(ms));
            w.Write(bToken);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        /// <summary>
        /// 读一条消息，连起各包直到状态位 0x01；连接关闭时返回 null
        /// </summary>
        private static byte[] ReadMessage(Stream s, out int iType)
        {
            MemoryStream ms = new MemoryStream();
            byte[] bHead = new byte[8];
            iType = 0;
            do
            {
                if (!ReadFull(s, bHead))
                    return null;
                iType = bHead[0];
                byte[] b = new byte[(bHead[2] << 8 | bHead[3]) - 8];
                if (!ReadFull(s, b))
                    return null;
                ms.Write(b, 0, b.Length);
            } while ((bHead[1] & 1) == 0);
            return ms.ToArray();
        }

        private static bool ReadFull(Stream s, byte[] b)
        {
            for (int i = 0, n; i < b.Length; i += n)
                if ((n = s.Read(b, i, b.Length - i)) <= 0)
                    return false;
            return true;
        }

        /// <summary>
        /// 以类型 0x04 的包送出，每包不过 4096 字节
        /// </summary>
        private static void Send(Stream s, byte[] bBody)
        {
            int iPos = 0;
            do
            {
                int n = Math.Min(4088, bBody.Length - iPos);
                byte[] bHead = { 4, (byte)(iPos + n == bBody.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 };
                s.Write(bHead, 0, 8);
                s.Write(bBody, iPos, n);
                iPos += n;
            } while (iPos < bBody.Length);
        }
    }
}
