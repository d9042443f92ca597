/*
 * Pushes controller alarm events to one connected client. Run registers OnAlarmHappened with the
 * native event source, then keeps reading and discarding client packets until an error or
 * Shutdown. Finally it closes the socket, unregisters the callback and reports the end of the
 * service. Each callback turns the event into one packet with command ID 1 and sends it at once.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Syntec.OpenCNC;

namespace OCAPIServer
{
    public class TCPAlarmService : TCPService
    {
        [DllImport("OCAPI.dll", EntryPoint = "#39", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe int NcAdvise(RawCncEventHandler lpfnListener, IntPtr objLink, ref Int32 lpdwCookie);

        [DllImport("OCAPI.dll", EntryPoint = "#40", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe int NcUnadvise(Int32 dwCookie);

        private Int32 m_nHandle;
        /// <summary>
        /// Kept in a field so the delegate passed to NcAdvise stays reachable, and is not
        /// collected, while the native side may still call it.
        /// </summary>
        private RawCncEventHandler m_CncEventHandler;

        public TCPAlarmService(int nPortNum):
            base(nPortNum)
        {
            //advice alarm event
            m_CncEventHandler = new RawCncEventHandler(OnAlarmHappened);
            m_ServiceName = "Alarm(5568)";        
        }

        public override void Run()
        {            
            // The cookie written into m_nHandle is what NcUnadvise needs after the loop ends.
            NcAdvise(m_CncEventHandler, IntPtr.Zero, ref m_nHandle);

            TCPError lastErr = TCPError.S_OK;
            try
            {  
                // Unlike TCPService.Run, received packets get no reply and no idle timeout
                // applies; the loop only detects a disconnect, a receive error or Shutdown.
                while (!m_bStoped)
                {
                    lastErr = ReceivePackets();
                    if (lastErr != TCPError.S_OK)
                    {
                        break;
                    }
                }
            }
            catch (SocketException ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} {3}Run SocketEeception, ErrorCode:{4}",
                                                    RemoteIPEndPoint.Address.ToString(),
                                                    RemoteIPEndPoint.Port,
                                                    m_ServiceName,
                                                    m_bStoped ? "" : "unexpected ",
                                                    ex.ErrorCode));
            }
            catch (Exception ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} {3}Run Exception, Message:{4}",
                                                   RemoteIPEndPoint.Address.ToString(),
                                                   RemoteIPEndPoint.Port,
                                                   m_ServiceName,
                                                   m_bStoped ? "" : "unexpected ",
                                                   ex.StackTrace));
            }
            CloseSocket();
            NcUnadvise(m_nHandle);
            ServiceThreadStopEventTrigger();
            
        }

        #region Private Method

        void PrepareAlarmPacket(int nEventID, int nParam)
        {
            MMI_Request_OnEventCallParams packet;
            packet = new MMI_Request_OnEventCallParams();
            // The function ID is always 1 in alarm packets; the event ID and parameter are copied
            // as received from the controller.
            packet.nFuncID = 1;
            packet.nEventID = nEventID;
            packet.nParam = nParam;

            int nStructSz = Marshal.SizeOf(packet);
            byte[] uRetBuf = StructureToByteArray<MMI_Request_OnEventCallParams>(packet, nStructSz);
            // The payload is the marshaled structure, framed with command ID 1 and a Reserved
            // value of 0.
            PreparePackets(uRetBuf, (uint)uRetBuf.Length, 1, 0);
            
        }

        // advice callback
        void OnAlarmHappened(IntPtr lpParam, Int32 nEventID, Int32 nParam)
        {
            ServerLog.API.LogMsg(string.Format("> Alarm Happen! ID={0} nParam={1}", nEventID, nParam));
            PrepareAlarmPacket(nEventID, nParam);
            SendResponse();
        }
        #endregion
    }
}
