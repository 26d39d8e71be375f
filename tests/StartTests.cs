/*
 * Checks what the running program took from the shipped Settings.xml at start, and that it
 * registered with the peer.
 */
using System.Net;
using Brasatix.SIP.UA.UI;
using LumiSoft.Net.SIP.Stack;
using LumiSoft.SIP.UA;
using Xunit;

namespace Brasatix.Tests
{
    public class StartTests
    {
        private readonly App app;

        public StartTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void StartLoadsTheShippedSettingsAndRegistersWithDigest()
        {
            Settings settings = Global.m_pSettings;
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5070), settings.Bindings[0].EndPoint);
            NetworkCredential credential = settings.m_pCredentials[0];
            Assert.Equal(new[] { "1001", "secret1001", "127.0.0.1" }, new[] { credential.UserName, credential.Password, credential.Domain });
            Assert.Equal("127.0.0.1", Global.domainname);
            Account account = settings.Accounts[0];
            Assert.Equal("1001@127.0.0.1", account.AOR);
            Assert.True(account.Register);
            Assert.Equal("127.0.0.1:5060", account.RegistrarServer);
            Assert.Equal(3600, account.RegisterInterval);
            // The HTTP API listens on 8081, and recordings are not saved as MP3.
            Assert.Equal(8081, settings.BrasatixSettings[0].ListenerPort);
            Assert.False(settings.BrasatixSettings[0].SaveAsMp3);

            Assert.Equal(SIP_UA_RegistrationState.Registered, Global.registration.State);
            // The App fixture has already waited for Registered; DigestAccepted shows that the
            // peer took the credential's digest answer.
            Assert.True(app.Peer.DigestAccepted);
        }
    }
}
