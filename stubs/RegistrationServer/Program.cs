// Stand-in for the registration (licence) server that the Registration Form sends its six values
// to. It prints them and always refuses: nothing here approves a registration.
// Usage: mono RegistrationServer.exe [prefix], prefix defaulting to http://localhost:8090/
using System;
using System.Net;
using System.Text;

namespace RegistrationServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8090/");
            listener.Start();
            Console.WriteLine("Registration server stand-in on " + string.Join(" ", listener.Prefixes) + ": every request is refused.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(DateTime.Now + " " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                foreach (string name in context.Request.QueryString.AllKeys)
                {
                    Console.WriteLine("  " + name + " = " + context.Request.QueryString[name]);
                }
                byte[] body = Encoding.UTF8.GetBytes("Registration refused");
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
