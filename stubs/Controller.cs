// Stand-in for the machine tool controller's managed API, which is not here. It holds only the
// members that OCAPIServer calls: parameters and PLC bits in memory, a thread wrapper and the
// settings file reader.
using System;
using System.Threading;
using System.Xml;

namespace Syntec.OpenCNC
{
    public delegate void RawCncEventHandler(IntPtr lpParam, Int32 nEventID, Int32 nParam);

    public struct TVersionInfo
    {
        public string strModuleName;
        public int nFileMajorPart;
        public int nFileMinorPart;
        public int nFileBuildPart;
        public int nFilePrivatePart;
    }

    public static class Core
    {
        public static class CoreAPI
        {
            public static void SetMMICore()
            {
            }
        }
    }

    public static class Cnc
    {
        /// <summary>
        /// One entry: this stand-in, with its assembly version.
        /// </summary>
        public static TVersionInfo[] Version = { GetVersionInfo() };
        public static int[] Param = new int[10000];

        public static class PLC
        {
            public static int[] SBit = new int[1024];
        }

        private static TVersionInfo GetVersionInfo()
        {
            Version version = typeof(Cnc).Assembly.GetName().Version;
            TVersionInfo info = new TVersionInfo();
            info.strModuleName = "Controller stand-in";
            info.nFileMajorPart = version.Major;
            info.nFileMinorPart = version.Minor;
            info.nFileBuildPart = version.Build;
            info.nFilePrivatePart = version.Revision;
            return info;
        }
    }

    public static class ResMap
    {
        public static int Locale;
    }
}

namespace Syntec.OpenCNC.Threading
{
    public class MMI_Thread
    {
        private Thread m_Thread;

        public MMI_Thread(ThreadStart start)
        {
            m_Thread = new Thread(start);
        }

        public void Start()
        {
            m_Thread.Start();
        }

        public void Join()
        {
            m_Thread.Join();
        }

        public void Abort()
        {
            m_Thread.Abort();
        }
    }
}

namespace Syntec.MMICommon.Dipole
{
    public static class ConfigFile
    {
        /// <summary>
        /// Settings file in the working directory, such as &lt;Config&gt;&lt;TimeOut&gt;1000&lt;/TimeOut&gt;&lt;/Config&gt;.
        /// </summary>
        private const string m_szConfigPath = "DipoleConfig.xml";

        /// <summary>
        /// The text of the first element of that name. A missing file or element throws.
        /// </summary>
        public static string GetConfigNodeValue(string szNodeName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(m_szConfigPath);
            return doc.GetElementsByTagName(szNodeName)[0].InnerText;
        }
    }
}
