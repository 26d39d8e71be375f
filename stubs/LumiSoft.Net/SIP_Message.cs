// Stand-in for the LumiSoft.Net library (no package registry serves it): SIP requests and
// responses (RFC 3261) as text, parsed from and written to UDP datagrams.
using System;
using System.Collections.Generic;
using System.Text;

namespace LumiSoft.Net.SIP.Message
{
    /// <summary>
    /// Start line, headers in their order, and a text body.
    /// </summary>
    public abstract class SIP_Message
    {
        private static readonly Dictionary<string, string> m_pCompactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "v", "Via" }, { "f", "From" }, { "t", "To" }, { "i", "Call-ID" }, { "m", "Contact" }, { "c", "Content-Type" }, { "l", "Content-Length" }
        };
        private readonly List<KeyValuePair<string, string>> m_pHeaders = new List<KeyValuePair<string, string>>();

        public string Body { get; set; } = "";

        protected abstract string StartLine { get; }

        /// <summary>
        /// The first value of the header, or null.
        /// </summary>
        public string GetHeader(string name)
        {
            foreach (KeyValuePair<string, string> header in m_pHeaders)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        public List<KeyValuePair<string, string>> Headers
        {
            get { return m_pHeaders; }
        }

        public void AddHeader(string name, string value)
        {
            m_pHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public void SetHeader(string name, string value)
        {
            m_pHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            AddHeader(name, value);
        }

        public string CallID
        {
            get { return GetHeader("Call-ID"); }
        }

        public int CSeqNumber
        {
            get { return Convert.ToInt32(GetHeader("CSeq").Trim().Split(' ')[0]); }
        }

        public string CSeqMethod
        {
            get { string[] cseq = GetHeader("CSeq").Trim().Split(' '); return cseq[cseq.Length - 1].ToUpper(); }
        }

        /// <summary>
        /// The first Via value (a Via header may hold several, comma separated).
        /// </summary>
        public string TopVia
        {
            get { return GetHeader("Via").Split(',')[0].Trim(); }
        }

        /// <summary>
        /// The value of parameter name of a header value: after the closing '>' of a name-addr,
        /// else after its first ';'. "" for a parameter without value, null when it is absent.
        /// </summary>
        public static string GetParam(string headerValue, string name)
        {
            if (headerValue == null)
            {
                return null;
            }
            int close = headerValue.LastIndexOf('>');
            string[] parts = (close > -1 ? headerValue.Substring(close + 1) : headerValue).Split(';');
            for (int i = 1; i < parts.Length; i++)
            {
                string[] pair = parts[i].Split(new char[] { '=' }, 2);
                if (string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Length > 1 ? pair[1].Trim() : "";
                }
            }
            return null;
        }

        public byte[] ToByteData()
        {
            StringBuilder text = new StringBuilder(StartLine + "\r\n");
            foreach (KeyValuePair<string, string> header in m_pHeaders)
            {
                if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    text.Append(header.Key + ": " + header.Value + "\r\n");
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(Body);
            text.Append("Content-Length: " + body.Length + "\r\n\r\n");
            byte[] head = Encoding.UTF8.GetBytes(text.ToString());
            byte[] data = new byte[head.Length + body.Length];
            head.CopyTo(data, 0);
            body.CopyTo(data, head.Length);
            return data;
        }

        /// <summary>
        /// Parses one datagram into a SIP_Request or a SIP_Response.
        /// </summary>
        public static SIP_Message Parse(byte[] data, int count)
        {
            string text = Encoding.UTF8.GetString(data, 0, count);
            int end = text.IndexOf("\r\n\r\n");
            if (end < 0)
            {
                throw new FormatException("SIP message has no end of headers.");
            }
            string[] lines = text.Substring(0, end).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(new char[] { ' ' }, 3);
            SIP_Message message;
            if (start[0].StartsWith("SIP/"))
            {
                message = new SIP_Response(Convert.ToInt32(start[1]), start.Length > 2 ? start[2] : "");
            }
            else
            {
                message = new SIP_Request(start[0].ToUpper(), start[1]);
            }
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                string name = lines[i].Substring(0, colon).Trim();
                string fullName;
                message.AddHeader(m_pCompactNames.TryGetValue(name, out fullName) ? fullName : name, lines[i].Substring(colon + 1).Trim());
            }
            message.Body = text.Substring(end + 4);
            string length = message.GetHeader("Content-Length");
            if (length != null && Convert.ToInt32(length) < message.Body.Length)
            {
                message.Body = message.Body.Substring(0, Convert.ToInt32(length));
            }
            return message;
        }
    }

    public class SIP_Request : SIP_Message
    {
        public SIP_Request(string method, string requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }

        public string Method { get; private set; }

        public string RequestUri { get; private set; }

        protected override string StartLine
        {
            get { return Method + " " + RequestUri + " SIP/2.0"; }
        }
    }

    public class SIP_Response : SIP_Message
    {
        public SIP_Response(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; private set; }

        public string ReasonPhrase { get; private set; }

        protected override string StartLine
        {
            get { return "SIP/2.0 " + StatusCode + " " + ReasonPhrase; }
        }
    }
}
