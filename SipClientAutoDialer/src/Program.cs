/*
 * Turns the last command-line argument into one HTTP GET against a local service whose port is
 * read from port.txt beside the executable. An argument containing "hangup:" requests a
 * disconnect; anything else is sent as the number to dial, minus its callto, tel or sip prefix.
 * Any failure is printed, and the console waits for a key.
 */
using System;
using System.Net;
using System.IO;
using System.Reflection;

namespace SipClientAutoDialer
{
    class Program
    {
        private static string ProcessInput(string s)
        {
            return s;
        }

        static void Main(string[] args)
        {
            //get the Directory path + port
            string FilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\port.txt";
            try
            {
                string portNumber = "";
                //check port info text file
                FileInfo PortFileInfo = new FileInfo(FilePath);
                if (PortFileInfo.Exists)
                {                    
                    StreamReader portReader = new StreamReader(FilePath);
                    // Only the first line of the file is taken as the port.
                    portNumber = portReader.ReadLine();                    
                    portReader.Close();                    
                }
                string dialNumber = "";
                // Each pass overwrites dialNumber, so only the last argument counts: with args "x"
                // and "/uri:sip:100" the number becomes "100".
                foreach (string arg in args)
                {                    
                    dialNumber = ProcessInput(arg);                    
                }
                
                string query = "";
                // "hangup:" may appear anywhere in the argument, and the disconnect request
                // carries no number.
                if (dialNumber.Contains("hangup:"))
                {
                    query = "http://localhost:" + portNumber + "/autodialdisconnectrequest?&waitresponse=false";
                }
                else
                {
                    // Prefixes are removed one after another, so "/uri:tel:123" becomes "123"; the
                    // number is then escaped into the query, so a leading plus stays a plus.
                    dialNumber = dialNumber.Replace("/uri:callto:", "").Trim();
                    dialNumber = dialNumber.Replace("/uri:tel:", "").Trim();
                    dialNumber = dialNumber.Replace("/uri:sip:", "").Trim();
                    query = "http://localhost:" + portNumber + "/autodialrequest?mobileno=" + Uri.EscapeDataString(dialNumber) + "&waitresponse=false";
                }
                HttpWebRequest hwrequest = (HttpWebRequest)WebRequest.Create(query);
                hwrequest.Method = "GET";
                hwrequest.AllowAutoRedirect = true;
                // The timeout is in milliseconds, so the call gives up after 50 seconds.
                hwrequest.Timeout = 50000;
                hwrequest.KeepAlive = false;
                hwrequest.ContentType = "application/x-www-form-urlencoded";
                hwrequest.Credentials = CredentialCache.DefaultCredentials;
                hwrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 5.01; Windows NT 5.0)";
                // Error status codes and connection failures both throw here and end in the catch
                // below.
                HttpWebResponse hwresponse = (HttpWebResponse)hwrequest.GetResponse();
                Stream answer = hwresponse.GetResponseStream();
                StreamReader sr = new StreamReader(answer);
                String results = sr.ReadToEnd();
                sr.Close();
                results = results.Trim();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Blocks until a key is pressed, keeping the message on screen before the process
                // ends.
                Console.ReadKey();                
            }
        }
    }
}
