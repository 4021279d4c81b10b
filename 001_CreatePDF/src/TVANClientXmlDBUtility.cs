/*
 * Small helpers for a WinForms caller: a lock check that tries to open a file with no sharing at
 * all, and two message boxes, one of them showing an exception's message with an error icon.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ETASIgn
{
    public static class TVANClientXmlDBUtility
    {
        /// <summary>True when the file exists and cannot be opened exclusively (e.g. open in a viewer).</summary>
        public static bool IsFileLocked(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                // FileShare.None makes the open fail with an IOException while any other handle is
                // open. The stream is closed at once, so the check holds no lock. An
                // UnauthorizedAccessException is not caught and reaches the caller.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static void ErrorBox(Exception ex, string title)
        {
            MessageBox.Show(ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void MsgBox(string text)
        {
            MessageBox.Show(text);
        }
    }
}
