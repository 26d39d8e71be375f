// Stand-in for the SIP stack of the LumiSoft.Net library (no package registry serves it): only
// the members that the phone calls. Real SIP over UDP, a subset of RFC 3261: one socket on the
// binding, a receive thread, client and server transactions with UDP's retransmission timers,
// dialogs for in-call requests, and REGISTER with digest authentication. No RTP media.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_RequestReceivedEventArgs : EventArgs
    {
        public SIP_RequestReceivedEventArgs(SIP_ServerTransaction transaction)
        {
            ServerTransaction = transaction;
        }

        public SIP_ServerTransaction ServerTransaction { get; private set; }

        public SIP_Request Request
        {
            get { return ServerTransaction.Request; }
        }
    }

    public class SIP_ResponseReceivedEventArgs : EventArgs
    {
        public SIP_ResponseReceivedEventArgs(SIP_Response response)
        {
            Response = response;
        }

        public SIP_Response Response { get; private set; }
    }

    public class SIP_Stack
    {
        internal const int T1 = 500;
        internal const int T2 = 4000;
        private readonly object m_pLock = new object();
        private readonly List<SIP_Transaction> m_pTransactions = new List<SIP_Transaction>();
        private readonly Dictionary<string, SIP_Dialog> m_pDialogs = new Dictionary<string, SIP_Dialog>();
        private Socket m_pSocket = null;
        private Timer m_pTimer = null;

        public IPBindInfo[] BindInfo { get; set; } = new IPBindInfo[0];

        public List<NetworkCredential> Credentials { get; } = new List<NetworkCredential>();

        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// A new request that belongs to no transaction and no dialog, raised on the stack's
        /// receive thread.
        /// </summary>
        public event EventHandler<SIP_RequestReceivedEventArgs> RequestReceived = null;

        /// <summary>
        /// Binds the first binding (UDP) and starts receiving.
        /// </summary>
        public void Start()
        {
            m_pSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_pSocket.Bind(BindInfo[0].EndPoint);
            LocalEndPoint = (IPEndPoint)m_pSocket.LocalEndPoint;
            m_pTimer = new Timer(OnTimer, null, 100, Timeout.Infinite);
            new Thread(ReceiveLoop) { IsBackground = true, Name = "SIP receive" }.Start();
        }

        /// <summary>
        /// The Contact URI of user on this stack's binding.
        /// </summary>
        public string GetContact(string user)
        {
            return "sip:" + user + "@" + LocalEndPoint;
        }

        /// <summary>
        /// A new out-of-dialog request: new Call-ID and From tag, CSeq 1.
        /// </summary>
        public SIP_Request CreateRequest(string method, SIP_Uri requestUri, string to, string from)
        {
            SIP_Request request = new SIP_Request(method, requestUri.ToString());
            request.AddHeader("Max-Forwards", "70");
            request.AddHeader("To", to);
            request.AddHeader("From", from + ";tag=" + NewId());
            request.AddHeader("Call-ID", NewId() + "@" + LocalEndPoint.Address);
            request.AddHeader("CSeq", "1 " + method);
            return request;
        }

        /// <summary>
        /// A transaction that sends request to target when started. A request without a Via gets
        /// one with a new branch; a CANCEL keeps the Via of its INVITE.
        /// </summary>
        public SIP_ClientTransaction CreateClientTransaction(SIP_Request request, IPEndPoint target)
        {
            if (request.GetHeader("Via") == null)
            {
                request.Headers.Insert(0, new KeyValuePair<string, string>("Via", "SIP/2.0/UDP " + LocalEndPoint + ";branch=z9hG4bK" + NewId()));
            }
            return new SIP_ClientTransaction(this, request, target);
        }

        /// <summary>
        /// The dialog that the answer to an INVITE sets up; in-dialog requests of its Call-ID are
        /// raised on it from now on.
        /// </summary>
        public SIP_Dialog CreateDialog(SIP_Request invite, SIP_Response response, bool isUac)
        {
            SIP_Dialog dialog = new SIP_Dialog(this, invite, response, isUac);
            lock (m_pLock)
            {
                m_pDialogs[dialog.CallID] = dialog;
            }
            return dialog;
        }

        public SIP_UA_Registration CreateRegistration(SIP_Uri server, string aor, string contact, int expires)
        {
            return new SIP_UA_Registration(this, server, aor, contact, expires);
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        internal static SIP_Response CreateResponse(int code, string reason, SIP_Request request, string toTag)
        {
            SIP_Response response = new SIP_Response(code, reason);
            foreach (KeyValuePair<string, string> header in request.Headers)
            {
                if (header.Key == "Via" || header.Key == "From" || header.Key == "Call-ID" || header.Key == "CSeq")
                {
                    response.AddHeader(header.Key, header.Value);
                }
            }
            string to = request.GetHeader("To");
            response.AddHeader("To", SIP_Message.GetParam(to, "tag") == null && toTag != null ? to + ";tag=" + toTag : to);
            return response;
        }

        internal void Add(SIP_Transaction transaction)
        {
            lock (m_pLock)
            {
                m_pTransactions.Add(transaction);
            }
        }

        internal void Remove(SIP_Transaction transaction)
        {
            lock (m_pLock)
            {
                m_pTransactions.Remove(transaction);
            }
        }

        internal void Remove(SIP_Dialog dialog)
        {
            lock (m_pLock)
            {
                m_pDialogs.Remove(dialog.CallID);
            }
        }

        internal void Send(SIP_Message message, IPEndPoint target)
        {
            try
            {
                m_pSocket.SendTo(message.ToByteData(), target);
            }
            catch (Exception)
            {
                // UDP may lose a datagram; the transaction timers resend it or time out.
            }
        }

        /// <summary>
        /// Sends a response back by its top Via.
        /// </summary>
        internal void SendResponse(SIP_Response response)
        {
            string[] sentBy = response.TopVia.Split(';')[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Send(response, SIP_Uri.Parse(sentBy[sentBy.Length - 1]).EndPoint);
        }

        private T Find<T>(Predicate<T> match) where T : SIP_Transaction
        {
            lock (m_pLock)
            {
                return (T)m_pTransactions.Find(t => t is T && match((T)t));
            }
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[65535];
            while (true)
            {
                try
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int count = m_pSocket.ReceiveFrom(buffer, ref remote);
                    Process(SIP_Message.Parse(buffer, count));
                }
                catch (Exception)
                {
                    // A datagram that is no SIP message, or whose handler failed, is dropped.
                }
            }
        }

        private void Process(SIP_Message message)
        {
            string branch = SIP_Message.GetParam(message.TopVia, "branch");
            SIP_Response response = message as SIP_Response;
            if (response != null)
            {
                SIP_ClientTransaction client = Find<SIP_ClientTransaction>(t => t.Branch == branch && t.Request.Method == response.CSeqMethod);
                if (client != null)
                {
                    client.ProcessResponse(response);
                }
                return;
            }
            SIP_Request request = (SIP_Request)message;
            if (request.Method == "ACK")
            {
                // Ends the resending of the final answer to the INVITE of the same call.
                SIP_ServerTransaction invite = Find<SIP_ServerTransaction>(t => t.Request.Method == "INVITE" && t.Request.CallID == request.CallID);
                if (invite != null)
                {
                    invite.ProcessAck();
                }
                return;
            }
            if (request.Method == "CANCEL")
            {
                SIP_ServerTransaction invite = Find<SIP_ServerTransaction>(t => t.Branch == branch && t.Request.Method == "INVITE");
                SendResponse(invite == null ? CreateResponse(481, "Call/Transaction Does Not Exist", request, null) : CreateResponse(200, "OK", request, invite.ToTag));
                if (invite != null)
                {
                    invite.ProcessCancel();
                }
                return;
            }
            SIP_ServerTransaction retransmitted = Find<SIP_ServerTransaction>(t => t.Branch == branch && t.Request.Method == request.Method);
            if (retransmitted != null)
            {
                retransmitted.ProcessRetransmission();
                return;
            }
            SIP_ServerTransaction transaction = new SIP_ServerTransaction(this, request);
            if (SIP_Message.GetParam(request.GetHeader("To"), "tag") != null)
            {
                SIP_Dialog dialog;
                lock (m_pLock)
                {
                    m_pDialogs.TryGetValue(request.CallID, out dialog);
                }
                if (dialog == null)
                {
                    transaction.SendResponse(transaction.CreateResponse(481, "Call/Transaction Does Not Exist"));
                }
                else
                {
                    dialog.OnRequestReceived(transaction);
                }
                return;
            }
            if (RequestReceived != null)
            {
                RequestReceived(this, new SIP_RequestReceivedEventArgs(transaction));
            }
        }

        private void OnTimer(object state)
        {
            SIP_Transaction[] transactions;
            lock (m_pLock)
            {
                transactions = m_pTransactions.ToArray();
            }
            foreach (SIP_Transaction transaction in transactions)
            {
                try
                {
                    transaction.OnTimer(DateTime.Now);
                }
                catch (Exception)
                {
                    // A failing handler must not end the timer.
                }
            }
            m_pTimer.Change(100, Timeout.Infinite);
        }
    }
}
