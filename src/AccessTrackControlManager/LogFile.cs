/*
 * Appends one line of text to a log file whose path is set in a shared static field; calls do
 * nothing while that path is null or empty.
 */
using System.IO;
using System.Windows.Forms;

namespace AccessTrackControlManager
{
    public class LogFile
    {
        public static string PathWriteLog; 

        public static void AddToFile(string contents)
        {
            if (PathWriteLog != "" && PathWriteLog != null)
            {
                FileStream fs = new FileStream(PathWriteLog, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                // OpenOrCreate positions at the start, so seeking to the end keeps earlier lines
                // from being overwritten.
                m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                m_streamWriter.WriteLine(contents);
                m_streamWriter.Flush();
                m_streamWriter.Close();
            }
        }
    }
}
