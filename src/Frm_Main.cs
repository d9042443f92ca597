using System.Drawing;
using System.Windows.Forms;

namespace OCAPIServer
{
    /// <summary>
    /// Main window. It lists each line of the server log, from the time it is created.
    /// </summary>
    public class Frm_Main : Form
    {
        private ListBox m_LogList;
        private Timer m_HideTimer;

        public Frm_Main()
        {
            Text = "OCAPIServer";
            ClientSize = new Size(640, 400);
            m_LogList = new ListBox();
            m_LogList.Dock = DockStyle.Fill;
            m_LogList.HorizontalScrollbar = true;
            Controls.Add(m_LogList);

            m_HideTimer = new Timer();
            m_HideTimer.Tick += HideTimer_Tick;

            ServerLog.API.UILogEvent += ServerLog_UILogEvent;
        }

        /// <summary>
        /// Hides the window once its message loop runs.
        /// </summary>
        public void TriggerHideTimer()
        {
            m_HideTimer.Start();
        }

        private void HideTimer_Tick(object sender, System.EventArgs e)
        {
            m_HideTimer.Stop();
            Hide();
        }

        /// <summary>
        /// Raised on any thread. Once the window has a handle the line is added on its thread, and
        /// BeginInvoke keeps a logging thread from waiting on it.
        /// </summary>
        private void ServerLog_UILogEvent(string szTxt)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new ServerLog.UILogCallBack(AddLogLine), szTxt);
            }
            else
            {
                AddLogLine(szTxt);
            }
        }

        private void AddLogLine(string szTxt)
        {
            m_LogList.Items.Add(szTxt);
            m_LogList.TopIndex = m_LogList.Items.Count - 1;
        }
    }
}
