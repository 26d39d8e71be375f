/*
 * Runs one SIP call as a small state machine over SIP_CallState and shows it as a row of the call
 * list. An outgoing call sends an INVITE in a client transaction and moves on its responses. An
 * incoming call answers 180 at once, then waits for Accept, which sends 200 with SDP, or Hang Up,
 * which sends 603. Once a 2xx is sent or received, a SIP_Dialog carries the BYE in either
 * direction. Every change goes through SetState, which writes the state field at once on the
 * calling thread and queues the matching label, button and timer updates.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using LumiSoft.Net.SIP;
using LumiSoft.Net.SIP.Message;
using LumiSoft.Net.SIP.Stack;

namespace LumiSoft.SIP.UA
{
    /// <summary>
    /// Outgoing calls go Calling, then Active or Terminating, then Terminated. Incoming calls go
    /// Incoming, then Active or Terminated. SetState lets nothing follow Terminated.
    /// </summary>
    public enum SIP_CallState
    {
        Calling,
        Incoming,
        Active,
        Terminating,
        Terminated,
        Disposed
    }

    /// <summary>
    /// One call of the call list: the remote address, a status, the time since it was answered,
    /// Accept while an incoming call waits, and Hang Up. SIP events arrive on the stack's thread;
    /// the controls change only through BeginInvoke.
    /// </summary>
    public class wctrl_Call : UserControl
    {
        internal Label m_pDisplayName = null;
        private Label m_pStatus = null;
        internal Label m_pDuration = null;
        internal Button m_pAccept = null;
        private Button m_pHangUp = null;
        private Timer m_pTimer = null;
        private readonly SIP_Stack m_pStack;
        private SIP_ClientTransaction m_pInvite = null;
        private SIP_ServerTransaction m_pIncoming = null;
        private SIP_Dialog m_pDialog = null;
        private DateTime m_StartTime;
        /// <summary>
        /// Volatile because the stack's threads and the UI thread both read and write it; it starts
        /// as Calling, which the incoming-call constructor replaces with Incoming.
        /// </summary>
        private volatile SIP_CallState m_State = SIP_CallState.Calling;

        /// <summary>
        /// An outgoing call from account to to, its INVITE sent to target.
        /// </summary>
        public wctrl_Call(SIP_Stack stack, Account account, SIP_Uri to, IPEndPoint target)
        {
            m_pStack = stack;
            InitUI(to.ToString());
            // CreateRequest gets the callee as Request-URI and as the To name-addr, and the quoted
            // display name with the account's AOR as From.
            SIP_Request invite = stack.CreateRequest("INVITE", to, "<" + to + ">", "\"" + account.DisplayName + "\" <" + SIP_Uri.Parse(account.AOR) + ">");
            invite.AddHeader("Contact", "<" + stack.GetContact(account.UserName) + ">");
            invite.AddHeader("Content-Type", "application/sdp");
            invite.Body = CreateSdp();
            // target, not the Request-URI, decides where the INVITE is sent, which lets wfrm_Main
            // route the call through a proxy.
            m_pInvite = stack.CreateClientTransaction(invite, target);
            m_pInvite.ResponseReceived += m_pInvite_ResponseReceived;
            m_pInvite.TimedOut += delegate { SetState(SIP_CallState.Terminated, "Request Timeout"); };
            // The status is set before Start, so the row reads Calling before any response can
            // come back on the stack's thread.
            SetState(SIP_CallState.Calling, "Calling");
            m_pInvite.Start();
        }

        /// <summary>
        /// An incoming call: rings until Accept or Hang Up.
        /// </summary>
        public wctrl_Call(SIP_Stack stack, SIP_ServerTransaction invite)
        {
            m_pStack = stack;
            m_pIncoming = invite;
            InitUI(SIP_Uri.Parse(invite.Request.GetHeader("From")).ToString());
            // A caller's CANCEL while ringing goes straight to Terminated, which hides Accept and
            // disables Hang Up.
            invite.Canceled += delegate { SetState(SIP_CallState.Terminated, "Canceled"); };
            SetState(SIP_CallState.Incoming, "Incoming call");
            invite.SendResponse(invite.CreateResponse(180, "Ringing"));
        }

        private void InitUI(string remoteUri)
        {
            this.Size = new Size(370, 58);
            this.BorderStyle = BorderStyle.FixedSingle;

            m_pDisplayName = new Label();
            m_pDisplayName.Location = new Point(5, 5);
            m_pDisplayName.Size = new Size(235, 20);
            m_pDisplayName.Font = new Font(m_pDisplayName.Font, FontStyle.Bold);
            m_pDisplayName.Text = remoteUri;

            m_pStatus = new Label();
            m_pStatus.Location = new Point(5, 30);
            m_pStatus.Size = new Size(170, 20);

            m_pDuration = new Label();
            m_pDuration.Location = new Point(180, 30);
            m_pDuration.Size = new Size(60, 20);
            m_pDuration.Text = "00:00:00";

            m_pAccept = new Button();
            m_pAccept.Location = new Point(245, 14);
            m_pAccept.Size = new Size(55, 28);
            m_pAccept.Text = "Accept";
            m_pAccept.Visible = false;
            m_pAccept.Click += new EventHandler(m_pAccept_Click);

            m_pHangUp = new Button();
            m_pHangUp.Location = new Point(305, 14);
            m_pHangUp.Size = new Size(60, 28);
            m_pHangUp.Text = "Hang Up";
            m_pHangUp.Click += delegate { Terminate("Hang Up"); };

            m_pTimer = new Timer();
            m_pTimer.Interval = 1000;
            // The duration counts from m_StartTime, which SetState sets on entering Active. A call
            // answered at 10:00:00 and ticked at 10:01:05 shows 00:01:05. The hh format drops
            // whole days, so a call of 25 hours shows 01:00:00. The timer stops on Terminated, so
            // the label keeps the last duration.
            m_pTimer.Tick += delegate { m_pDuration.Text = (DateTime.Now - m_StartTime).ToString(@"hh\:mm\:ss"); };

            this.Controls.AddRange(new Control[] { m_pDisplayName, m_pStatus, m_pDuration, m_pAccept, m_pHangUp });
            // SIP events can come before the control is shown; BeginInvoke needs the handle.
            CreateHandle();
        }

        public SIP_CallState State
        {
            get { return m_State; }
        }

        /// <summary>
        /// Ends the call: CANCEL while calling, decline while incoming, BYE while active.
        /// </summary>
        public void Terminate(string reason)
        {
            // In Calling, the state becomes Terminating before the CANCEL is sent, so a 200 that
            // crosses the CANCEL is answered with a BYE in m_pInvite_ResponseReceived. The CANCEL
            // goes to the same target as the INVITE. In Terminating or Terminated nothing happens,
            // so a second Hang Up click is ignored.
            if (m_State == SIP_CallState.Calling)
            {
                SetState(SIP_CallState.Terminating, reason);
                m_pStack.CreateClientTransaction(m_pInvite.CreateCancel(), m_pInvite.Target).Start();
            }
            else if (m_State == SIP_CallState.Incoming)
            {
                m_pIncoming.SendResponse(m_pIncoming.CreateResponse(603, "Decline"));
                SetState(SIP_CallState.Terminated, reason);
            }
            else if (m_State == SIP_CallState.Active)
            {
                SendBye(reason);
            }
        }

        private void m_pAccept_Click(object sender, EventArgs e)
        {
            // A click that lands after a CANCEL, or a second click, finds the state no longer
            // Incoming, so no 200 follows a 603 and no second 200 goes out.
            if (m_State != SIP_CallState.Incoming)
            {
                return;
            }
            SIP_Response ok = m_pIncoming.CreateResponse(200, "OK");
            // The Contact user is taken from the user part of the incoming Request-URI, so the
            // answer names the local user that was called.
            ok.AddHeader("Contact", "<" + m_pStack.GetContact(SIP_Uri.Parse(m_pIncoming.Request.RequestUri).User) + ">");
            ok.AddHeader("Content-Type", "application/sdp");
            ok.Body = CreateSdp();
            // The dialog and its handler are set up before the 200 is sent, so a BYE that follows
            // the 200 at once already finds RequestReceived attached.
            m_pDialog = m_pStack.CreateDialog(m_pIncoming.Request, ok, false);
            m_pDialog.RequestReceived += m_pDialog_RequestReceived;
            m_pIncoming.SendResponse(ok);
            SetState(SIP_CallState.Active, "Active");
        }

        private void m_pInvite_ResponseReceived(object sender, SIP_ResponseReceivedEventArgs e)
        {
            SIP_Response response = e.Response;
            // Provisional responses (100 to 199) only refresh the status, and only while still
            // Calling. Because of that check, a 180 that arrives after Hang Up cannot set the
            // state back from Terminating to Calling.
            if (response.StatusCode < 200)
            {
                if (m_State == SIP_CallState.Calling)
                {
                    SetState(SIP_CallState.Calling, response.StatusCode + " " + response.ReasonPhrase);
                }
            }
            else if (response.StatusCode < 300)
            {
                // Any 2xx, such as 200 OK, builds the dialog from the sent INVITE and the
                // response; a later BYE in either direction goes through that dialog.
                m_pDialog = m_pStack.CreateDialog(m_pInvite.Request, response, true);
                m_pDialog.RequestReceived += m_pDialog_RequestReceived;
                if (m_State == SIP_CallState.Terminating)
                {
                    // Answered while the CANCEL was on its way.
                    SendBye("Hang Up");
                }
                else
                {
                    SetState(SIP_CallState.Active, "Active");
                }
            }
            else
            {
                // Any code of 300 or more ends the call and shows the code and the reason phrase,
                // so 486 with "Busy Here" shows "486 Busy Here".
                SetState(SIP_CallState.Terminated, response.StatusCode + " " + response.ReasonPhrase);
            }
        }

        private void m_pDialog_RequestReceived(object sender, SIP_RequestReceivedEventArgs e)
        {
            if (e.Request.Method == "BYE")
            {
                // A BYE is answered 200 first; the move to Terminated then also terminates the
                // dialog through SetState.
                e.ServerTransaction.SendResponse(e.ServerTransaction.CreateResponse(200, "OK"));
                SetState(SIP_CallState.Terminated, "Remote party hung up");
            }
            else
            {
                // Every other request within the dialog, a re-INVITE included, is refused with
                // 501, so the call keeps the SDP it began with.
                e.ServerTransaction.SendResponse(e.ServerTransaction.CreateResponse(501, "Not Implemented"));
            }
        }

        private void SendBye(string reason)
        {
            // Terminating is set before the BYE goes out, so Terminate ignores further clicks. Any
            // final response (200 or more), error or not, ends the call, and so does a timeout, so
            // a refused or lost BYE cannot leave the row in Terminating.
            SetState(SIP_CallState.Terminating, reason);
            SIP_ClientTransaction bye = m_pDialog.CreateTransaction("BYE");
            bye.ResponseReceived += delegate (object sender, SIP_ResponseReceivedEventArgs e)
            {
                if (e.Response.StatusCode >= 200)
                {
                    SetState(SIP_CallState.Terminated, reason);
                }
            };
            bye.TimedOut += delegate { SetState(SIP_CallState.Terminated, reason); };
            bye.Start();
        }

        private void SetState(SIP_CallState state, string status)
        {
            // Terminated is final. Later calls return at once, which keeps a late response or
            // timeout from reviving an ended call and keeps the dialog from being terminated
            // twice.
            if (m_State == SIP_CallState.Terminated)
            {
                return;
            }
            m_State = state;
            if (state == SIP_CallState.Terminated && m_pDialog != null)
            {
                m_pDialog.Terminate();
            }
            // The delegate captures this call's state and status, so each queued update applies
            // its own values in order on the UI thread, even if the field has moved on by the time
            // it runs.
            BeginInvoke((MethodInvoker)delegate
            {
                m_pStatus.Text = status;
                m_pAccept.Visible = state == SIP_CallState.Incoming;
                m_pHangUp.Enabled = state != SIP_CallState.Terminated;
                if (state == SIP_CallState.Active)
                {
                    m_StartTime = DateTime.Now;
                    m_pTimer.Start();
                }
                else if (state == SIP_CallState.Terminated)
                {
                    m_pTimer.Stop();
                }
            });
        }

        /// <summary>
        /// A plain audio offer or answer. No media flows: there is no audio device.
        /// </summary>
        private string CreateSdp()
        {
            string ip = m_pStack.LocalEndPoint.Address.ToString();
            // The origin session id is DateTime.Now.Ticks, so each offer or answer differs. Every
            // call offers the same port 40000 with PCMU (0) and PCMA (8), and uses the stack's
            // local address for both the origin and the connection line.
            return "v=0\r\no=- " + DateTime.Now.Ticks + " 1 IN IP4 " + ip + "\r\ns=-\r\nc=IN IP4 " + ip + "\r\nt=0 0\r\n"
                + "m=audio 40000 RTP/AVP 0 8\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\na=sendrecv\r\n";
        }
    }
}
