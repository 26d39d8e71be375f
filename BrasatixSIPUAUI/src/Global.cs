using System;
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using System.Web;

using LumiSoft.Net.SIP.Stack;
using LumiSoft.SIP.UA;

namespace Brasatix.SIP.UA.UI
{
    /// <summary>
    /// State that the start, the windows and the HTTP handler share.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// Unregistered copies answer at most 15 HTTP requests a start.
        /// </summary>
        public static bool isRegisteredUser = false;
        public static int RequestCnt = 0;
        public static Settings m_pSettings = null;
        public static SIP_UA_Registration registration = null;
        public static wctrl_CallList m_pCallTab_Calls_Calls = null;
        public static wfrm_Main wfrm_Main = null;
        public static string domainname = "";

        /// <summary>
        /// Sends the registration details to the registration server named by the
        /// RegistrationServer setting, and returns its reply, or the error's message.
        /// </summary>
        public static string MakeRegRequest(string appName, string mac, string key, string name, string mobile, string email)
        {
            try
            {
                string url = ConfigurationManager.AppSettings["RegistrationServer"]
                    + "?appname=" + HttpUtility.UrlEncode(appName) + "&mac=" + HttpUtility.UrlEncode(mac) + "&key=" + HttpUtility.UrlEncode(key)
                    + "&name=" + HttpUtility.UrlEncode(name) + "&mobile=" + HttpUtility.UrlEncode(mobile) + "&email=" + HttpUtility.UrlEncode(email);
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(url);
                }
            }
            catch (Exception x)
            {
                return x.Message;
            }
        }

        /// <summary>
        /// The MAC address of the first network interface that is up and not loopback, or "".
        /// </summary>
        public static string GetMac()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
            return "";
        }
    }
}
