/*
 * ClsCN adds nothing to the SQL helper, and ClsCNmaster reuses the helper's INI-driven connection
 * settings but fixes the database to master. GetDataBase splits a "number-name" item, stores both
 * parts in the shared ClsPub fields, and looks up the matching database name in
 * hdsystem_databases. It returns "" when no row matches.
 */
using System;

namespace HX_Update
{
    public class ClsCN:ClsSqlHelper
    {

    }
    public class ClsCNmaster : ClsCN
    {
        public ClsCNmaster()
            : base()
        {
            sServer = ClsIni.ReadIni("Erp", "Server", ClsPub.AppPath + "\\HXErp.ini");
            // The base constructor has already read DataBase from HXErp.ini, so this overwrite
            // makes every connection from this class target master regardless of that entry.
            sDataBase = "master";
            sUser = ClsIni.ReadIni("Erp", "UserName", ClsPub.AppPath + "\\HXErp.ini");
            sPassword = ClsIni.ReadIni("Erp", "PassWord", ClsPub.AppPath + "\\HXErp.ini");
        }
        public string GetDataBase(string sItem)
        {
            String[] sItems;
            char strs = Convert.ToChar("-");
            ClsCNmaster oBrt = new ClsCNmaster();
            // Example: "001-Main" splits into ["001","Main"]. An item with no hyphen yields one
            // element, so reading sItems[1] throws IndexOutOfRangeException.
            sItems = sItem.Split(strs);
            ClsPub.AccNumber = sItems[0];
            ClsPub.AccName = sItems[1];
            System.Data.SqlClient.SqlParameter[] prams = new System.Data.SqlClient.SqlParameter[] { oBrt.MakeInParam("@number", System.Data.SqlDbType.NVarChar, 0, sItems[0]) };
            System.Data.DataSet ds = oBrt.RunProcReturn("select databasesname from hdsystem_databases where number=@number", prams, "hdsystem_databases");
            // Disposing here is fine because the DataSet is disconnected and keeps its rows after
            // the connection is released.
            oBrt.Dispose();
            if (ds.Tables[0].Rows.Count > 0)
                return  ds.Tables[0].Rows[0]["databasesname"].ToString();
            else
                return "";
        }
    }
}
