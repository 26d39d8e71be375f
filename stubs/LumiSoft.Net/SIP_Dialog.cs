// Stand-in for the SIP stack of the LumiSoft.Net library (no package registry serves it): the
// dialog that an answered INVITE sets up, for the requests within the call (BYE).
using System;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_Dialog
    {
        private readonly SIP_Stack m_pStack;
        private readonly string m_LocalParty;
        private readonly string m_RemoteParty;
        private int m_LocalSeq;

        internal SIP_Dialog(SIP_Stack stack, SIP_Request invite, SIP_Response response, bool isUac)
        {
            m_pStack = stack;
            CallID = invite.CallID;
            m_LocalParty = isUac ? invite.GetHeader("From") : response.GetHeader("To");
            m_RemoteParty = isUac ? response.GetHeader("To") : invite.GetHeader("From");
            RemoteTarget = SIP_Uri.Parse(isUac ? response.GetHeader("Contact") : invite.GetHeader("Contact"));
            m_LocalSeq = isUac ? invite.CSeqNumber : 0;
        }

        public string CallID { get; private set; }

        /// <summary>
        /// The remote Contact, where requests within the dialog go.
        /// </summary>
        public SIP_Uri RemoteTarget { get; private set; }

        /// <summary>
        /// A request within the dialog, raised on the stack's receive thread.
        /// </summary>
        public event EventHandler<SIP_RequestReceivedEventArgs> RequestReceived = null;

        /// <summary>
        /// A transaction for a new request within the dialog; Start sends it.
        /// </summary>
        public SIP_ClientTransaction CreateTransaction(string method)
        {
            SIP_Request request = new SIP_Request(method, RemoteTarget.ToString());
            request.AddHeader("Max-Forwards", "70");
            request.AddHeader("From", m_LocalParty);
            request.AddHeader("To", m_RemoteParty);
            request.AddHeader("Call-ID", CallID);
            request.AddHeader("CSeq", (++m_LocalSeq) + " " + method);
            return m_pStack.CreateClientTransaction(request, RemoteTarget.EndPoint);
        }

        public void Terminate()
        {
            m_pStack.Remove(this);
        }

        internal void OnRequestReceived(SIP_ServerTransaction transaction)
        {
            if (RequestReceived != null)
            {
                RequestReceived(this, new SIP_RequestReceivedEventArgs(transaction));
            }
        }
    }
}
