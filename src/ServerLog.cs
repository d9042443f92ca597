using System.IO;

namespace OCAPIServer
{
    /// <summary>
    /// One instance, reached through API and created on first use.
    /// </summary>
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
        /// Keeps the last two runs. The older backup is copied first so it is saved before being
        /// overwritten. The paths are relative to the working directory.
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

        public void LogMsg(string szMessage)
        {
        }
      
    }
}
