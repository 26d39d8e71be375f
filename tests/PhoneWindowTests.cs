/*
 * Places and answers calls through the phone window's own controls, read and pressed by reflection
 * on the window's thread. Clear and Call set the SIP peer to answer, decline or call in.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brasatix.SIP.UA.UI;
using LumiSoft.SIP.UA;
using Xunit;

namespace Brasatix.Tests
{
    public class PhoneWindowTests
    {
        private readonly App app;

        public PhoneWindowTests(App app)
        {
            this.app = app;
        }

        private void Call(string number)
        {
            // Use Demo hides the Registration Form and shows the phone, if that has not happened
            // yet.
            app.UseDemo();
            app.Ui(delegate
            {
                App.Field<TextBox>(Global.wfrm_Main, "m_pCallUri").Text = number;
                App.Field<Button>(Global.wfrm_Main, "m_pCall").PerformClick();
            });
        }

        private string Text(wctrl_Call call, string label)
        {
            return app.Ui(() => App.Field<Label>(call, label).Text);
        }

        [Fact]
        public void CallIsAnsweredCountsAndHangsUp()
        {
            app.Peer.Clear(200, 0);
            Call("5551230000");

            Assert.Equal("INVITE sip:5551230000@127.0.0.1", app.Peer.Next("INVITE"));
            wctrl_Call call = app.WaitForCall(SIP_CallState.Active);
            Assert.Equal("sip:5551230000@127.0.0.1", Text(call, "m_pDisplayName"));
            App.WaitFor(() => Text(call, "m_pDuration") != "00:00:00");

            app.Ui(() => App.Field<Button>(call, "m_pHangUp").PerformClick());

            Assert.Equal("BYE", app.Peer.Next("BYE"));
            app.WaitForCall(SIP_CallState.Terminated);
            // The duration is read once the call ends and again 1.5 s later: it must have stopped
            // counting, not been reset.
            string duration = Text(call, "m_pDuration");
            Thread.Sleep(1500);
            Assert.NotEqual("00:00:00", duration);
            Assert.Equal(duration, Text(call, "m_pDuration"));
        }

        [Fact]
        public void DeclinedCallEndsUnansweredAndTheNextCallClearsIt()
        {
            app.Peer.Clear(603, 0);
            Call("5551230001");

            wctrl_Call declined = app.WaitForCall(SIP_CallState.Terminated);
            // The status label takes the peer's final response, and no time is counted for a call
            // that was never answered.
            App.WaitFor(() => Text(declined, "m_pStatus") == "603 Decline");
            Assert.Equal("00:00:00", Text(declined, "m_pDuration"));

            Call("5551230002");

            // Placing the next call removes the ended one: a single control remains and the old
            // one is disposed.
            App.WaitFor(() => app.Calls.Last() != declined);
            Assert.Single(app.Calls);
            Assert.True(declined.IsDisposed);
        }

        [Fact]
        public void AddressWithItsOwnDomainGoesThroughTheProxy()
        {
            app.Peer.Clear(603, 0);
            // This changes the shared settings of the running program, so finally turns the proxy
            // off again for the other tests.
            Account account = Global.m_pSettings.Accounts[0];
            // The shipped ProxyServer is 127.0.0.1:5060, the peer; the domain below resolves nowhere.
            account.UseProxy = true;
            try
            {
                Call("5551230003@sip.example.test");

                // The domain stays in the URI even though the INVITE goes to the proxy, which is
                // the peer.
                Assert.Equal("INVITE sip:5551230003@sip.example.test", app.Peer.Next("INVITE"));
                app.WaitForCall(SIP_CallState.Terminated);
            }
            finally
            {
                account.UseProxy = false;
            }
        }

        [Fact]
        public void IncomingCallHungUpIsDeclined()
        {
            app.UseDemo();
            app.Peer.Clear(200, 0);
            app.Peer.Call();
            wctrl_Call call = app.WaitForCall(SIP_CallState.Incoming);

            app.Ui(() => App.Field<Button>(call, "m_pHangUp").PerformClick());

            // Hanging up a call that is ringing in declines it with 603.
            Assert.Equal("603", app.Peer.Next("603"));
            Assert.Equal(SIP_CallState.Terminated, call.State);
        }
    }
}
