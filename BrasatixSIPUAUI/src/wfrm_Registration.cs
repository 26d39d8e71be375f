/*
 * A registration window that collects a name, a mobile number and an e-mail. It sends them, with
 * the value from Global.GetMac and two fixed strings, through Global.MakeRegRequest. A matching
 * reply switches to Global.wfrm_Main, and the demo button switches without registering. Both paths
 * hide this form rather than close it. InitializeComponent must run first, because it creates
 * every control and attaches both Click handlers.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Drawing;
using System.ComponentModel;
using Brasatix.SIP.UA.Controller;
using Brasatix.SIP.UA.UI;
using System.Web;
using Newtonsoft.Json;


namespace Brasatix.SIP.UA.UI
{
    public class wfrm_Registration : Form
    {
        internal Panel Panel1;
        internal TextBox txtEmail;
        internal TextBox txtMobile;
        internal TextBox txtName;
        internal Label Label3;
        internal Label Label2;
        internal Label Label1;
        internal Label Label4;
        internal Button btnDemo;
        internal Button btnRegister;
        private Label label5;
        /// <summary>
        /// InitializeComponent never assigns this, so it stays null and Dispose skips it.
        /// </summary>
        private IContainer components = null;

        public wfrm_Registration()
        {
            InitializeComponent();
        }
        private void wfrm_Registration_Load(System.Object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Bypasses registration and its checks completely; this form stays alive while hidden.
        /// </summary>
        private void btnDemo_Click(System.Object sender, System.EventArgs e)
        {
            Global.wfrm_Main.Show();
            this.Hide();
        }
        private void btnRegister_Click(System.Object sender, System.EventArgs e)
        {
            // The | operator evaluates all three checks. Only empty text is rejected, so spaces
            // alone pass.
            if (txtName.Text == "" | txtMobile.Text == "" | txtEmail.Text == "")
            {
                MessageBox.Show("Fill All Valid Information...", "Registration Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                // The name, mobile number and e-mail go as typed, with no format check.
                string res = Global.MakeRegRequest("BrasatixAutoDialerClient", Global.GetMac(), "bonrixdialer", txtName.Text, txtMobile.Text, txtEmail.Text);

                // The reply must equal this text letter for letter after lowercasing. Any other
                // reply counts as a failed registration.
                if (res.ToLower() == "information inserted sucessfully")
                {
                    // The main window is shown before this form hides, so a window stays on
                    // screen. Hiding keeps this form alive rather than closing it.
                    Global.wfrm_Main.Show();
                    this.Hide();
                }
                else
                {
                    // The form stays open with its text intact, so the user can retry or pick the
                    // demo.
                    MessageBox.Show("There Was Some Problem in Registration, Please try Again or use demo version for now.", "Registration Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while controls are added, then resumed once. Register's TabIndex of
        /// 10 puts it before Demo's 11 in tab order.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(wfrm_Registration));
            Panel1 = new Panel();
            txtEmail = new TextBox();
            txtMobile = new TextBox();
            txtName = new TextBox();
            Label3 = new Label();
            Label2 = new Label();
            Label1 = new Label();
            Label4 = new Label();
            btnDemo = new Button();
            btnRegister = new Button();
            label5 = new Label();
            Panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // Panel1
            // 
            Panel1.Controls.Add(txtEmail);
            Panel1.Controls.Add(txtMobile);
            Panel1.Controls.Add(txtName);
            Panel1.Controls.Add(Label3);
            Panel1.Controls.Add(Label2);
            Panel1.Controls.Add(Label1);
            Panel1.Location = new Point(17, 41);
            Panel1.Name = "Panel1";
            Panel1.Size = new Size(329, 117);
            Panel1.TabIndex = 13;
            // 
            // txtEmail
            // 
            txtEmail.Location = new Point(78, 80);
            txtEmail.Name = "txtEmail";
            txtEmail.Size = new Size(238, 20);
            txtEmail.TabIndex = 11;
            // 
            // txtMobile
            // 
            txtMobile.Location = new Point(78, 45);
            txtMobile.Name = "txtMobile";
            txtMobile.Size = new Size(238, 20);
            txtMobile.TabIndex = 10;
            // 
            // txtName
            // 
            txtName.Location = new Point(78, 10);
            txtName.Name = "txtName";
            txtName.Size = new Size(238, 20);
            txtName.TabIndex = 9;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Label3.Location = new Point(7, 80);
            Label3.Name = "Label3";
            Label3.Size = new Size(65, 17);
            Label3.TabIndex = 8;
            Label3.Text = "Email Id :";
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Label2.Location = new Point(15, 45);
            Label2.Name = "Label2";
            Label2.Size = new Size(57, 17);
            Label2.TabIndex = 7;
            Label2.Text = "Mobile :";
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Label1.Location = new Point(19, 10);
            Label1.Name = "Label1";
            Label1.Size = new Size(53, 17);
            Label1.TabIndex = 6;
            Label1.Text = "Name :";
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Underline, GraphicsUnit.Point, ((byte)(0)));
            Label4.Location = new Point(130, 18);
            Label4.Name = "Label4";
            Label4.Size = new Size(111, 17);
            Label4.TabIndex = 12;
            Label4.Text = "REGISTRATION";
            // 
            // btnDemo
            // 
            btnDemo.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            btnDemo.Location = new Point(42, 171);
            btnDemo.Name = "btnDemo";
            btnDemo.Size = new Size(134, 30);
            btnDemo.TabIndex = 11;
            btnDemo.Text = "Use Demo";
            btnDemo.UseVisualStyleBackColor = true;
            btnDemo.Click += new EventHandler(btnDemo_Click);
            // 
            // btnRegister
            // 
            btnRegister.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            btnRegister.Location = new Point(182, 171);
            btnRegister.Name = "btnRegister";
            btnRegister.Size = new Size(134, 30);
            btnRegister.TabIndex = 10;
            btnRegister.Text = "Register";
            btnRegister.UseVisualStyleBackColor = true;
            btnRegister.Click += new EventHandler(btnRegister_Click);
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.ForeColor = Color.Red;
            label5.Location = new Point(32, 232);
            label5.Name = "label5";
            label5.Size = new Size(268, 26);
            label5.TabIndex = 14;
            label5.Text = "*Fill details and register yourself, your software will be \r\nupdraded to full version after approved by administrator.";
            // 
            // wfrm_Registration
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(364, 267);
            this.Controls.Add(label5);
            this.Controls.Add(Panel1);
            this.Controls.Add(Label4);
            this.Controls.Add(btnDemo);
            this.Controls.Add(btnRegister);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "wfrm_Registration";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Registration Form";
            this.Load += new EventHandler(wfrm_Registration_Load);
            Panel1.ResumeLayout(false);
            Panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
