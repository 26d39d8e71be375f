// Stand-in for the LumiSoft.Net library (no package registry serves it): only the members that
// the phone calls. IPBindInfo names the address the SIP stack listens on.
using System.Net;

namespace LumiSoft.Net
{
    /// <summary>
    /// Transport of a binding. The stand-in speaks UDP only.
    /// </summary>
    public enum BindInfoProtocol
    {
        UDP
    }

    /// <summary>
    /// One local address and port to listen on.
    /// </summary>
    public class IPBindInfo
    {
        public IPBindInfo(BindInfoProtocol protocol, IPAddress ip, int port)
        {
            Protocol = protocol;
            EndPoint = new IPEndPoint(ip, port);
        }

        public BindInfoProtocol Protocol { get; private set; }

        public IPEndPoint EndPoint { get; private set; }
    }
}
