// Stand-in for the SIP stack of the LumiSoft.Net library (no package registry serves it):
// client and server transactions over UDP (RFC 3261 section 17), with their resend timers.
using System;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    /// <summary>
    /// What both kinds share: the request, its branch, and a timer that resends (after T1,
    /// doubling, up to T2 where capped) until stopped, and ends the transaction at its deadline.
    /// </summary>
    public abstract class SIP_Transaction
    {
        protected readonly SIP_Stack m_pStack;
        private int m_Interval = 0;
        private bool m_Capped = false;
        private DateTime m_NextSend = DateTime.MaxValue;
        private DateTime m_Deadline = DateTime.MaxValue;

        internal SIP_Transaction(SIP_Stack stack, SIP_Request request)
        {
            m_pStack = stack;
            Request = request;
            Branch = SIP_Message.GetParam(request.TopVia, "branch");
        }

        public SIP_Request Request { get; private set; }

        internal string Branch { get; private set; }

        /// <summary>
        /// Resends from now on, and ends the transaction 64*T1 from now.
        /// </summary>
        protected void StartResending(bool capped)
        {
            m_Interval = SIP_Stack.T1;
            m_Capped = capped;
            m_NextSend = DateTime.Now.AddMilliseconds(m_Interval);
            EndAfter(64 * SIP_Stack.T1);
        }

        protected void StopResending()
        {
            m_NextSend = DateTime.MaxValue;
        }

        protected void EndAfter(int milliseconds)
        {
            m_Deadline = milliseconds == Int32.MaxValue ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(milliseconds);
        }

        protected abstract void Resend();

        protected virtual void OnEnded()
        {
        }

        internal void OnTimer(DateTime now)
        {
            bool ended;
            lock (this)
            {
                ended = now >= m_Deadline;
                if (!ended && now >= m_NextSend)
                {
                    Resend();
                    m_Interval = m_Capped ? Math.Min(2 * m_Interval, SIP_Stack.T2) : 2 * m_Interval;
                    m_NextSend = now.AddMilliseconds(m_Interval);
                }
            }
            if (ended)
            {
                m_pStack.Remove(this);
                OnEnded();
            }
        }
    }

    /// <summary>
    /// Sends a request and passes on its responses. An INVITE's final answer is ACKed here: a
    /// failure in the same transaction, a 2xx to the Contact it names.
    /// </summary>
    public class SIP_ClientTransaction : SIP_Transaction
    {
        private SIP_Response m_pFinalResponse = null;
        private SIP_Request m_pAck = null;
        private System.Net.IPEndPoint m_pAckTarget = null;

        internal SIP_ClientTransaction(SIP_Stack stack, SIP_Request request, System.Net.IPEndPoint target) : base(stack, request)
        {
            Target = target;
        }

        public System.Net.IPEndPoint Target { get; private set; }

        public event EventHandler<SIP_ResponseReceivedEventArgs> ResponseReceived = null;

        /// <summary>
        /// No final answer came in 64*T1.
        /// </summary>
        public event EventHandler TimedOut = null;

        public void Start()
        {
            m_pStack.Add(this);
            m_pStack.Send(Request, Target);
            StartResending(Request.Method != "INVITE");
        }

        /// <summary>
        /// A CANCEL of this INVITE: same Request-URI, Via, Call-ID, From, To and CSeq number.
        /// </summary>
        public SIP_Request CreateCancel()
        {
            SIP_Request cancel = new SIP_Request("CANCEL", Request.RequestUri);
            foreach (string name in new string[] { "Via", "Max-Forwards", "From", "To", "Call-ID" })
            {
                cancel.AddHeader(name, Request.GetHeader(name));
            }
            cancel.AddHeader("CSeq", Request.CSeqNumber + " CANCEL");
            return cancel;
        }

        protected override void Resend()
        {
            m_pStack.Send(Request, Target);
        }

        protected override void OnEnded()
        {
            if (m_pFinalResponse == null && TimedOut != null)
            {
                TimedOut(this, EventArgs.Empty);
            }
        }

        internal void ProcessResponse(SIP_Response response)
        {
            lock (this)
            {
                if (m_pFinalResponse != null)
                {
                    // A resent final answer: the ACK goes again, nothing else happens.
                    if (m_pAck != null)
                    {
                        m_pStack.Send(m_pAck, m_pAckTarget);
                    }
                    return;
                }
                if (response.StatusCode < 200)
                {
                    if (Request.Method == "INVITE")
                    {
                        StopResending();
                        EndAfter(Int32.MaxValue);
                    }
                }
                else
                {
                    m_pFinalResponse = response;
                    StopResending();
                    // Kept a while to absorb resent answers.
                    EndAfter(64 * SIP_Stack.T1);
                    if (Request.Method == "INVITE")
                    {
                        SendAck(response);
                    }
                }
            }
            if (ResponseReceived != null)
            {
                ResponseReceived(this, new SIP_ResponseReceivedEventArgs(response));
            }
        }

        private void SendAck(SIP_Response response)
        {
            bool success = response.StatusCode < 300;
            SIP_Uri contact = success ? SIP_Uri.Parse(response.GetHeader("Contact") ?? Request.RequestUri) : null;
            m_pAck = new SIP_Request("ACK", success ? contact.ToString() : Request.RequestUri);
            m_pAckTarget = success ? contact.EndPoint : Target;
            m_pAck.AddHeader("Via", success ? "SIP/2.0/UDP " + m_pStack.LocalEndPoint + ";branch=z9hG4bK" + SIP_Stack.NewId() : Request.TopVia);
            m_pAck.AddHeader("Max-Forwards", "70");
            m_pAck.AddHeader("From", Request.GetHeader("From"));
            m_pAck.AddHeader("To", response.GetHeader("To"));
            m_pAck.AddHeader("Call-ID", Request.CallID);
            m_pAck.AddHeader("CSeq", Request.CSeqNumber + " ACK");
            m_pStack.Send(m_pAck, m_pAckTarget);
        }
    }

    /// <summary>
    /// A received request and the answers to it. The final answer to an INVITE is resent until
    /// the ACK comes; other final answers are resent when the request comes again.
    /// </summary>
    public class SIP_ServerTransaction : SIP_Transaction
    {
        private SIP_Response m_pLastResponse = null;

        internal SIP_ServerTransaction(SIP_Stack stack, SIP_Request request) : base(stack, request)
        {
            ToTag = SIP_Stack.NewId();
            stack.Add(this);
        }

        /// <summary>
        /// The To tag of every answer of this transaction.
        /// </summary>
        internal string ToTag { get; private set; }

        /// <summary>
        /// The INVITE was canceled before a final answer; it was answered 487.
        /// </summary>
        public event EventHandler Canceled = null;

        public SIP_Response CreateResponse(int code, string reason)
        {
            return SIP_Stack.CreateResponse(code, reason, Request, ToTag);
        }

        public void SendResponse(SIP_Response response)
        {
            lock (this)
            {
                if (IsFinal)
                {
                    return;
                }
                m_pLastResponse = response;
                m_pStack.SendResponse(response);
                if (IsFinal)
                {
                    if (Request.Method == "INVITE")
                    {
                        StartResending(true);
                    }
                    else
                    {
                        EndAfter(64 * SIP_Stack.T1);
                    }
                }
            }
        }

        private bool IsFinal
        {
            get { return m_pLastResponse != null && m_pLastResponse.StatusCode >= 200; }
        }

        protected override void Resend()
        {
            m_pStack.SendResponse(m_pLastResponse);
        }

        internal void ProcessRetransmission()
        {
            lock (this)
            {
                if (m_pLastResponse != null)
                {
                    Resend();
                }
            }
        }

        internal void ProcessAck()
        {
            lock (this)
            {
                StopResending();
            }
        }

        internal void ProcessCancel()
        {
            lock (this)
            {
                if (IsFinal)
                {
                    return;
                }
                SendResponse(CreateResponse(487, "Request Terminated"));
            }
            if (Canceled != null)
            {
                Canceled(this, EventArgs.Empty);
            }
        }
    }
}
