/*
 * Process-wide log reached through the lazily created API instance. Each message gets a
 * millisecond timestamp, is appended to ServLOG.txt in the current directory and is passed to
 * UILogEvent subscribers. LogFileInit keeps two older generations by copying files down before
 * emptying the main one.
 */
using System;
using System.IO;

namespace OCAPIServer
{
    public class ServerLog
    {
        public delegate void UILogCallBack(string szTxt);
        public event UILogCallBack UILogEvent;

        private const int MAX_LOG_COUNT = 1500;
        private const string m_szServerLogPath = "ServLOG.txt";
        private const string m_szServerLogPathBak1 = "ServLOG_1.txt";
        private const string m_szServerLogPathBak2 = "ServLOG_2.txt";
        private const string m_szServerLogPathErr = "ServLOGErr.txt";
        private static ServerLog m_LogObj = null;

        private int m_nLineCount;
        private object m_LockObj = new object();

        public static ServerLog API
        {
            get
            {
                if (m_LogObj == null)
                {
                    m_LogObj = new ServerLog();
                }
                return m_LogObj;
            }
        }

        private ServerLog()
        {
        }

        /// <summary>
        /// Order matters: _1 is copied to _2 before the main file overwrites _1, so after two
        /// rotations _2 holds what the main file held two rotations earlier. The main file is then
        /// recreated empty.
        /// </summary>
        public void LogFileInit()
        {
            if (File.Exists(m_szServerLogPathBak1))
                File.Copy(m_szServerLogPathBak1, m_szServerLogPathBak2, true);

            if (File.Exists(m_szServerLogPath))
                File.Copy(m_szServerLogPath, m_szServerLogPathBak1, true);

            FileStream fs = File.Create(m_szServerLogPath);
            fs.Close();            
        }

        public void WriteLog()
        {
        }

        /// <summary>
        /// Appends the time and the message as one line and raises UILogEvent with it. Calls from
        /// several threads are written one at a time. After MAX_LOG_COUNT lines the file is rotated.
        /// </summary>
        public void LogMsg(string szMessage)
        {
            string szLine = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1}", DateTime.Now, szMessage);
            lock (m_LockObj)
            {
                try
                {
                    File.AppendAllText(m_szServerLogPath, szLine + Environment.NewLine);
                    // Counts lines written by this instance since its last rotation, starting at
                    // 0, so lines already in the file at startup are not counted; the 1500th line
                    // triggers a rotation.
                    m_nLineCount++;
                    if (m_nLineCount >= MAX_LOG_COUNT)
                    {
                        LogFileInit();
                        m_nLineCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    // A failed append or rotation is recorded in ServLOGErr.txt and does not count
                    // as a line; UILogEvent below is raised either way.
                    File.AppendAllText(m_szServerLogPathErr, szLine + " - " + ex.Message + Environment.NewLine);
                }
                // Raised inside the lock, so subscribers get lines one at a time and in file
                // order.
                if (UILogEvent != null)
                {
                    UILogEvent(szLine);
                }
            }
        }
      
    }
}
