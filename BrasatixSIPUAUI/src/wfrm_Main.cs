/*
 * Builds the phone window and, in its constructor, the one SIP stack that every call row shares.
 * Outgoing calls start from the Call button. Incoming INVITEs arrive on the stack's thread and are
 * passed with Invoke to the window thread, where the call list adds them; any other request
 * outside a dialog gets 501. Registration events update the status label through BeginInvoke.
 * Global.m_pSettings must be loaded before the window is built, since the constructor reads its
 * bindings, credentials and accounts.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using Brasatix.SIP.UA.UI;
using LumiSoft.Net.SIP;
using LumiSoft.Net.SIP.Stack;

namespace LumiSoft.SIP.UA
{
    /// <summary>
    /// The phone window: a number and its Call button, the call list, a Settings entry and the
    /// registration state. Its SIP stack listens on the UDP binding of the settings and
    /// registers each account whose Register is True.
    /// </summary>
    public class wfrm_Main : Form
    {
        private MenuStrip m_pMenu = null;
        internal TextBox m_pCallUri = null;
        private Button m_pCall = null;
        private wctrl_CallList m_pCalls = null;
        private Label m_pRegistrationState = null;
        private SIP_Stack m_pStack = null;

        public wfrm_Main()
        {
            // InitUI runs before the stack starts, so m_pCalls and the registration label exist
            // when the first request or registration event arrives.
            InitUI();
            // SIP events come before the window is first shown; BeginInvoke needs the handle.
            CreateHandle();

            m_pStack = new SIP_Stack();
            m_pStack.BindInfo = Global.m_pSettings.Bindings;
            m_pStack.Credentials.AddRange(Global.m_pSettings.m_pCredentials);
            // The handler is attached before Start, so no request received right after the stack
            // starts goes unhandled.
            m_pStack.RequestReceived += m_pStack_RequestReceived;
            m_pStack.Start();

            // Each registering account overwrites Global.registration, so with several accounts
            // only the last one is kept there, though each still reports to
            // registration_StateChanged.
            foreach (Account account in Global.m_pSettings.Accounts)
            {
                if (account.Register)
                {
                    Global.registration = m_pStack.CreateRegistration(SIP_Uri.Parse(account.RegistrarServer), SIP_Uri.Parse(account.AOR).ToString(), m_pStack.GetContact(account.UserName), account.RegisterInterval);
                    Global.registration.StateChanged += registration_StateChanged;
                    Global.registration.BeginRegister();
                }
            }
        }

        private void InitUI()
        {
            this.ClientSize = new Size(395, 395);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = Brasatix.SIP.UA.Resources.ResManager.GetIcon("app.ico", new Size(16, 16));
            this.Text = "SIP Phone";

            m_pMenu = new MenuStrip();
            ToolStripMenuItem settings = new ToolStripMenuItem("Settings");
            settings.Click += delegate
            {
                using (wfrm_Settings frm = new wfrm_Settings())
                {
                    frm.ShowDialog(this);
                }
            };
            m_pMenu.Items.Add(settings);

            m_pCallUri = new TextBox();
            m_pCallUri.Location = new Point(5, 32);
            m_pCallUri.Size = new Size(300, 20);

            m_pCall = new Button();
            m_pCall.Location = new Point(310, 30);
            m_pCall.Size = new Size(80, 24);
            m_pCall.Text = "Call";
            m_pCall.Click += new EventHandler(m_pCall_Click);

            m_pCalls = new wctrl_CallList();
            m_pCalls.Location = new Point(5, 60);
            m_pCalls.Size = new Size(385, 305);
            m_pCalls.BorderStyle = BorderStyle.Fixed3D;
            m_pCalls.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Published through Global so that code outside this window reaches the same list.
            Global.m_pCallTab_Calls_Calls = m_pCalls;

            m_pRegistrationState = new Label();
            m_pRegistrationState.Location = new Point(5, 370);
            m_pRegistrationState.Size = new Size(385, 20);
            m_pRegistrationState.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_pRegistrationState.Text = "Registration: none";

            this.Controls.AddRange(new Control[] { m_pCallUri, m_pCall, m_pCalls, m_pRegistrationState, m_pMenu });
            this.MainMenuStrip = m_pMenu;
        }

        /// <summary>
        /// Calls sip:[number]@[domain] (or the address typed) from the first account, through its
        /// proxy when UseProxy is set.
        /// </summary>
        internal void m_pCall_Click(object sender, EventArgs e)
        {
            string uri = m_pCallUri.Text.Trim();
            if (uri == "")
            {
                return;
            }
            SIP_Uri to = SIP_Uri.Parse(uri.Contains("@") ? uri : "sip:" + uri + "@" + Global.domainname);
            // Accounts[0] must exist. With UseProxy set, the INVITE goes to the proxy's endpoint,
            // and otherwise to the callee URI's endpoint; the Request-URI is the callee either
            // way.
            Account account = Global.m_pSettings.Accounts[0];
            IPEndPoint target = account.UseProxy ? SIP_Uri.Parse(account.ProxyServer).EndPoint : to.EndPoint;
            // The row sends its INVITE in its own constructor, before AddCall puts it in the list;
            // AddCall also removes the ended rows.
            m_pCalls.AddCall(new wctrl_Call(m_pStack, account, to, target));
        }

        private void m_pStack_RequestReceived(object sender, SIP_RequestReceivedEventArgs e)
        {
            if (e.Request.Method == "INVITE")
            {
                // Invoke, not BeginInvoke, builds the row on the window thread, where wctrl_Call
                // creates its handle. It also holds the receive thread until the row exists and
                // its 180 has been sent.
                Invoke((MethodInvoker)delegate { m_pCalls.AddCall(new wctrl_Call(m_pStack, e.ServerTransaction)); });
            }
            else
            {
                e.ServerTransaction.SendResponse(e.ServerTransaction.CreateResponse(501, "Not Implemented"));
            }
        }

        private void registration_StateChanged(object sender, EventArgs e)
        {
            SIP_UA_Registration registration = (SIP_UA_Registration)sender;
            // The registration's State is read inside the delegate, so the label shows the state
            // at the moment the UI thread runs it.
            BeginInvoke((MethodInvoker)delegate { m_pRegistrationState.Text = "Registration: " + registration.State; });
        }
    }
}
