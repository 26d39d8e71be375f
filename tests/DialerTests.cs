/*
 * Runs the SipClientAutoDialer assembly's Main in this process and checks the request it sends to
 * the port named in port.txt.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Brasatix.Tests
{
    public class DialerTests
    {
        private static string Dial(HttpListener listener, string argument)
        {
            // Takes one request, closes its response empty and returns the path with its query as
            // sent; Result below blocks until that request arrives.
            Task<string> received = Task.Run(delegate
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.Close();
                return context.Request.RawUrl;
            });
            Assembly.Load("SipClientAutoDialer").EntryPoint.Invoke(null, new object[] { new string[] { argument } });
            return received.Result;
        }

        /// <summary>
        /// port.txt beside the dialer holds program 1's ListenerPort; here it points at a
        /// listener of the test for a while.
        /// </summary>
        [Fact]
        public void DialerSendsTheNumberAndTheHangUpToThePortInPortTxt()
        {
            string portFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "port.txt");
            string shipped = File.ReadAllText(portFile);
            Assert.Equal("8081", shipped.Trim());
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8096/");
            listener.Start();
            File.WriteAllText(portFile, "8096");
            try
            {
                // callto: and tel: numbers become mobileno as given, with the + escaped as %2B,
                // and hangup: asks for the disconnect; waitresponse is false in all three.
                Assert.Equal("/autodialrequest?mobileno=5551234567&waitresponse=false", Dial(listener, "/uri:callto:5551234567"));
                Assert.Equal("/autodialrequest?mobileno=%2B15551234567&waitresponse=false", Dial(listener, "/uri:tel:+15551234567"));
                Assert.Equal("/autodialdisconnectrequest?&waitresponse=false", Dial(listener, "hangup:"));
            }
            finally
            {
                listener.Close();
                // Restores the shipped content, so later starts still point at 8081.
                File.WriteAllText(portFile, shipped);
            }
        }
    }
}
