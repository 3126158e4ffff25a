/*
 * Reads and writes INI values through the Win32 profile-string API. ReadIni returns a fixed
 * fallback text when the key or file is missing, and callers compare against that exact text to
 * detect absence. Values longer than the 255-character buffer come back truncated.
 */
using System.Text;
using System.Runtime.InteropServices;
namespace HX_Update
{
    public class ClsIni
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string Key, string Val, string filePath);
        /// <summary>
        /// 写入相应项的当前值
        /// </summary>
        /// <param name="section">节</param>
        /// <param name="key">键</param>
        /// <param name="keyvalue">值</param>
        /// <param name="FileName">文件名</param>
        /// <returns></returns>
        public static bool WriteIni(string section, string key, string keyvalue, string FileName)
        {
            // The API result is not inspected, so this method reports true whatever the write
            // outcome.
            WritePrivateProfileString(section, key, keyvalue, FileName);
            return true;
        }

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string fielPath);
        /// <summary>
        /// 读出文件中相应项的相应值
        /// </summary>
        /// <param name="section">节</param>
        /// <param name="key">键</param>
        /// <param name="FileName">文件名</param>
        /// <returns></returns>
        public static string ReadIni(string section, string key, string FileName)
        {
            // The buffer includes the terminating null, so at most 254 characters of a value are
            // returned.
            StringBuilder str = new StringBuilder(255);
            // This fallback text must match the literal compared in ClsSqlHelper and Form1;
            // changing it here alone would let a missing key pass as a real value.
            GetPrivateProfileString(section, key, "没有找到！", str, 255, FileName);
            return str.ToString();
        }
    }

}
