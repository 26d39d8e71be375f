/*
 * Reads the whole settings XML into a DataSet once, in the constructor, and copies four of its
 * tables into typed lists and arrays: the UDP rows of Bindings, then Credentials, Accounts and
 * BrasatixSettings. Each of these tables must exist, since DataTableCollection gives null for an
 * unknown name and the loop over its Rows then throws. A column missing inside a row does not
 * throw but falls back to the DataUtils default. Program stores the result in Global.m_pSettings,
 * and the windows read it from there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;

using LumiSoft.Net;

namespace LumiSoft.SIP.UA
{
    /// <summary>
    /// The settings file that wfrm_Settings loads and saves: the UDP binding, the credentials,
    /// the accounts and the listener row.
    /// </summary>
    public class Settings
    {
        public List<NetworkCredential> m_pCredentials = new List<NetworkCredential>();
        public List<Account> m_pAccounts = new List<Account>();

        public Settings(string file)
        {
            DataSet dsSettings = new DataSet();
            dsSettings.ReadXml(file);

            List<IPBindInfo> bindings = new List<IPBindInfo>();
            foreach (DataRow dr in dsSettings.Tables["Bindings"].Rows)
            {
                // Protocol is compared upper-cased, so "udp" counts too, and rows of any other
                // protocol are dropped without error.
                if (DataUtils.GetValueString(dr, "Protocol").ToUpper() == "UDP")
                {
                    // IPAddress.Parse throws on an empty or malformed IPAddress cell, which aborts
                    // the constructor; a missing Port gives 0.
                    bindings.Add(new IPBindInfo(BindInfoProtocol.UDP, IPAddress.Parse(DataUtils.GetValueString(dr, "IPAddress")), DataUtils.GetValueInt(dr, "Port")));
                }
            }
            Bindings = bindings.ToArray();

            foreach (DataRow dr in dsSettings.Tables["Credentials"].Rows)
            {
                // Program takes Domain of the first credential as the dialing domain, so this
                // table needs at least one row.
                m_pCredentials.Add(new NetworkCredential(DataUtils.GetValueString(dr, "UserName"), DataUtils.GetValueString(dr, "Password"), DataUtils.GetValueString(dr, "Domain")));
            }

            foreach (DataRow dr in dsSettings.Tables["Accounts"].Rows)
            {
                Account account = new Account();
                account.DisplayName = DataUtils.GetValueString(dr, "DisplayName");
                account.UserName = DataUtils.GetValueString(dr, "UserName");
                account.AOR = DataUtils.GetValueString(dr, "AOR");
                // UseProxy and Register need the text True or False; anything else reads as false,
                // so such an account is neither proxied nor registered.
                account.UseProxy = DataUtils.GetValueBool(dr, "UseProxy");
                account.ProxyServer = DataUtils.GetValueString(dr, "ProxyServer");
                account.Register = DataUtils.GetValueBool(dr, "Register");
                account.RegistrarServer = DataUtils.GetValueString(dr, "RegistrarServer");
                // An interval that is missing or not a whole number becomes 3600; wfrm_Main passes
                // it to CreateRegistration.
                account.RegisterInterval = DataUtils.GetValueInt(dr, "RegisterInterval", 3600);
                m_pAccounts.Add(account);
            }

            List<BrasatixSetting> brasatixSettings = new List<BrasatixSetting>();
            foreach (DataRow dr in dsSettings.Tables["BrasatixSettings"].Rows)
            {
                BrasatixSetting setting = new BrasatixSetting();
                // Program opens the HTTP listener on ListenerPort of the first row, so this table
                // needs one row; a missing port gives 0.
                setting.ListenerPort = DataUtils.GetValueInt(dr, "ListenerPort");
                setting.SaveAsMp3 = DataUtils.GetValueBool(dr, "SaveAsMp3");
                brasatixSettings.Add(setting);
            }
            BrasatixSettings = brasatixSettings.ToArray();
        }

        /// <summary>
        /// The UDP bindings; the SIP stack listens on the first.
        /// </summary>
        public IPBindInfo[] Bindings { get; private set; }

        /// <summary>
        /// Returns the same list object as m_pAccounts, so a change made through either is seen by
        /// both; wfrm_Main dials from element 0.
        /// </summary>
        public List<Account> Accounts
        {
            get { return m_pAccounts; }
        }

        public BrasatixSetting[] BrasatixSettings { get; private set; }
    }

    /// <summary>
    /// A SIP account: who calls go out as, and where it registers.
    /// </summary>
    public class Account
    {
        public string DisplayName { get; set; }

        public string UserName { get; set; }

        public string AOR { get; set; }

        public bool UseProxy { get; set; }

        public string ProxyServer { get; set; }

        public bool Register { get; set; }

        public string RegistrarServer { get; set; }

        public int RegisterInterval { get; set; }
    }

    /// <summary>
    /// The listener and upload row of the settings, as far as the program reads it.
    /// </summary>
    public class BrasatixSetting
    {
        public int ListenerPort { get; set; }

        public bool SaveAsMp3 { get; set; }
    }
}
