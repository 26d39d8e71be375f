using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brasatix.SIP.UA.UI;
using LumiSoft.Net.SIP.Stack;
using LumiSoft.SIP.UA;
using Newtonsoft.Json;
using Xunit;

[assembly: AssemblyFixture(typeof(Brasatix.Tests.App))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brasatix.Tests
{
    /// <summary>
    /// Program 1 started once in this process by its own Main, on a thread of its own: the
    /// settings beside this exe, the phone on 127.0.0.1:5070, the HTTP listener on 8081, and the
    /// SIP peer on 127.0.0.1:5060 as its registrar and far end.
    /// </summary>
    public sealed class App : IDisposable
    {
        public readonly SipPeer Peer = new SipPeer();

        public App()
        {
            Thread ui = new Thread(() => typeof(Global).Assembly.EntryPoint.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            WaitFor(() => Global.registration.State == SIP_UA_RegistrationState.Registered && Ui(() => Application.OpenForms.OfType<wfrm_Registration>().Any()));
        }

        public wctrl_Call[] Calls
        {
            get { return Global.m_pCallTab_Calls_Calls.Calls; }
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 20000)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    // Not there yet.
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Condition not met in 20 s.");
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)Global.wfrm_Main.Invoke(func);
        }

        public void Ui(Action action)
        {
            Global.wfrm_Main.Invoke(action);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static T Find<T>(Control owner, string name) where T : Control
        {
            return (T)owner.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Presses "Use Demo" on the Registration Form, once.
        /// </summary>
        public void UseDemo()
        {
            Ui(delegate
            {
                wfrm_Registration form = Application.OpenForms.OfType<wfrm_Registration>().First();
                if (form.Visible)
                {
                    Find<Button>(form, "btnDemo").PerformClick();
                }
            });
        }

        /// <summary>
        /// Starts action on the window's thread, then reads and closes the message box it shows:
        /// caption and text.
        /// </summary>
        public string[] MessageBoxOf(Action action)
        {
            Global.wfrm_Main.BeginInvoke(action);
            Form box = null;
            WaitFor(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
            return Ui(delegate
            {
                string[] shown = { box.Text, Field<string>(box, "msgbox_text") };
                box.Close();
                return shown;
            });
        }

        public static string Get(int port, string pathAndQuery)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString("http://localhost:" + port + pathAndQuery);
            }
        }

        public static Dictionary<string, string> Json(string text)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
        }

        /// <summary>
        /// Waits until the last call of the list is in state.
        /// </summary>
        public wctrl_Call WaitForCall(SIP_CallState state)
        {
            WaitFor(() => Calls.Last().State == state);
            return Calls.Last();
        }

        public void Dispose()
        {
            Ui(() => Global.wfrm_Main.Close());
        }
    }
}
