/*
 * Works the Registration Form of the running program: Register with an incomplete form, Register
 * with every field filled, and Use Demo. A listener of the test on 8095 takes the one request that
 * Register sends and answers it with a refusal.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brasatix.SIP.UA.UI;
using Xunit;

namespace Brasatix.Tests
{
    public class RegistrationFormTests
    {
        private readonly App app;

        public RegistrationFormTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void RegisterSendsTheSixValuesAndShowsTheRefusal()
        {
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://localhost:8095/");
            server.Start();
            try
            {
                // Accepts one request, answers it with the refusal text and hands back its query
                // values.
                Task<NameValueCollection> received = Task.Run(delegate
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] refusal = Encoding.UTF8.GetBytes("Registration refused");
                    context.Response.OutputStream.Write(refusal, 0, refusal.Length);
                    context.Response.Close();
                    return context.Request.QueryString;
                });
                wfrm_Registration form = app.Ui(() => Application.OpenForms.OfType<wfrm_Registration>().First());
                Button register = App.Find<Button>(form, "btnRegister");
                app.Ui(delegate
                {
                    form.Show();
                    App.Find<TextBox>(form, "txtName").Text = "Asha Rao";
                    // An empty mobile number makes the form incomplete.
                    App.Find<TextBox>(form, "txtMobile").Text = "";
                    App.Find<TextBox>(form, "txtEmail").Text = "asha@example.com";
                });

                Assert.Equal(new[] { "Registration Info", "Fill All Valid Information..." }, app.MessageBoxOf(() => register.PerformClick()));
                // The incomplete form shows its message without sending anything to the server.
                Assert.False(received.IsCompleted);

                app.Ui(() => App.Find<TextBox>(form, "txtMobile").Text = "9876543210");
                string[] shown = app.MessageBoxOf(() => register.PerformClick());

                Assert.Equal("Registration Error", shown[0]);
                // A refusal from the server is shown as a registration error, and the form stays
                // up.
                Assert.StartsWith("There Was Some Problem in Registration", shown[1]);
                NameValueCollection query = received.Result;
                // The six values arrive as query parameters: the app name, this machine's MAC as
                // Global.GetMac gives it, a key, and the three fields.
                Assert.Equal(new[] { "BrasatixAutoDialerClient", Global.GetMac(), "bonrixdialer", "Asha Rao", "9876543210", "asha@example.com" },
                    new[] { "appname", "mac", "key", "name", "mobile", "email" }.Select(name => query[name]));
                Assert.True(app.Ui(() => form.Visible));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void UseDemoShowsThePhoneAndHidesTheForm()
        {
            // UseDemo presses the button only if the form is visible.
            app.UseDemo();

            Assert.True(app.Ui(() => Global.wfrm_Main.Visible));
            Assert.False(app.Ui(() => Application.OpenForms.OfType<wfrm_Registration>().First().Visible));
        }
    }
}
