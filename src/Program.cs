/*
 * Entry point: enables the TLS versions used for the launcher's downloads, deletes a leftover .old
 * executable from a previous self-update, and runs the main form.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace AldeNor
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            try
            {
                string old = Application.ExecutablePath + ".old";
                // A failure here is ignored; the next start tries to delete the file again.
                if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
            }
            catch { }
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
