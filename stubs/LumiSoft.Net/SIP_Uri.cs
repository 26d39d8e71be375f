// Stand-in for the LumiSoft.Net library (no package registry serves it): a SIP URI as the phone
// uses it, "sip:user@host:port", also read out of a name-addr such as "Name <sip:...>;tag=1".
using System;
using System.Net;
using System.Net.Sockets;

namespace LumiSoft.Net.SIP
{
    public class SIP_Uri
    {
        public string Scheme { get; private set; }

        public string User { get; private set; }

        public string Host { get; private set; }

        /// <summary>
        /// The port, or 0 where the URI names none (5060 is meant).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Parses a URI; a value without a scheme is taken as sip.
        /// </summary>
        public static SIP_Uri Parse(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            value = value.Trim();
            int open = value.IndexOf('<');
            if (open > -1)
            {
                value = value.Substring(open + 1, value.IndexOf('>') - open - 1);
            }
            SIP_Uri uri = new SIP_Uri();
            uri.Scheme = "sip";
            int colon = value.IndexOf(':');
            if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                uri.Scheme = value.Substring(0, colon).ToLower();
                value = value.Substring(colon + 1);
            }
            value = value.Split(';', '?')[0];
            int at = value.LastIndexOf('@');
            if (at > -1)
            {
                uri.User = value.Substring(0, at);
                value = value.Substring(at + 1);
            }
            colon = value.IndexOf(':');
            uri.Host = colon > -1 ? value.Substring(0, colon) : value;
            uri.Port = colon > -1 ? Convert.ToInt32(value.Substring(colon + 1)) : 0;
            if (uri.Host == "")
            {
                throw new FormatException("SIP URI '" + value + "' names no host.");
            }
            return uri;
        }

        /// <summary>
        /// The address that requests for this URI are sent to.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                IPAddress ip;
                if (!IPAddress.TryParse(Host, out ip))
                {
                    ip = Array.Find(Dns.GetHostAddresses(Host), a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                return new IPEndPoint(ip, Port == 0 ? 5060 : Port);
            }
        }

        public override string ToString()
        {
            return Scheme + ":" + (User != null ? User + "@" : "") + Host + (Port != 0 ? ":" + Port : "");
        }
    }
}
