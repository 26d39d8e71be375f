// Stand-in for the SIP stack of the LumiSoft.Net library (no package registry serves it): the
// registration of an address-of-record at a registrar, with digest authentication (RFC 2617,
// MD5, with or without qop=auth) from the stack's credentials.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public enum SIP_UA_RegistrationState
    {
        Unregistered,
        Registering,
        Registered,
        Error
    }

    public class SIP_UA_Registration
    {
        private readonly SIP_Stack m_pStack;
        private readonly SIP_Uri m_pServer;
        private readonly string m_AOR;
        private readonly string m_Contact;
        private readonly int m_Expires;
        private readonly string m_CallID = SIP_Stack.NewId();
        private int m_CSeq = 0;
        private Timer m_pRefreshTimer = null;

        internal SIP_UA_Registration(SIP_Stack stack, SIP_Uri server, string aor, string contact, int expires)
        {
            m_pStack = stack;
            m_pServer = server;
            m_AOR = aor;
            m_Contact = contact;
            m_Expires = expires;
            State = SIP_UA_RegistrationState.Unregistered;
        }

        public SIP_UA_RegistrationState State { get; private set; }

        /// <summary>
        /// Raised on the stack's threads.
        /// </summary>
        public event EventHandler StateChanged = null;

        /// <summary>
        /// Sends REGISTER; a 2xx is refreshed at half its interval.
        /// </summary>
        public void BeginRegister()
        {
            if (State != SIP_UA_RegistrationState.Registered)
            {
                SetState(SIP_UA_RegistrationState.Registering);
            }
            Send(null, null);
        }

        private void Send(string authorizationHeader, string authorization)
        {
            SIP_Request request = m_pStack.CreateRequest("REGISTER", m_pServer, "<" + m_AOR + ">", "<" + m_AOR + ">");
            request.SetHeader("Call-ID", m_CallID);
            request.SetHeader("CSeq", (++m_CSeq) + " REGISTER");
            request.AddHeader("Contact", "<" + m_Contact + ">");
            request.AddHeader("Expires", m_Expires.ToString());
            if (authorization != null)
            {
                request.AddHeader(authorizationHeader, authorization);
            }
            SIP_ClientTransaction transaction = m_pStack.CreateClientTransaction(request, m_pServer.EndPoint);
            transaction.ResponseReceived += Transaction_ResponseReceived;
            transaction.TimedOut += delegate { SetState(SIP_UA_RegistrationState.Error); };
            transaction.Start();
        }

        private void Transaction_ResponseReceived(object sender, SIP_ResponseReceivedEventArgs e)
        {
            int code = e.Response.StatusCode;
            SIP_Request request = ((SIP_ClientTransaction)sender).Request;
            string authorizationHeader = code == 407 ? "Proxy-Authorization" : "Authorization";
            if ((code == 401 || code == 407) && request.GetHeader(authorizationHeader) == null)
            {
                string challenge = e.Response.GetHeader(code == 407 ? "Proxy-Authenticate" : "WWW-Authenticate");
                Send(authorizationHeader, Authorize(challenge, request.Method, request.RequestUri));
            }
            else if (code >= 200 && code < 300)
            {
                SetState(SIP_UA_RegistrationState.Registered);
                m_pRefreshTimer = new Timer(delegate { BeginRegister(); }, null, m_Expires * 500, Timeout.Infinite);
            }
            else if (code >= 300)
            {
                SetState(SIP_UA_RegistrationState.Error);
            }
        }

        /// <summary>
        /// The digest answer to a challenge, with the credential of the challenge's realm (else
        /// the first one).
        /// </summary>
        private string Authorize(string challenge, string method, string uri)
        {
            string realm = ChallengeParam(challenge, "realm");
            string nonce = ChallengeParam(challenge, "nonce");
            string opaque = ChallengeParam(challenge, "opaque");
            string qop = ChallengeParam(challenge, "qop");
            bool qopAuth = qop != null && Array.IndexOf(qop.Split(','), "auth") > -1;
            NetworkCredential credential = m_pStack.Credentials.Find(c => c.Domain == realm) ?? m_pStack.Credentials[0];
            string cnonce = SIP_Stack.NewId();
            string ha1 = MD5(credential.UserName + ":" + realm + ":" + credential.Password);
            string ha2 = MD5(method + ":" + uri);
            string response = MD5(ha1 + ":" + nonce + ":" + (qopAuth ? "00000001:" + cnonce + ":auth:" : "") + ha2);
            return "Digest username=\"" + credential.UserName + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri
                + "\", response=\"" + response + "\", algorithm=MD5"
                + (opaque != null ? ", opaque=\"" + opaque + "\"" : "")
                + (qopAuth ? ", qop=auth, nc=00000001, cnonce=\"" + cnonce + "\"" : "");
        }

        private static string ChallengeParam(string challenge, string name)
        {
            Match match = Regex.Match(challenge, "[\\s,]" + name + "\\s*=\\s*(\"(?<v>[^\"]*)\"|(?<v>[^\\s,]*))", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["v"].Value : null;
        }

        private static string MD5(string text)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        private void SetState(SIP_UA_RegistrationState state)
        {
            State = state;
            if (StateChanged != null)
            {
                StateChanged(this, EventArgs.Empty);
            }
        }
    }
}
