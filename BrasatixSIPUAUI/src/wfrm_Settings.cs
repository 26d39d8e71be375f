/*
 * Edits the user agent's settings in a window and stores them in the XML file
 * Settings\Settings.xml under the application's startup folder. The constructor first builds every
 * control through InitUI, then, when that file exists, LoadSetting reads it into a DataSet with a
 * declared table layout and copies each table's rows into the text boxes and combos. A list on the
 * left picks which of the panels is shown; all panels share the same bounds, and only the one
 * brought to the front is visible. Save rebuilds the same tables from the control values, the
 * Global.m_pSettings credential and account collections and three values kept hidden since
 * loading. It then writes the XML and reports success or the error in a message box. The controls
 * must exist before loading, and Save relies on LoadSetting having filled the hidden values.
 */
using System;
using System.Net;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using LumiSoft.SIP.UA;
using LumiSoft.Net.STUN.Client;

namespace Brasatix.SIP.UA.UI
{
    /// <summary>
    /// Settings form: a list on the left picks which stacked panel is shown, and the Save button
    /// writes every panel's fields back to the settings XML file.
    /// </summary>
    public class wfrm_Settings : Form
    {
        // Controls

        private ListBox m_pList               = null;
        /// <summary>
        /// Holds the UDP and TCP address and port boxes. These are the only fields where a row's
        /// position in the file, not a column, decides which control it fills.
        /// </summary>
        private Panel   m_panelBindings       = null;
        private Label   m_BindingHeader       = null;
        private Label   m_BProtocolUDP        = null;
        private Label   m_BProtocolUdpName    = null;
        private Label   m_BIpUdp              = null;
        private Label   m_BPortUdp            = null;
        /// <summary>
        /// Receives the IP address from the first Bindings row on load, and is written back as the
        /// "UDP" row on save.
        /// </summary>
        private TextBox m_BIpUdpTxt           = null;
        private TextBox m_BPortUdpTxt         = null;
        private Label   m_BProtocolTCP        = null;
        private Label   m_BProtocolTcpName    = null;
        private Label   m_BIpTcp              = null;
        private Label   m_BPortTcp            = null;
        /// <summary>
        /// Receives the IP address from every Bindings row after the first, so when a file holds
        /// three or more binding rows, the last one is what this box shows.
        /// </summary>
        private TextBox m_BIpTcpTxt           = null;
        private TextBox m_BPortTcpTxt         = null;

        /// <summary>
        /// Panel for the account fields. On save, its values replace only the last entry of
        /// Global.m_pSettings.m_pAccounts; every other account row is copied from that collection.
        /// </summary>
        private Panel   m_panelAccounts              = null;
        private Label   m_AccountsHeader             = null;
        private Label   m_ADisplayname               = null;
        private TextBox m_ADisplaynameTxt            = null;
        private Label   m_AUsername                  = null;
        private TextBox m_AUsernameTxt               = null;
        private Label   m_AAor                       = null;
        private TextBox m_AAorText                   = null;
        private Label   m_AUseProxy                  = null;
        /// <summary>
        /// Two-item combo whose index order is relied on by LoadSetting: index 0 stands for true
        /// and index 1 for false.
        /// </summary>
        private ComboBox m_AUseProxycmb              = null;
        private Label   m_AProxyServer               = null;
        private TextBox m_AProxyServerTxt            = null;
        private Label   m_ARegister                  = null; 
        private ComboBox m_ARegistercmb                 = null;
        private Label   m_ARegistrarServer           = null;
        private TextBox m_ARegistrarServerTxt        = null;
        private Label   m_ARegisterInterval          = null;
        /// <summary>
        /// Free text. Save writes whatever is typed here, while LoadSetting passes the stored value
        /// through GetValueInt with 3600 as the fallback.
        /// </summary>
        private TextBox m_ARegisterIntervalTxt       = null;

        /// <summary>
        /// Panel for the credential fields, which on save replace only the last entry of
        /// Global.m_pSettings.m_pCredentials.
        /// </summary>
        private Panel   m_panelCredentials     = null;
        private Label   m_CredentialsHeader    = null;
        private Label   m_CDomain              = null;
        private TextBox m_CDomainTxt           = null;
        private Label   m_CUsername            = null;
        private TextBox m_CUsernameTxt         = null;
        private Label   m_CPassword            = null;
        private TextBox m_CPasswordTxt         = null;

        /// <summary>
        /// Panel holding the single listener port field, stored in the BrasatixSettings table.
        /// </summary>
        private Panel   m_panelListenerSettings = null;
        private Label   m_ListenerHeader        = null;
        private Label   m_BSListenerPort        = null;
        /// <summary>
        /// Copied as plain text in both directions, so the file and the box always hold the same
        /// string.
        /// </summary>
        private TextBox m_BSListenerPortTxt     = null;

        /// <summary>
        /// Panel for the FTP, HTTP and MP3 switches and the upload address and login fields, all
        /// stored in the BrasatixSettings table.
        /// </summary>
        private Panel   m_panelUploadSettings = null;
        private Label   m_FUSLblHeader = null;
        private Label m_FUSLblFtpenable = null;
        /// <summary>
        /// One of three True/False combos on the upload panel. Save reads its Text, and LoadSetting
        /// sets its SelectedItem by string.
        /// </summary>
        private ComboBox m_FtpEnable = null;
        private Label m_FUSLblHttpEnable = null;
        private ComboBox m_HttpEnable = null;
        private Label m_FUSLblSaveAsMp3 = null;
        private ComboBox m_SaveAsMp3 = null;
        private Label m_FUSLblHttpPostUrl = null;
        private TextBox m_HttpPostUrl = null;
        private Label m_FUSLblFtpUrl = null;
        private TextBox m_FtpUrl = null;
        private Label m_FUSLblUserName = null;
        private TextBox m_UpUserName = null;
        private Label m_FUSLblPassword = null;
        private TextBox m_UpPassword = null;
        /// <summary>
        /// Playback file, audio path and GNo have no controls; they are kept from LoadSetting only
        /// so that Save writes the same values back.
        /// </summary>
        private string m_tempPlayFile = null;
        private string m_tempAudioPath = null;
        private string m_tempGNo = null;

        
        /// <summary>
        /// Added to the form itself rather than to any panel, so it stays usable whichever panel is
        /// in front.
        /// </summary>
        private Button m_SaveButton = null;



        /// <summary>
        /// Default constructor.
        /// </summary>
        public wfrm_Settings()
        {
            // Controls must exist before LoadSetting runs, because loading writes straight into
            // their Text and SelectedIndex properties.
            InitUI();

            // With no settings file, the fields keep the blank and "True" defaults set in InitUI.
            if(System.IO.File.Exists(Application.StartupPath + @"\Settings\Settings.xml")){
              
                // LoadSetting has no try block. If ReadXml cannot parse the file, the exception
                // leaves the constructor and no form is returned to the caller.
                LoadSetting(Application.StartupPath + @"\Settings\Settings.xml");
            }
        }

        #region method InitUI

        /// <summary>
        /// Creates every control in code with fixed pixel positions. Each panel's children are
        /// added to that panel before the panel is added to the form, and the order of the
        /// Controls.Add calls on the form sets the starting z-order of the stacked panels.
        /// </summary>
        private void InitUI()
        { 

            // The list is 150 wide and each panel is 500 wide starting at x = 150, so 653 leaves
            // room for the panel borders.
            this.ClientSize = new Size(653 , 403);
            // Centers the window on the screen when it first opens, instead of using the default
            // placement.
            StartPosition = FormStartPosition.CenterScreen;            
            Icon = Brasatix.SIP.UA.Resources.ResManager.GetIcon("app.ico",new System.Drawing.Size(16,16));
            this.Text = "Settings";

            // Selection list that drives m_pList_selectedIndexChanged; it is the only way to
            // change which panel is in front.
            m_pList = new ListBox();
            
            m_pList.Size = new Size(150, 400);
            m_pList.Location = new Point(0,0);
            // With IntegralHeight off, the list keeps the exact 400 px height instead of snapping
            // to a whole number of rows.
            m_pList.IntegralHeight = false;
            // Keeps the list's own font family and changes only the size to 10 points; the panels
            // reuse this family too.
            m_pList.Font = new Font(m_pList.Font.FontFamily, 10);
            // These strings must match the literals tested in m_pList_selectedIndexChanged, or
            // selecting an item shows no panel.
            m_pList.Items.Add("Bindings");
            m_pList.Items.Add("Listener Settings");
            m_pList.Items.Add("Upload Settings");
          
            // No item is selected when the form opens, so this handler first runs on a user click.
            // Until then, the z-order from the Controls.Add calls decides which panel is visible.
            m_pList.SelectedIndexChanged += new EventHandler(m_pList_selectedIndexChanged);
            // The list is the first control added to the form, so it sits at the top of the
            // z-order. It is placed beside the panels and does not overlap them.
            Controls.Add(m_pList);

            m_SaveButton = new Button();
            m_SaveButton.Text = "Save";          
            m_SaveButton.Size = new Size(80, 30);            
            // The button sits at y = 362, below the 350-high panels, so switching panels never
            // covers it.
            m_SaveButton.Location = new Point(350,362);
            // Uses a bold version of the list's font family at the same size, so the button
            // matches the list.
            m_SaveButton.Font = new Font(m_pList.Font.FontFamily, 10, FontStyle.Bold);
            // The handler saves only when the settings file already exists at the fixed path.
            m_SaveButton.Click += new EventHandler(m_SaveButton_Click);
            Controls.Add(m_SaveButton);
           


            #region m_panelBindings

            // Every panel below is built the same way: a 500 by 350 bordered panel, a blue
            // heading, then rows of label and field.
            m_panelBindings = new Panel();
            // The sunken border marks where each panel ends, since the panels are stacked on top
            // of each other.
            m_panelBindings.BorderStyle = BorderStyle.Fixed3D;         
            m_panelBindings.Size = new Size(500, 350);
            // Every panel uses the same bounds and is stacked at (150, 0); only the one brought to
            // front is visible.
            m_panelBindings.Location = new Point(150, 0);
            // The panel's font is set here, but every child below still sets its own font, so
            // changing this line alone has no effect on them.
            m_panelBindings.Font = new Font(m_panelBindings.Font.FontFamily, 10);

                // Each panel heading is a 15 point bold underlined blue label at the top-left
                // corner of its panel.
                m_BindingHeader = new Label();
                m_BindingHeader.Text = "Bindings";
                m_BindingHeader.Location = new Point(5, 5);               
                m_BindingHeader.ForeColor = Color.Blue;
                m_BindingHeader.Size = new Size(200, 30);
                m_BindingHeader.Font = new Font(m_BindingHeader.Font.FontFamily, 15, FontStyle.Bold | FontStyle.Underline);
                m_panelBindings.Controls.Add(m_BindingHeader);

                // Rows are 30 px apart. Labels are at x = 5 and 120 wide, fields at x = 130 and
                // 350 wide, so a field ends at 130 + 350 = 480, inside the 500 px panel.
                m_BProtocolUDP = new Label();
                m_BProtocolUDP.Text = "Protocol: ";
                m_BProtocolUDP.Location = new Point(5, 55);
                m_BProtocolUDP.Size = new Size(120, 20);
                m_BProtocolUDP.Font = new Font(m_BProtocolUDP.Font.FontFamily, 10, FontStyle.Bold);
                m_panelBindings.Controls.Add(m_BProtocolUDP);

                m_BProtocolUdpName = new Label();
                // A fixed label, not an input. Save writes the literal "UDP" and "TCP" into the
                // Protocol column, and LoadSetting never reads that column.
                m_BProtocolUdpName.Text = "UDP";
                m_BProtocolUdpName.Location = new Point(130, 55);
                m_BProtocolUdpName.Size = new Size(350, 20);
                m_BProtocolUdpName.Font = new Font(m_BProtocolUdpName.Font.FontFamily, 10, FontStyle.Bold);
                m_panelBindings.Controls.Add(m_BProtocolUdpName);

                m_BIpUdp = new Label();
                m_BIpUdp.Text = "IP Address: ";             
                m_BIpUdp.Location = new Point(5, 85);
                m_BIpUdp.Size = new Size(120, 20);
                m_BIpUdp.Font = new Font(m_BIpUdp.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BIpUdp);

                // Edited UDP address. It is saved exactly as typed, with no parsing.
                m_BIpUdpTxt = new TextBox();
                m_BIpUdpTxt.Text = "";            
                m_BIpUdpTxt.Location = new Point(130, 85);
                m_BIpUdpTxt.Size = new Size(350, 20);
                m_BIpUdpTxt.Font = new Font(m_BIpUdpTxt.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BIpUdpTxt);

                m_BPortUdp = new Label();
                m_BPortUdp.Text = "Port: ";
                m_BPortUdp.Location = new Point(5, 115);
                m_BPortUdp.Size = new Size(120, 20);
                m_BPortUdp.Font = new Font(m_BPortUdp.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BPortUdp);

                // Shows the UDP port as the integer produced by GetValueInt on load. On save, the
                // typed text goes into the file unchanged.
                m_BPortUdpTxt = new TextBox();
                m_BPortUdpTxt.Text = "";             
                m_BPortUdpTxt.Location = new Point(130, 115);
                m_BPortUdpTxt.Size = new Size(350, 20);
                m_BPortUdpTxt.Font = new Font(m_BPortUdpTxt.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BPortUdpTxt);

                // The TCP group starts at y = 155, leaving a 40 px gap after the UDP port row at y
                // = 115 to separate the two groups.
                m_BProtocolTCP = new Label();
                m_BProtocolTCP.Text = "Protocol: ";
                m_BProtocolTCP.Location = new Point(5, 155);
                m_BProtocolTCP.Size = new Size(120, 20);
                m_BProtocolTCP.Font = new Font(m_BProtocolTCP.Font.FontFamily, 10, FontStyle.Bold);
                m_panelBindings.Controls.Add(m_BProtocolTCP);

                m_BProtocolTcpName = new Label();
                m_BProtocolTcpName.Text = "TCP";
                m_BProtocolTcpName.Location = new Point(130, 155);
                m_BProtocolTcpName.Size = new Size(350, 20);
                m_BProtocolTcpName.Font = new Font(m_BProtocolTcpName.Font.FontFamily, 10, FontStyle.Bold);
                m_panelBindings.Controls.Add(m_BProtocolTcpName);

                m_BIpTcp = new Label();
                m_BIpTcp.Text = "IP Address: ";
                m_BIpTcp.Location = new Point(5, 185);
                m_BIpTcp.Size = new Size(120, 20);
                m_BIpTcp.Font = new Font(m_BIpTcp.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BIpTcp);

                // TCP address box. It takes the IP address of every binding row after the first,
                // and is written as the second, "TCP" row.
                m_BIpTcpTxt = new TextBox();
                m_BIpTcpTxt.Text = "";
                m_BIpTcpTxt.Location = new Point(130, 185);
                m_BIpTcpTxt.Size = new Size(350, 20);
                m_BIpTcpTxt.Font = new Font(m_BIpTcpTxt.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BIpTcpTxt);

                m_BPortTcp = new Label();
                m_BPortTcp.Text = "Port: ";
                m_BPortTcp.Location = new Point(5, 215);
                m_BPortTcp.Size = new Size(120, 20);
                m_BPortTcp.Font = new Font(m_BPortTcp.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BPortTcp);

                // TCP port box, filled the same way as the UDP port, through GetValueInt and
                // Convert.ToString.
                m_BPortTcpTxt = new TextBox();
                m_BPortTcpTxt.Text = "";
                m_BPortTcpTxt.Location = new Point(130, 215);
                m_BPortTcpTxt.Size = new Size(350, 20);
                m_BPortTcpTxt.Font = new Font(m_BPortTcpTxt.Font.FontFamily, 10);
                m_panelBindings.Controls.Add(m_BPortTcpTxt);
            // The earlier a control is added, the higher it sits in the z-order, so the bindings
            // panel is in front until another item is picked.
            Controls.Add(m_panelBindings);

            #endregion

            #region m_panelAccounts

            // Accounts panel, built with the same bounds as the bindings panel so it occupies the
            // same space when brought to the front.
            m_panelAccounts = new Panel();
            m_panelAccounts.BorderStyle = BorderStyle.Fixed3D;         
            m_panelAccounts.Size = new Size(500, 350);
            m_panelAccounts.Location = new Point(150, 0);
            // Takes its font family from m_pList rather than from itself; the size is the same 10
            // points as the other panels.
            m_panelAccounts.Font = new Font(m_pList.Font.FontFamily, 10);
         
                m_AccountsHeader = new Label();
                // In a Label, "&&" displays as a single ampersand instead of marking a mnemonic
                // key.
                m_AccountsHeader.Text = "Accounts && Proxy";
                m_AccountsHeader.Location = new Point(5, 5);               
                m_AccountsHeader.ForeColor = Color.Blue;
                m_AccountsHeader.Size = new Size(200, 30);
                m_AccountsHeader.Font = new Font(m_AccountsHeader.Font.FontFamily, 15, FontStyle.Bold | FontStyle.Underline);
                m_panelAccounts.Controls.Add(m_AccountsHeader);
                               
                m_ADisplayname = new Label();
                m_ADisplayname.Text = "Display Name: ";
                m_ADisplayname.Location = new Point(5, 55);
                m_ADisplayname.Size = new Size(120, 20);
                m_ADisplayname.Font = new Font(m_ADisplayname.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ADisplayname);

                // Display name field, mapped to the DisplayName column of the last Accounts row on
                // both load and save.
                m_ADisplaynameTxt = new TextBox();
                m_ADisplaynameTxt.Text = "";
                m_ADisplaynameTxt.Location = new Point(130, 55);
                m_ADisplaynameTxt.Size = new Size(350, 20);
                m_ADisplaynameTxt.Font = new Font(m_ADisplaynameTxt.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ADisplaynameTxt);


                m_AUsername = new Label();
                m_AUsername.Text = "User Name: ";
                m_AUsername.Location = new Point(5, 85);
                m_AUsername.Size = new Size(120, 20);
                m_AUsername.Font = new Font(m_AUsername.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AUsername);

                m_AUsernameTxt = new TextBox();
                m_AUsernameTxt.Text = "";
                m_AUsernameTxt.Location = new Point(130, 85);
                m_AUsernameTxt.Size = new Size(350, 20);
                m_AUsernameTxt.Font = new Font(m_AUsernameTxt.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AUsernameTxt);

                m_AAor = new Label();
                m_AAor.Text = "AOR: ";
                m_AAor.Location = new Point(5, 115);
                m_AAor.Size = new Size(120, 20);
                m_AAor.Font = new Font(m_AAor.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AAor);

                // AOR field, mapped to the AOR column of the last Accounts row on load and save.
                m_AAorText = new TextBox();
                m_AAorText.Text = "";
                m_AAorText.Location = new Point(130, 115);
                m_AAorText.Size = new Size(350, 20);
                m_AAorText.Font = new Font(m_AAorText.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AAorText);

                m_AUseProxy = new Label();
                m_AUseProxy.Text = "Use Proxy: ";
                m_AUseProxy.Location = new Point(5, 145);
                m_AUseProxy.Size = new Size(120, 20);
                m_AUseProxy.Font = new Font(m_AUseProxy.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AUseProxy);

                m_AUseProxycmb = new ComboBox();
                // Item order matters: index 0 must be "True" and index 1 "False", because
                // LoadSetting maps a true value to index 0 and false to index 1.
                m_AUseProxycmb.Items.Add("True");
                m_AUseProxycmb.Items.Add("False");            
                m_AUseProxycmb.SelectedIndex = 0;               
                // With DropDownList, Text and SelectedItem are always one of the two items, so
                // Save writes only "True" or "False", which GetValueBool reads back.
                m_AUseProxycmb.DropDownStyle = ComboBoxStyle.DropDownList;
                m_AUseProxycmb.Location = new Point(130, 145);
                m_AUseProxycmb.Size = new Size(150, 20);
                m_AUseProxycmb.Font = new Font(m_AUseProxycmb.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AUseProxycmb);


                m_AProxyServer = new Label();
                m_AProxyServer.Text = "Proxy Server: ";
                m_AProxyServer.Location = new Point(5, 175);
                m_AProxyServer.Size = new Size(120, 20);
                m_AProxyServer.Font = new Font(m_AProxyServer.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AProxyServer);

                // Proxy server field, saved as typed. It is kept separate from the Use Proxy
                // combo, so it can hold a value while that combo reads False.
                m_AProxyServerTxt = new TextBox();
                m_AProxyServerTxt.Text = "";
                m_AProxyServerTxt.Location = new Point(130, 175);
                m_AProxyServerTxt.Size = new Size(350, 20);
                m_AProxyServerTxt.Font = new Font(m_AProxyServerTxt.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_AProxyServerTxt);

                m_ARegister = new Label();
                m_ARegister.Text = "Register: ";
                m_ARegister.Location = new Point(5, 205);
                m_ARegister.Size = new Size(120, 20);
                m_ARegister.Font = new Font(m_ARegister.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegister);

                // Same True-then-False item order as the Use Proxy combo, which the index-based
                // selection in LoadSetting depends on.
                m_ARegistercmb = new ComboBox();
                m_ARegistercmb.Items.Add("True");
                m_ARegistercmb.Items.Add("False");
                m_ARegistercmb.SelectedIndex = 0;               
                m_ARegistercmb.DropDownStyle = ComboBoxStyle.DropDownList;
                m_ARegistercmb.Location = new Point(130, 205);
                m_ARegistercmb.Size = new Size(150, 20);
                m_ARegistercmb.Font = new Font(m_ARegistercmb.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegistercmb);

                m_ARegistrarServer = new Label();
                m_ARegistrarServer.Text = "Registrar Server: ";
                m_ARegistrarServer.Location = new Point(5, 235);
                m_ARegistrarServer.Size = new Size(120, 20);
                m_ARegistrarServer.Font = new Font(m_ARegistrarServer.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegistrarServer);

                // Registrar server field, saved as typed into the RegistrarServer column.
                m_ARegistrarServerTxt = new TextBox();
                m_ARegistrarServerTxt.Text = "";
                m_ARegistrarServerTxt.Location = new Point(130, 235);
                m_ARegistrarServerTxt.Size = new Size(350, 20);
                m_ARegistrarServerTxt.Font = new Font(m_ARegistrarServerTxt.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegistrarServerTxt);

                m_ARegisterInterval = new Label();
                m_ARegisterInterval.Text = "Register Interval: ";
                m_ARegisterInterval.Location = new Point(5, 265);
                m_ARegisterInterval.Size = new Size(120, 20);
                m_ARegisterInterval.Font = new Font(m_ARegisterInterval.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegisterInterval);

                // Interval box. LoadSetting fills it from GetValueInt with a 3600 fallback, so a
                // file with no value shows 3600 here.
                m_ARegisterIntervalTxt = new TextBox();
                m_ARegisterIntervalTxt.Text = "";
                m_ARegisterIntervalTxt.Location = new Point(130, 265);
                m_ARegisterIntervalTxt.Size = new Size(350, 20);
                m_ARegisterIntervalTxt.Font = new Font(m_ARegisterIntervalTxt.Font.FontFamily, 10);
                m_panelAccounts.Controls.Add(m_ARegisterIntervalTxt);

            Controls.Add(m_panelAccounts);
            #endregion

            #region credentials

            // Credentials panel, stacked at the same bounds as the others.
            m_panelCredentials = new Panel();
            m_panelCredentials.BorderStyle = BorderStyle.Fixed3D;           
            m_panelCredentials.Size = new Size(500, 350);
            m_panelCredentials.Location = new Point(150, 0);
            m_panelCredentials.Font = new Font(m_pList.Font.FontFamily, 10);
         
                m_CredentialsHeader = new Label();
                m_CredentialsHeader.Text = "Credentials";
                m_CredentialsHeader.Location = new Point(5, 5);               
                m_CredentialsHeader.ForeColor = Color.Blue;
                m_CredentialsHeader.Size = new Size(200, 30);
                m_CredentialsHeader.Font = new Font(m_CredentialsHeader.Font.FontFamily, 15, FontStyle.Bold | FontStyle.Underline);
                m_panelCredentials.Controls.Add(m_CredentialsHeader);


                m_CDomain = new Label();
                m_CDomain.Text = "Domain: ";
                m_CDomain.Location = new Point(5, 55);
                m_CDomain.Size = new Size(120, 20);
                m_CDomain.Font = new Font(m_CDomain.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CDomain);

                // Domain field. Besides filling this box, LoadSetting and Save both assign the
                // domain to Global.domainname.
                m_CDomainTxt = new TextBox();
                m_CDomainTxt.Text = "";
                m_CDomainTxt.Location = new Point(130, 55);
                m_CDomainTxt.Size = new Size(350, 20);
                m_CDomainTxt.Font = new Font(m_CDomainTxt.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CDomainTxt);
                
                m_CUsername = new Label();
                m_CUsername.Text = "User Name: ";
                m_CUsername.Location = new Point(5, 85);
                m_CUsername.Size = new Size(120, 20);
                m_CUsername.Font = new Font(m_CUsername.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CUsername);

                // Credential user name, kept separate from the account user name on the Accounts
                // panel and stored in a different table.
                m_CUsernameTxt = new TextBox();
                m_CUsernameTxt.Text = "";
                m_CUsernameTxt.Location = new Point(130, 85);
                m_CUsernameTxt.Size = new Size(350, 20);
                m_CUsernameTxt.Font = new Font(m_CUsernameTxt.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CUsernameTxt);


                m_CPassword = new Label();
                m_CPassword.Text = "Password: ";
                m_CPassword.Location = new Point(5, 115);
                m_CPassword.Size = new Size(120, 20);
                m_CPassword.Font = new Font(m_CPassword.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CPassword);

                // Credential password, saved into the Password column of the last credentials row
                // exactly as typed.
                m_CPasswordTxt = new TextBox();
                m_CPasswordTxt.Text = "";
                m_CPasswordTxt.Location = new Point(130, 115);
                m_CPasswordTxt.Size = new Size(350, 20);
                m_CPasswordTxt.Font = new Font(m_CPasswordTxt.Font.FontFamily, 10);
                m_panelCredentials.Controls.Add(m_CPasswordTxt);



            Controls.Add(m_panelCredentials);
            #endregion

            #region Panel Listener Settings
            //--------------------------------------Listener Settings
            m_panelListenerSettings = new Panel();
            // Listener panel, built like the others but with only one editable row.
            m_panelListenerSettings.BorderStyle = BorderStyle.Fixed3D;           
            m_panelListenerSettings.Size = new Size(500, 350);
            m_panelListenerSettings.Location = new Point(150, 0);
            m_panelListenerSettings.Font = new Font(m_pList.Font.FontFamily, 10);
         
            // This block and the upload block build their controls at the outer indentation, but
            // they follow the same heading and row layout as the panels above.
            m_ListenerHeader = new Label();
            m_ListenerHeader.Text = "Listener Settings";
            m_ListenerHeader.Location = new Point(5, 5);           
            m_ListenerHeader.ForeColor = Color.Blue;
            m_ListenerHeader.Size = new Size(200, 30);
            m_ListenerHeader.Font = new Font(m_ListenerHeader.Font.FontFamily, 15, FontStyle.Bold | FontStyle.Underline);
            m_panelListenerSettings.Controls.Add(m_ListenerHeader);


            m_BSListenerPort = new Label();
            m_BSListenerPort.Text = "Listener Port: ";
            m_BSListenerPort.Location = new Point(5, 55);
            m_BSListenerPort.Size = new Size(120, 20);
            m_BSListenerPort.Font = new Font(m_BSListenerPort.Font.FontFamily, 10);
            m_panelListenerSettings.Controls.Add(m_BSListenerPort);

            // Listener port box. Load and save both treat it as a string, so it shows non-numeric
            // text unchanged.
            m_BSListenerPortTxt = new TextBox();
            m_BSListenerPortTxt.Text = "";
            m_BSListenerPortTxt.Location = new Point(130, 55);
            m_BSListenerPortTxt.Size = new Size(350, 20);
            m_BSListenerPortTxt.Font = new Font(m_BSListenerPortTxt.Font.FontFamily, 10);
            m_panelListenerSettings.Controls.Add(m_BSListenerPortTxt);


            // Adding this panel after the accounts and credentials panels places it lower in the
            // z-order than them.
            Controls.Add(m_panelListenerSettings);
            #endregion

            #region Panel Upload Settings
            //--------------------------------------Upload Settings
            m_panelUploadSettings = new Panel();
            // Upload panel. It is the last panel added to the form, so it starts lowest in the
            // z-order.
            m_panelUploadSettings.BorderStyle = BorderStyle.Fixed3D;            
            m_panelUploadSettings.Size = new Size(500, 350);
            m_panelUploadSettings.Location = new Point(150, 0);
            m_panelUploadSettings.Font = new Font(m_panelUploadSettings.Font.FontFamily, 10);

            m_FUSLblHeader = new Label();
            m_FUSLblHeader.Text = "Upload Settings";
            m_FUSLblHeader.Location = new Point(5, 5);
  
            m_FUSLblHeader.ForeColor = Color.Blue;
            m_FUSLblHeader.Size = new Size(200, 30);
            m_FUSLblHeader.Font = new Font(m_FUSLblHeader.Font.FontFamily, 15, FontStyle.Bold | FontStyle.Underline);
            m_panelUploadSettings.Controls.Add(m_FUSLblHeader);


            // FTP Enable
            this.m_FUSLblFtpenable = new System.Windows.Forms.Label();
            // Label for the FTP switch, at the first row position (y = 55) like the other panels'
            // first fields.
            this.m_FUSLblFtpenable.Text = "FTP Upload: ";
            this.m_FUSLblFtpenable.Location = new Point(5, 55);
            this.m_FUSLblFtpenable.Size = new Size(120, 20);
            this.m_FUSLblFtpenable.Font = new Font(this.m_FUSLblFtpenable.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblFtpenable);

            // Item text must be exactly "True" and "False", because LoadSetting selects an item by
            // bool.ToString(), which produces those capitalised strings.
            this.m_FtpEnable = new System.Windows.Forms.ComboBox();
            this.m_FtpEnable.Items.Add("True");
            this.m_FtpEnable.Items.Add("False");
            this.m_FtpEnable.SelectedIndex = 0;
            this.m_FtpEnable.DropDownStyle = ComboBoxStyle.DropDownList;
            this.m_FtpEnable.Location = new Point(130, 55);
            this.m_FtpEnable.Size = new Size(150, 20);
            this.m_FtpEnable.Font = new Font(this.m_FtpEnable.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FtpEnable);
            // HTTP Enable
            this.m_FUSLblHttpEnable = new System.Windows.Forms.Label();
            this.m_FUSLblHttpEnable.Text = "Http Upload: ";
            this.m_FUSLblHttpEnable.Location = new Point(5, 85);
            this.m_FUSLblHttpEnable.Size = new Size(120, 20);
            this.m_FUSLblHttpEnable.Font = new Font(this.m_FUSLblHttpEnable.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblHttpEnable);

            // HTTP switch with the same "True"/"False" items and DropDownList style, so Save
            // writes only those two strings.
            this.m_HttpEnable = new System.Windows.Forms.ComboBox();
            this.m_HttpEnable.Items.Add("True");
            this.m_HttpEnable.Items.Add("False");
            this.m_HttpEnable.SelectedIndex = 0;
            this.m_HttpEnable.DropDownStyle = ComboBoxStyle.DropDownList;
            this.m_HttpEnable.Location = new Point(130, 85);
            this.m_HttpEnable.Size = new Size(150, 20);
            this.m_HttpEnable.Font = new Font(this.m_HttpEnable.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_HttpEnable);
            // SAVE to MP3
            this.m_FUSLblSaveAsMp3 = new System.Windows.Forms.Label();
            this.m_FUSLblSaveAsMp3.Text = "Save As Mp3: ";
            this.m_FUSLblSaveAsMp3.Location = new Point(5, 115);
            this.m_FUSLblSaveAsMp3.Size = new Size(120, 20);
            this.m_FUSLblSaveAsMp3.Font = new Font(this.m_FUSLblSaveAsMp3.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblSaveAsMp3);

            // MP3 switch, loaded through GetValueBool(...).ToString() and saved from Text, just
            // like the FTP and HTTP switches.
            this.m_SaveAsMp3 = new System.Windows.Forms.ComboBox();
            this.m_SaveAsMp3.Items.Add("True");
            this.m_SaveAsMp3.Items.Add("False");
            this.m_SaveAsMp3.SelectedIndex = 0;
            this.m_SaveAsMp3.DropDownStyle = ComboBoxStyle.DropDownList;
            this.m_SaveAsMp3.Location = new Point(130, 115);
            this.m_SaveAsMp3.Size = new Size(150, 20);
            this.m_SaveAsMp3.Font = new Font(this.m_SaveAsMp3.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_SaveAsMp3);
            // FTP URL/IP
            this.m_FUSLblFtpUrl = new System.Windows.Forms.Label();
            this.m_FUSLblFtpUrl.Text = "Ftp URL/IP: ";
            this.m_FUSLblFtpUrl.Location = new Point(5, 145);
            this.m_FUSLblFtpUrl.Size = new Size(120, 20);
            this.m_FUSLblFtpUrl.Font = new Font(this.m_FUSLblFtpUrl.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblFtpUrl);

            // The FTP address row is placed above the HTTP post address row, even though the
            // fields are declared in the other order. Only the Location values set the on-screen
            // order.
            this.m_FtpUrl = new System.Windows.Forms.TextBox();
            this.m_FtpUrl.Text = "";
            this.m_FtpUrl.Location = new Point(130, 145);
            this.m_FtpUrl.Size = new Size(350, 20);
            this.m_FtpUrl.Font = new Font(this.m_FtpUrl.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FtpUrl);
            // HTTP Post URL
            this.m_FUSLblHttpPostUrl = new System.Windows.Forms.Label();
            this.m_FUSLblHttpPostUrl.Text = "Http Post URL: ";
            this.m_FUSLblHttpPostUrl.Location = new Point(5, 175);
            this.m_FUSLblHttpPostUrl.Size = new Size(120, 20);
            this.m_FUSLblHttpPostUrl.Font = new Font(this.m_FUSLblHttpPostUrl.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblHttpPostUrl);

            // HTTP post address, copied as text into the HttpPostUrl column.
            this.m_HttpPostUrl = new System.Windows.Forms.TextBox();
            this.m_HttpPostUrl.Text = "";
            this.m_HttpPostUrl.Location = new Point(130, 175);
            this.m_HttpPostUrl.Size = new Size(350, 20);
            this.m_HttpPostUrl.Font = new Font(this.m_HttpPostUrl.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_HttpPostUrl);
            // UPLOAD USER NAME
            this.m_FUSLblUserName = new System.Windows.Forms.Label();
            this.m_FUSLblUserName.Text = "User Name: ";
            this.m_FUSLblUserName.Location = new Point(5, 205);
            this.m_FUSLblUserName.Size = new Size(120, 20);
            this.m_FUSLblUserName.Font = new Font(this.m_FUSLblUserName.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblUserName);

            // Upload user name, kept in the BrasatixSettings table, apart from the SIP credential
            // user name.
            this.m_UpUserName = new System.Windows.Forms.TextBox();
            this.m_UpUserName.Text = "";
            this.m_UpUserName.Location = new Point(130, 205);
            this.m_UpUserName.Size = new Size(350, 20);
            this.m_UpUserName.Font = new Font(this.m_UpUserName.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_UpUserName);
            // UPLOAD PASSWORD
            this.m_FUSLblPassword = new System.Windows.Forms.Label();
            this.m_FUSLblPassword.Text = "Password: ";
            this.m_FUSLblPassword.Location = new Point(5, 235);
            this.m_FUSLblPassword.Size = new Size(120, 20);
            this.m_FUSLblPassword.Font = new Font(this.m_FUSLblPassword.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_FUSLblPassword);

            // Upload password, copied as typed into the UpPassword column.
            this.m_UpPassword = new System.Windows.Forms.TextBox();
            this.m_UpPassword.Text = "";
            this.m_UpPassword.Location = new Point(130, 235);
            this.m_UpPassword.Size = new Size(350, 20);
            this.m_UpPassword.Font = new Font(this.m_UpPassword.Font.FontFamily, 10);
            this.m_panelUploadSettings.Controls.Add(this.m_UpPassword);


            // Adding this panel last finishes the control tree. Nothing on the form changes
            // afterwards until LoadSetting or the list handler runs.
            Controls.Add(m_panelUploadSettings);
            #endregion
        }

        #endregion

        /// <summary>
        /// Fills the controls from a settings XML file. The table schema is declared first, so
        /// every column exists even if the file leaves it out, and missing values come back through
        /// the DataUtils defaults.
        /// </summary>
        public void LoadSetting(string file)
        {
             // Both checks run before any control is changed, so a bad argument leaves the form as
             // it was.
             if(file == null){
                // A null name is rejected here before the DataSet is built or any file is opened.
                throw new ArgumentNullException("file");
            }
            // Only the exact empty string is rejected here; a name made of spaces reaches ReadXml.
            if(file == string.Empty){
                throw new ArgumentException("Argument 'file' value must be specified.");
            }
          
                // Create temp dataset and set defaults.                  
            DataSet dsTemp = new DataSet("Settings");

                // Add Bindings table
            DataTable dbBindings = dsTemp.Tables.Add("Bindings");
            // Declaring the columns before ReadXml means a row missing an element still has that
            // column, so the GetValue calls below find every column.
            dbBindings.Columns.Add("Protocol");
            dbBindings.Columns.Add("IPAddress");
            dbBindings.Columns.Add("Port");
            
                // Add Credentials table
            DataTable dbCredentials = dsTemp.Tables.Add("Credentials");
            dbCredentials.Columns.Add("UserName");
            dbCredentials.Columns.Add("Password");
            dbCredentials.Columns.Add("Domain");

                // Add Accounts table
            DataTable dbAccounts = dsTemp.Tables.Add("Accounts");
            // The StunServer column is declared so the schema matches what Save writes, but no
            // control reads it.
            dbAccounts.Columns.Add("DisplayName");
            dbAccounts.Columns.Add("UserName");
            dbAccounts.Columns.Add("AOR");
            dbAccounts.Columns.Add("UseProxy");
            dbAccounts.Columns.Add("ProxyServer");
            dbAccounts.Columns.Add("Register");
            dbAccounts.Columns.Add("RegistrarServer");
            dbAccounts.Columns.Add("RegisterInterval");
            dbAccounts.Columns.Add("StunServer");

                // Add EXTRA
            DataTable dbBrasatixSettings = dsTemp.Tables.Add("BrasatixSettings");
            // GNo, PlayFile and AudioPath are declared here and are read into the hidden fields,
            // since they have no controls.
            dbBrasatixSettings.Columns.Add("ListenerPort");
            dbBrasatixSettings.Columns.Add("GNo");
            dbBrasatixSettings.Columns.Add("PlayFile");
            dbBrasatixSettings.Columns.Add("AudioPath");
            dbBrasatixSettings.Columns.Add("FtpEnable");
            dbBrasatixSettings.Columns.Add("HttpEnable");
            dbBrasatixSettings.Columns.Add("SaveAsMp3");
            dbBrasatixSettings.Columns.Add("FtpUrl");
            dbBrasatixSettings.Columns.Add("HttpPostUrl");
            dbBrasatixSettings.Columns.Add("UpUserName");
            dbBrasatixSettings.Columns.Add("UpPassword");

                                 
                  // Load settings.
            dsTemp.ReadXml(file);                
                                
                    // Set Bindings
            bool isUdpSet = false;
            // Rows are read in file order. Position, not the Protocol column, decides which
            // protocol a row fills, so a file with TCP first would load TCP values into the UDP
            // boxes.
            foreach(DataRow dr in dbBindings.Rows)
            {
                // The flag marks that the first row has been used. If the table is empty, neither
                // branch runs and all four binding boxes keep their blank InitUI text.
                if (!isUdpSet)
                {
                    // UDP address from the first row only, because the flag set just below sends
                    // every later row to the TCP branch.
                    m_BIpUdpTxt.Text = DataUtils.GetValueString(dr, "IPAddress");
                    // The port is read through GetValueInt and formatted back to text, so the box
                    // shows the integer that method returns rather than the raw file text.
                    m_BPortUdpTxt.Text = Convert.ToString(DataUtils.GetValueInt(dr, "Port"));
                    // Set after the first row is copied, so every later row, not just the second,
                    // takes the else branch.
                    isUdpSet = true;
                } 
                else
                {
                    // Runs for the second row and any after it; with rows A, B and C, the TCP
                    // boxes end up showing C.
                    m_BIpTcpTxt.Text = DataUtils.GetValueString(dr, "IPAddress");
                    m_BPortTcpTxt.Text = Convert.ToString(DataUtils.GetValueInt(dr, "Port"));
                }
            }                  
            
         

                // Set Credentials and Accounts
            foreach(DataRow dr in dbCredentials.Rows)
            { 
                  // Each credential row overwrites the boxes, so with several rows the boxes show
                  // the last one; with none, they stay blank.
                  m_CUsernameTxt.Text = DataUtils.GetValueString(dr, "UserName");
                  m_CPasswordTxt.Text = DataUtils.GetValueString(dr, "Password");
               
                  m_CDomainTxt.Text = DataUtils.GetValueString(dr, "Domain");
                  // The domain is also published to Global.domainname at load time, so other code
                  // sees it before the user presses Save.
                  Global.domainname = DataUtils.GetValueString(dr, "Domain");
            }
            // As with credentials, only the last account row is left in the controls.
            foreach (DataRow dr in dbAccounts.Rows)
            {
                // Account values are copied for every row, and each row replaces the previous
                // one's values.
                m_ADisplaynameTxt.Text = DataUtils.GetValueString(dr, "DisplayName");
                m_AUsernameTxt.Text = DataUtils.GetValueString(dr, "UserName");
                m_AAorText.Text = DataUtils.GetValueString(dr, "AOR");
                
                // A true value selects index 0 ("True") and anything else selects index 1
                // ("False"), matching the item order set in InitUI.
                if (DataUtils.GetValueBool(dr, "UseProxy"))
                {                   
                    // Index 0 is the "True" item added first in InitUI.
                    m_AUseProxycmb.SelectedIndex = 0;
                }
                else
                {                    
                    m_AUseProxycmb.SelectedIndex = 1;
                }
                // The proxy server text is filled regardless of the UseProxy value, so a stored
                // server still shows when proxying is off.
                m_AProxyServerTxt.Text = DataUtils.GetValueString(dr, "ProxyServer");
                             
                 
                // Same true/false-to-index mapping as Use Proxy, with the same item order in the
                // Register combo.
                if (DataUtils.GetValueBool(dr, "Register"))
                {                   
                    m_ARegistercmb.SelectedIndex = 0;
                }
                else
                {
                    m_ARegistercmb.SelectedIndex = 1;
                }
                // Registrar server text, copied whether or not Register is true.
                m_ARegistrarServerTxt.Text = DataUtils.GetValueString(dr, "RegistrarServer");
                // A missing interval shows 3600; Save writes whatever text is in the box, so the
                // default ends up in the file on the next save.
                m_ARegisterIntervalTxt.Text = Convert.ToString(DataUtils.GetValueInt(dr, "RegisterInterval", 3600));
            }           
              
                // Set listener and upload settings
            foreach(DataRow dr in dbBrasatixSettings.Rows)
            {     
                // The listener port is copied as text, not through GetValueInt, so whatever the
                // file holds is shown unchanged.
                m_BSListenerPortTxt.Text = DataUtils.GetValueString(dr,"ListenerPort");
                // The three hidden values are set only when a BrasatixSettings row exists; with
                // none, they stay null and Save writes null for them.
                m_tempPlayFile = DataUtils.GetValueString(dr, "PlayFile");
                m_tempAudioPath = DataUtils.GetValueString(dr, "AudioPath");
                m_tempGNo = DataUtils.GetValueString(dr, "GNo");

     
                // The combo is selected by item text: GetValueBool(...).ToString() gives "True" or
                // "False", which match the two items exactly.
                m_FtpEnable.SelectedItem = DataUtils.GetValueBool(dr, "FtpEnable").ToString();
                // Selection by item text works the same way as for FTP, so the bool's string form
                // must equal one of the two items.
                m_HttpEnable.SelectedItem = DataUtils.GetValueBool(dr, "HttpEnable").ToString();
                m_SaveAsMp3.SelectedItem = DataUtils.GetValueBool(dr, "SaveAsMp3").ToString();
                // Each string field is assigned on every row, so with several settings rows the
                // last row's values are what Save writes back.
                m_FtpUrl.Text = DataUtils.GetValueString(dr, "FtpUrl");
                m_HttpPostUrl.Text = DataUtils.GetValueString(dr, "HttpPostUrl");
                m_UpUserName.Text = DataUtils.GetValueString(dr, "UpUserName");
                m_UpPassword.Text =  DataUtils.GetValueString(dr, "UpPassword");             
            }     

        
        
        
        }

        /// <summary>
        /// Writes all fields to the given XML file. The argument checks are inside the try, so an
        /// empty or null name shows an error box instead of throwing to the caller, and this holds
        /// for every other failure too.
        /// </summary>
        public void Save(string file)
        {
            try
            {
                // This check sits inside the try, so the catch below turns it into an error box.
                if (file == null)
                {
                    throw new ArgumentNullException("file");
                }
                if (file == string.Empty)
                {
                    throw new ArgumentException("Argument 'file' value must be specified.");
                }

                // The tables and columns use the same names LoadSetting declares, so a saved file
                // loads back into the same fields.
                DataSet dsTemp = new DataSet("NewDataSet");

                // This table gets no columns or rows from this method.
                DataTable dbGeneral = dsTemp.Tables.Add("General");

                // Add Bindings table
                DataTable dbBindings = dsTemp.Tables.Add("Bindings");
                // Bindings columns match the names LoadSetting declares, which is what lets a
                // saved file load back into the same boxes.
                dbBindings.Columns.Add("Protocol");
                dbBindings.Columns.Add("IPAddress");
                dbBindings.Columns.Add("Port");

                // Two rows are written, UDP first and TCP second, because LoadSetting assigns rows
                // by position and reads the first one as UDP.
                for (int i = 0; i < 2; i++)
                {
                    // A new row is taken on each pass; i is only ever 0 or 1 here, so both
                    // branches add a row and the table ends with two.
                    DataRow _RowBinding = dbBindings.NewRow();
                    if (i == 0)
                    {
                        _RowBinding["Protocol"] = "UDP";
                        _RowBinding["IPAddress"] = m_BIpUdpTxt.Text;
                        _RowBinding["Port"] = m_BPortUdpTxt.Text;
                        // The row is added only after all three columns are set, so the table
                        // holds complete rows only.
                        dbBindings.Rows.Add(_RowBinding);
                    }
                    else if (i == 1)
                    {
                        // The second row is always labelled "TCP", whatever the file had before.
                        _RowBinding["Protocol"] = "TCP";
                        _RowBinding["IPAddress"] = m_BIpTcpTxt.Text;
                        _RowBinding["Port"] = m_BPortTcpTxt.Text;
                        dbBindings.Rows.Add(_RowBinding);
                    }
                }

                // Add Credentials table
                DataTable dbCredentials = dsTemp.Tables.Add("Credentials");
                // Credentials columns use the same three names LoadSetting reads.
                dbCredentials.Columns.Add("UserName");
                dbCredentials.Columns.Add("Password");
                dbCredentials.Columns.Add("Domain");

                // One row is written for each entry in Global.m_pSettings.m_pCredentials: the last
                // row, the one the form shows, gets the form values and the others keep their own.
                // If that collection is empty, no credential row is written, and the domain global
                // is not updated.
                foreach (NetworkCredential p in Global.m_pSettings.m_pCredentials)
                {
                    // For NetworkCredential, == compares references, so exactly the last element
                    // is marked as shown. For example, with three credentials, only the third row
                    // takes the form's values.
                    bool shown = p == Global.m_pSettings.m_pCredentials[Global.m_pSettings.m_pCredentials.Count - 1];
                    // A fresh row is built per credential so the other entries keep their own user
                    // name, password and domain.
                    DataRow _RowCredential = dbCredentials.NewRow();
                    _RowCredential["UserName"] = shown ? m_CUsernameTxt.Text : p.UserName;
                    _RowCredential["Password"] = shown ? m_CPasswordTxt.Text : p.Password;
                    _RowCredential["Domain"] = shown ? m_CDomainTxt.Text : p.Domain;
                    // Global.domainname is updated here together with the file, so the running
                    // program uses the new domain as soon as it is saved.
                    Global.domainname = m_CDomainTxt.Text;
                    // Row order in the file follows the collection order, so on the next load the
                    // last row, the one edited here, is again what the boxes show.
                    dbCredentials.Rows.Add(_RowCredential);
                }


                // Add Accounts table
                DataTable dbAccounts = dsTemp.Tables.Add("Accounts");
                // Accounts columns mirror the schema in LoadSetting, StunServer included.
                dbAccounts.Columns.Add("DisplayName");
                dbAccounts.Columns.Add("UserName");
                dbAccounts.Columns.Add("AOR");
                dbAccounts.Columns.Add("UseProxy");
                dbAccounts.Columns.Add("ProxyServer");
                dbAccounts.Columns.Add("Register");
                dbAccounts.Columns.Add("RegistrarServer");
                dbAccounts.Columns.Add("RegisterInterval");
                dbAccounts.Columns.Add("StunServer");

                // Like credentials, the number of account rows follows
                // Global.m_pSettings.m_pAccounts, and only the last row takes the form values.
                foreach (Account p in Global.m_pSettings.m_pAccounts)
                {
                    // Picks the last account by comparing with the element at Count - 1. If the
                    // collection is empty the loop does not run, so that index is never read.
                    bool shown = p == Global.m_pSettings.m_pAccounts[Global.m_pSettings.m_pAccounts.Count - 1];
                    DataRow _RowAccount = dbAccounts.NewRow();
                    _RowAccount["DisplayName"] = shown ? m_ADisplaynameTxt.Text : p.DisplayName;
                    _RowAccount["UserName"] = shown ? m_AUsernameTxt.Text : p.UserName;
                    _RowAccount["AOR"] = shown ? m_AAorText.Text : p.AOR;
                    // SelectedItem is always set, because InitUI selects index 0 and DropDownList
                    // prevents clearing it, so ToString gives "True" or "False".
                    _RowAccount["UseProxy"] = shown ? m_AUseProxycmb.SelectedItem.ToString() : p.UseProxy.ToString();
                    // Non-shown accounts keep their ProxyServer and other properties, so editing
                    // the form affects only the last account.
                    _RowAccount["ProxyServer"] = shown ? m_AProxyServerTxt.Text : p.ProxyServer;
                    // Register is saved as "True" or "False" text, from the combo item for the
                    // shown row or from the property's ToString for the others.
                    _RowAccount["Register"] = shown ? m_ARegistercmb.SelectedItem.ToString() : p.Register.ToString();
                    _RowAccount["RegistrarServer"] = shown ? m_ARegistrarServerTxt.Text : p.RegistrarServer;
                    // The shown row stores the box text as typed; other rows store their interval
                    // formatted by ToString.
                    _RowAccount["RegisterInterval"] = shown ? m_ARegisterIntervalTxt.Text : p.RegisterInterval.ToString();
                    // The STUN server column is always written empty; no control edits it.
                    _RowAccount["StunServer"] = "";
                    // Accounts are added in collection order, keeping the edited one last for the
                    // next load.
                    dbAccounts.Rows.Add(_RowAccount);
                }

              
                // Add listener and upload settings table
                DataTable dbBrasatixSettings = dsTemp.Tables.Add("BrasatixSettings");
                // The listener and upload columns match the names LoadSetting reads back.
                dbBrasatixSettings.Columns.Add("ListenerPort");
                dbBrasatixSettings.Columns.Add("GNo");
                dbBrasatixSettings.Columns.Add("PlayFile");
                dbBrasatixSettings.Columns.Add("AudioPath");
                dbBrasatixSettings.Columns.Add("FtpEnable");
                dbBrasatixSettings.Columns.Add("HttpEnable");
                dbBrasatixSettings.Columns.Add("SaveAsMp3");
                dbBrasatixSettings.Columns.Add("FtpUrl");
                dbBrasatixSettings.Columns.Add("HttpPostUrl");
                dbBrasatixSettings.Columns.Add("UpUserName");
                dbBrasatixSettings.Columns.Add("UpPassword");

                // Exactly one settings row is written; LoadSetting reads whichever row comes last,
                // so one row is enough.
                DataRow _RowSettings = dbBrasatixSettings.NewRow();
                // The listener port is written as typed, matching LoadSetting, which reads it back
                // as a string.
                _RowSettings["ListenerPort"] = m_BSListenerPortTxt.Text;
                // The hidden values come from the last LoadSetting call; they stay null if no
                // settings file was loaded.
                _RowSettings["GNo"] = m_tempGNo;
                // PlayFile and AudioPath are written back unchanged, since no control can edit
                // them.
                _RowSettings["PlayFile"] = m_tempPlayFile;
                _RowSettings["AudioPath"] = m_tempAudioPath;
                // With DropDownList, Text equals the selected item, so this writes "True" or
                // "False", which GetValueBool reads back on load.
                _RowSettings["FtpEnable"] = this.m_FtpEnable.Text;
                _RowSettings["HttpEnable"] = this.m_HttpEnable.Text;
                _RowSettings["SaveAsMp3"] = this.m_SaveAsMp3.Text;
                _RowSettings["FtpUrl"] = this.m_FtpUrl.Text;
                _RowSettings["HttpPostUrl"] = this.m_HttpPostUrl.Text;
                _RowSettings["UpUserName"] = this.m_UpUserName.Text;
                _RowSettings["UpPassword"] = this.m_UpPassword.Text;
                // The single row is added only after all its columns are set.
                dbBrasatixSettings.Rows.Add(_RowSettings);

                // The file is only written after every table is built, so an exception in an
                // earlier step leaves the existing file untouched.
                dsTemp.WriteXml(file);
                // The success box appears only after WriteXml returns without an exception.
                MessageBox.Show("Details saved successfully...", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception x)
            {
                // The exception is shown and not rethrown, so the caller cannot tell from the
                // method itself whether the file was written.
                MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// On group item selected we must show the panel of the selected group settings.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        public void m_pList_selectedIndexChanged(object sender,EventArgs e)
        {
            // The panel is chosen by the displayed item text, so renaming a list item without
            // changing the matching branch leaves that panel unreachable.
            string selectedItem =  m_pList.SelectedItem.ToString();
            // The comparisons are exact and case-sensitive, so list item text must match each
            // literal character for character.
            if(selectedItem == "Bindings"){

                // Show is called before BringToFront so that a panel hidden earlier becomes
                // visible again when it is raised.
                m_panelBindings.Show();              
                // BringToFront is what actually switches panels, since all of them stay visible at
                // the same bounds; Show only undoes an earlier Hide.
                m_panelBindings.BringToFront();
              
            }
            else if(selectedItem == "Accounts"){

                // Brings the accounts panel forward the same way as the bindings branch.
                m_panelAccounts.Show();               
                m_panelAccounts.BringToFront();

            }
            else if(selectedItem == "Credentials"){
          
                // Same switch for the credentials panel: show it, then raise it above the others.
                m_panelCredentials.Show();               
                m_panelCredentials.BringToFront();
                
            }
            else if (selectedItem == "Listener Settings")
            {
               
                // Raises the listener panel, whose only field is the listener port.
                m_panelListenerSettings.Show();              
                m_panelListenerSettings.BringToFront();

            }
            else if (selectedItem == "Upload Settings")
            {
         
                // Raises the upload panel; the other panels stay behind it at the same bounds.
                m_panelUploadSettings.Show();               
                m_panelUploadSettings.BringToFront();
            }
        }

        /// <summary>
        /// Saving only happens when the settings file already exists. If it is absent, pressing
        /// Save does nothing and no message appears.
        /// </summary>
        public void m_SaveButton_Click(object sender, EventArgs e)
        {
            // The path is built the same way as in the constructor, relative to
            // Application.StartupPath, so the file checked here is the file that was loaded.
            if(System.IO.File.Exists(Application.StartupPath + @"\Settings\Settings.xml")){
                // Save shows its own success or error box, so this handler adds no message of its
                // own.
                Save(Application.StartupPath + @"\Settings\Settings.xml");
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(579, 332);
            this.Name = "wfrm_Settings";
            this.ResumeLayout(false);
        }

    }
}
