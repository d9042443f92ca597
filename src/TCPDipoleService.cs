using System;
using System.Runtime.InteropServices;

namespace OCAPIServer
{
    /// <summary>
    /// Request-reply service. Run reports start and stop so TCPServer can count connected clients.
    /// </summary>
    public class TCPDipoleService : TCPService
    {
        [DllImport("OCAPI.dll", EntryPoint = "#91", CallingConvention = CallingConvention.StdCall)]
        static unsafe extern int KrnlAPI(Int32 dwCode, byte* pBufferIn, Int32 dwSizeIn, byte* pBufferOut, Int32 dwSizeOut);
        public static event EventHandler ServiceStartEvent;
        public static event EventHandler ServiceStopEvent;
        
        public TCPDipoleService(int nPortNum):
            base(nPortNum)
        {
            m_ServiceName = "Dipole(5566)";        
        }

        public override void Run()
        { 
            if(ServiceStartEvent != null)
            {
                ServiceStartEvent(null, null);
            }
            base.Run();
            // The stop event must pass this as sender. TCPServer's handler casts sender to
            // TCPService to find other connections from the same address.
            if (ServiceStopEvent != null)
            {
                ServiceStopEvent(this, null);
            }
        }
    }
}
