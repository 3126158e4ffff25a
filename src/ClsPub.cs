/*
 * Process-wide settings kept in static fields, and two converters that turn database values into a
 * string or a long without throwing.
 */
using System;

namespace HX_Update
{
    public class ClsPub
    {
        /// <summary>
        /// 程序所在目录
        /// </summary>
        public static string AppPath = "";
        /// <summary>
        /// 帐套编号
        /// </summary>
        public static string AccNumber = "";
        /// <summary>
        /// 帐套名称
        /// </summary>
        public static string AccName = "";

        /// <summary>
        /// 转为字符串，空值返回空串
        /// </summary>
        public static string isStrNull(object oValue)
        {
            // DBNull is checked as well, so a database NULL also becomes an empty string.
            if (oValue == null || oValue == DBNull.Value)
                return "";
            return oValue.ToString();
        }

        /// <summary>
        /// 转为长整数，不是数字返回0
        /// </summary>
        public static long isLong(object oValue)
        {
            long lValue;
            // For example "42" gives 42, while "1.5", null, or a number outside the long range
            // gives 0.
            if (long.TryParse(isStrNull(oValue), out lValue))
                return lValue;
            return 0;
        }
    }
}
