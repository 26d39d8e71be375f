using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LumiSoft.SIP.UA
{
    /// <summary>
    /// The calls of the main window, top down in the order they came. An ended call stays,
    /// Terminated and with its last duration, until the next call is added.
    /// </summary>
    public class wctrl_CallList : FlowLayoutPanel
    {
        private wctrl_Call[] m_pCalls = new wctrl_Call[0];

        public wctrl_CallList()
        {
            this.FlowDirection = FlowDirection.TopDown;
            this.WrapContents = false;
            this.AutoScroll = true;
        }

        /// <summary>
        /// The calls in the order added; read from any thread.
        /// </summary>
        public wctrl_Call[] Calls
        {
            get { return m_pCalls; }
        }

        /// <summary>
        /// Removes the ended calls, then adds call. On the window's thread.
        /// </summary>
        public void AddCall(wctrl_Call call)
        {
            List<wctrl_Call> calls = new List<wctrl_Call>();
            foreach (wctrl_Call old in m_pCalls)
            {
                if (old.State == SIP_CallState.Terminated || old.State == SIP_CallState.Disposed)
                {
                    this.Controls.Remove(old);
                    old.Dispose();
                }
                else
                {
                    calls.Add(old);
                }
            }
            calls.Add(call);
            this.Controls.Add(call);
            m_pCalls = calls.ToArray();
        }
    }
}
