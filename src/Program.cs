/*
 * Entry point that starts the server once per machine. It refuses to run beside another process of
 * the same name, initializes the native OCAPI library, rotates the log files and logs the first
 * module's version, then opens the TCP and UDP servers. The main form's message loop keeps the
 * process alive, and the servers are closed when it ends. PLC bit 98 is 1 only between opening and
 * closing the servers.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using Syntec.OpenCNC;

namespace OCAPIServer
{
    static class MainEntry
    {
        [DllImport("OCAPI.dll", EntryPoint = "#402", CallingConvention = CallingConvention.StdCall)]
        private static extern void OCAPILocalInit();
        static Frm_Main m_FrmMain = new Frm_Main();
        
        [STAThread]
        static void Main(string[] args)
        {
            Core.CoreAPI.SetMMICore();

            //check process is running
            string currentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(currentProcessName);
            // The list includes this process, so more than one entry means another copy is already
            // running; this copy then exits before touching the controller, the log files or any
            // port.
            if (processes.Length > 1)
            {
                return;
            }

            OCAPILocalInit();

            ServerLog.API.LogFileInit();
            ServerLog.API.LogMsg("OCAPIServer Northwind Controls (C) 2011");

            TVersionInfo info = Cnc.Version[0];
            ServerLog.API.LogMsg(string.Format("\t{0} Version: {1}.{2}.{3}.{4}", info.strModuleName,
                                                                                 info.nFileMajorPart,
                                                                                 info.nFileMinorPart,
                                                                                 info.nFileBuildPart,
                                                                                 info.nFilePrivatePart));

            ResMap.Locale = Cnc.Param[3209];
            ServerLog.API.LogMsg("Server start");

            OCAPIServer ocapiServer = new OCAPIServer();            
            ocapiServer.Open();
            Cnc.PLC.SBit[98] = 1;

            if(args.Length !=0 && string.Compare(args[0] , "NO_UI") == 0)
            {
                m_FrmMain.Size = new Size(0, 0);
                m_FrmMain.TriggerHideTimer();
            }
            System.Windows.Forms.Application.Run(m_FrmMain);
            ocapiServer.Close();

            Cnc.PLC.SBit[98] = 0;        

        }
    }
}
