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
        /// <summary>
        /// What the kernel writes, as large as the work buffer.
        /// </summary>
        private byte[] m_KrnlOutBuffer;
        
        public TCPDipoleService(int nPortNum):
            base(nPortNum)
        {
            m_ServiceName = "Dipole(5566)";        
            m_KrnlOutBuffer = new byte[m_WorkBuffer.Length];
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

        /// <summary>
        /// Hands the whole payload to the controller's kernel. The reply is what the kernel wrote;
        /// a return of 0 or less gives a bare header.
        /// </summary>
        protected override unsafe uint DispatchPacketByFunctionID(uint nFuncID, out byte[] output)
        {
            int nRetSz;
            fixed (byte* pBufferIn = m_WorkBuffer, pBufferOut = m_KrnlOutBuffer)
            {
                nRetSz = KrnlAPI((Int32)nFuncID, pBufferIn, m_nContentLength, pBufferOut, m_KrnlOutBuffer.Length);
            }
            if (nRetSz <= 0)
            {
                output = null;
                return 0;
            }
            output = new byte[nRetSz];
            Array.Copy(m_KrnlOutBuffer, output, nRetSz);
            return (uint)nRetSz;
        }
    }
}
