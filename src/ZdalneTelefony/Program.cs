/*
 * Starts the Windows Forms app after making sure its folders exist; with an --export-icon argument
 * anywhere in args it only exports the icon and exits without opening MainForm.
 */
using System;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths.Ensure();
            if (Array.IndexOf(args, "--export-icon") >= 0)
            {
                IconArt.Export();
                return;
            }
            Application.Run(new MainForm());
        }
    }
}
