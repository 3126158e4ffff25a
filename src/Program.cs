/*
 * Sets ClsPub.AppPath to the current working directory rather than the executable's folder, before
 * creating Form1, whose field initializers already read HXErp.ini.
 */
using System;
using System.Windows.Forms;

namespace HX_Update
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ClsPub.AppPath = Environment.CurrentDirectory;
            Application.Run(new Form1());
        }
    }
}
