/*
 * Appends a line to a log file named by a process-wide static path; nothing is written while that
 * path is null or empty.
 */
using System.IO;
using AccessLogic;

namespace AccessTrackControlManager
{
    public class LogFile
    {
        public static string PathWriteLog;

        //guarda a informacao no log

        public static void AddToFile(string contents) 
        {
            if (PathWriteLog != "" && PathWriteLog != null)
            {
                FileStream fs = new FileStream(PathWriteLog, FileMode.OpenOrCreate, FileAccess.Write);

                StreamWriter m_streamWriter = new StreamWriter(fs);
                // OpenOrCreate starts at offset zero, so seeking to the end appends instead of
                // overwriting.
                m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);

                m_streamWriter.WriteLine(contents);
                m_streamWriter.Flush();
                m_streamWriter.Close();
            }
        }
    }
}
