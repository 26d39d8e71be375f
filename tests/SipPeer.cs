using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LumiSoft.Net;
using LumiSoft.Net.SIP;
using LumiSoft.Net.SIP.Message;
using LumiSoft.Net.SIP.Stack;
using Xunit;

namespace Brasatix.Tests
{
    /// <summary>
    /// The far end of the program under test, on 127.0.0.1:5060 where the shipped settings put
    /// the registrar and the domain: it challenges REGISTER and checks the digest it gets back
    /// (password secret1001), answers the INVITEs the program sends, and calls the program as 1002.
    /// What it sees comes out of Next as "INVITE [uri]", "CANCEL", "BYE" or a status code.
    /// </summary>
    public sealed class SipPeer
    {
        /// <summary>
        /// A fixed nonce lets Register recompute the expected digest without keeping any state per
        /// challenge.
        /// </summary>
        private const string Nonce = "5d41402abc4b2a76";
        private readonly SIP_Stack m_pStack = new SIP_Stack();
        /// <summary>
        /// Written from the stack's threads and read from the test thread, so it needs to be a
        /// thread-safe queue.
        /// </summary>
        private readonly BlockingCollection<string> m_pEvents = new BlockingCollection<string>();

        public SipPeer()
        {
            // The binding has to be set before Start, or the stack has no socket to listen on.
            m_pStack.BindInfo = new IPBindInfo[] { new IPBindInfo(BindInfoProtocol.UDP, IPAddress.Loopback, 5060) };
            m_pStack.RequestReceived += OnRequest;
            m_pStack.Start();
        }

        /// <summary>
        /// The final answer to an INVITE: 200, a failure code, or 0 to ring until canceled.
        /// </summary>
        public int Answer { get; set; } = 200;

        /// <summary>
        /// Hang up this many milliseconds after a call is answered; 0 leaves it to the program.
        /// </summary>
        public int HangUpAfter { get; set; }

        public bool DigestAccepted { get; private set; }

        public void Clear(int answer, int hangUpAfter)
        {
            Answer = answer;
            HangUpAfter = hangUpAfter;
            string old;
            // Drains events left over from earlier tests, so that Next cannot return a stale one.
            while (m_pEvents.TryTake(out old))
            {
            }
        }

        /// <summary>
        /// The next event that starts with prefix, passing over the others.
        /// </summary>
        public string Next(string prefix)
        {
            string item;
            // The 20 s timeout restarts with each item taken. Items that do not match are dropped,
            // not put back.
            while (m_pEvents.TryTake(out item, 20000))
            {
                if (item.StartsWith(prefix))
                {
                    return item;
                }
            }
            throw new Xunit.Sdk.XunitException("The peer saw no " + prefix);
        }

        /// <summary>
        /// Calls the program's binding as 1002.
        /// </summary>
        public void Call()
        {
            SIP_Request invite = m_pStack.CreateRequest("INVITE", SIP_Uri.Parse("sip:1001@127.0.0.1:5070"), "<sip:1001@127.0.0.1>", "<sip:1002@127.0.0.1>");
            invite.AddHeader("Contact", "<sip:1002@127.0.0.1:5060>");
            SIP_ClientTransaction transaction = m_pStack.CreateClientTransaction(invite, new IPEndPoint(IPAddress.Loopback, 5070));
            transaction.ResponseReceived += delegate (object sender, SIP_ResponseReceivedEventArgs e)
            {
                // Every response is recorded as its code, the provisional 180 included.
                m_pEvents.Add(e.Response.StatusCode.ToString());
                if (e.Response.StatusCode == 200)
                {
                    Talk(m_pStack.CreateDialog(invite, e.Response, true));
                }
            };
            transaction.Start();
        }

        private void OnRequest(object sender, SIP_RequestReceivedEventArgs e)
        {
            SIP_ServerTransaction transaction = e.ServerTransaction;
            if (e.Request.Method == "REGISTER")
            {
                Register(transaction);
                return;
            }
            m_pEvents.Add(e.Request.Method + " " + e.Request.RequestUri);
            // The handler is attached before any response goes out, so a CANCEL that arrives while
            // the call is ringing is still recorded.
            transaction.Canceled += delegate { m_pEvents.Add("CANCEL"); };
            transaction.SendResponse(transaction.CreateResponse(180, "Ringing"));
            // With Answer at 0 the call stays at 180, and only a CANCEL from the program ends it.
            if (Answer == 0)
            {
                return;
            }
            // Every final answer other than 200 carries the reason "Decline", whatever its code.
            SIP_Response response = transaction.CreateResponse(Answer, Answer == 200 ? "OK" : "Decline");
            if (Answer == 200)
            {
                response.AddHeader("Contact", "<sip:peer@127.0.0.1:5060>");
                // The dialog and its request handler are set up before the 200 is sent.
                Talk(m_pStack.CreateDialog(e.Request, response, false));
            }
            transaction.SendResponse(response);
        }

        private void Talk(SIP_Dialog dialog)
        {
            dialog.RequestReceived += delegate (object sender, SIP_RequestReceivedEventArgs e)
            {
                e.ServerTransaction.SendResponse(e.ServerTransaction.CreateResponse(200, "OK"));
                // The event is the bare method, for example "BYE", and is added only after the 200
                // has been sent.
                m_pEvents.Add(e.Request.Method);
            };
            if (HangUpAfter > 0)
            {
                // HangUpAfter is read when the dialog forms. The BYE then goes out on a
                // thread-pool continuation.
                Task.Delay(HangUpAfter).ContinueWith(delegate { dialog.CreateTransaction("BYE").Start(); });
            }
        }

        private void Register(SIP_ServerTransaction transaction)
        {
            string authorization = transaction.Request.GetHeader("Authorization");
            if (authorization == null)
            {
                SIP_Response challenge = transaction.CreateResponse(401, "Unauthorized");
                // Offering qop="auth" means the client must return nc and cnonce, which the check
                // below folds in.
                challenge.AddHeader("WWW-Authenticate", "Digest realm=\"127.0.0.1\", nonce=\"" + Nonce + "\", qop=\"auth\"");
                transaction.SendResponse(challenge);
                return;
            }
            // Uses the qop=auth form: MD5(HA1:nonce:nc:cnonce:auth:HA2), where HA1 =
            // MD5(user:realm:password) and HA2 = MD5(REGISTER:uri). A missing parameter reads as
            // "" and so fails the check.
            string expected = MD5(MD5("1001:127.0.0.1:secret1001") + ":" + Nonce + ":" + Param(authorization, "nc") + ":" + Param(authorization, "cnonce")
                + ":auth:" + MD5("REGISTER:" + Param(authorization, "uri")));
            // This holds the result of the latest authorized REGISTER only.
            DigestAccepted = Param(authorization, "username") == "1001" && Param(authorization, "response") == expected;
            transaction.SendResponse(DigestAccepted ? transaction.CreateResponse(200, "OK") : transaction.CreateResponse(403, "Forbidden"));
        }

        private static string Param(string authorization, string name)
        {
            // The name must follow whitespace or a comma, so "nonce" does not match inside
            // "cnonce". For example, ", nc=00000001," yields "00000001". When there is no match,
            // Groups[1].Value is "".
            return Regex.Match(authorization, "[\\s,]" + name + "=\"?([^\",]*)").Groups[1].Value;
        }

        private static string MD5(string text)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // Lower-case hex with the dashes removed, 32 characters, which is the form digest
                // responses use.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }
    }
}
