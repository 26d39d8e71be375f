using System;
using System.Windows.Forms;

using Brasatix.SIP.UA.UI;
using LumiSoft.SIP.UA;
using RedCorona.Net;

namespace Brasatix.SIP.UA.Controller
{
    /// <summary>
    /// The start: settings, the main window with its SIP stack, the HTTP auto-dial listener, then
    /// the Registration Form. Closing the main window ends the program.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Global.m_pSettings = new Settings(Application.StartupPath + "\\Settings\\Settings.xml");
            Global.domainname = Global.m_pSettings.m_pCredentials[0].Domain;
            Global.wfrm_Main = new wfrm_Main();
            Global.wfrm_Main.FormClosed += delegate { Application.Exit(); };

            HttpServer server = new HttpServer(Global.m_pSettings.BrasatixSettings[0].ListenerPort);
            server.Handlers.Add(new MyHandler());
            server.Start();

            Application.Run(new wfrm_Registration());
        }
    }
}
