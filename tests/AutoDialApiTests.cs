/*
 * Drives the phone through the program's HTTP API on port 8081, with the SIP peer as the far end.
 * Each test checks both the JSON answers and the SIP requests or responses the peer receives,
 * which Peer.Next reads by name. Each test first resets the peer with Clear. Requests with
 * waitresponse=true block until the call ends, so they run on Task.Run while the test moves the
 * call on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LumiSoft.SIP.UA;
using Xunit;

namespace Brasatix.Tests
{
    /// <summary>
    /// MyHandler served by the program's own listener on 8081, driving the phone window. These
    /// make 8 of the 15 requests that an unregistered start answers.
    /// </summary>
    public class AutoDialApiTests
    {
        private static readonly string Recordings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings");
        private readonly App app;

        public AutoDialApiTests(App app)
        {
            this.app = app;
            // xUnit builds this class for each test; UseDemo clicks only while the Registration
            // Form is visible.
            app.UseDemo();
        }

        private static Dictionary<string, string> Get(string pathAndQuery)
        {
            return App.Json(App.Get(8081, pathAndQuery));
        }

        [Fact]
        public void AutoDialCallsTheLastTenDigitsAndDisconnectCancels()
        {
            app.Peer.Clear(0, 0);

            // Twelve digits: the leading 91 is dropped and the last ten, 9876543210, are dialled.
            Dictionary<string, string> answer = Get("/autodialrequest?mobileno=919876543210");

            Assert.Equal("INVITE sip:9876543210@127.0.0.1", app.Peer.Next("INVITE"));
            Assert.Equal("Connect Request Accepted", answer["Callstatus"]);
            Assert.Equal("9876543210", answer["Lastcallno"]);

            Dictionary<string, string> disconnect = Get("/autodialdisconnectrequest");
            Assert.Equal("Disconnect Request Accepted", disconnect["Callstatus"]);
            Assert.Equal("9876543210", disconnect["Lastcallno"]);
            // The call was never answered, so hanging up sends CANCEL, not BYE.
            Assert.Equal("CANCEL", app.Peer.Next("CANCEL"));
            app.WaitForCall(SIP_CallState.Terminated);
        }

        [Fact]
        public void WaitingAutoDialAnswersSuccessWithDurationAndRecordingInCallback()
        {
            app.Peer.Clear(200, 2500);
            Directory.CreateDirectory(Recordings);
            try
            {
                // 09876543211 has eleven digits; the leading 0 is dropped.
                Task<string> request = Task.Run(() => App.Get(8081, "/autodialrequest?mobileno=09876543211&waitresponse=true&callback=jQuery.cb_1"));
                Assert.Equal("INVITE sip:9876543211@127.0.0.1", app.Peer.Next("INVITE"));
                app.WaitForCall(SIP_CallState.Terminated);
                // While the request stays open, the empty file is written again every 500 ms; the
                // loop ends only when the request returns.
                while (!request.Wait(500))
                {
                    // The recording is written after the call has ended.
                    File.WriteAllText(Path.Combine(Recordings, "9876543211_out.wav"), "");
                }

                string text = request.Result;
                Assert.StartsWith("jQuery.cb_1(", text);
                Assert.EndsWith(")", text);
                // "jQuery.cb_1(" is 12 characters, so Substring(12, Length - 13) leaves the JSON
                // between it and the closing parenthesis.
                Dictionary<string, string> answer = App.Json(text.Substring(12, text.Length - 13));
                Assert.Equal("Success", answer["Callstatus"]);
                Assert.Equal("9876543211", answer["Lastcallno"]);
                Assert.NotEqual("00:00:00", answer["Callduration"]);
                Assert.Equal("9876543211_out.wav", answer["Audiofilename"]);
            }
            finally
            {
                // Deletes the folder together with the file in it, so the next run starts without
                // them.
                Directory.Delete(Recordings, true);
            }
        }

        [Fact]
        public void CallNeverAnsweredFailsForBothWaitingRequestsWithoutCallback()
        {
            app.Peer.Clear(0, 0);
            // This callback value does not wrap the answer, which is read below as bare JSON.
            Task<string> request = Task.Run(() => App.Get(8081, "/autodialrequest?mobileno=5550001111&waitresponse=true&callback=alert(1)"));
            app.Peer.Next("INVITE");
            // The INVITE leaves before the window lists the call that the disconnect hangs up.
            app.WaitForCall(SIP_CallState.Calling);

            Dictionary<string, string> disconnect = Get("/autodialdisconnectrequest?waitresponse=true");

            Assert.Equal("CANCEL", app.Peer.Next("CANCEL"));
            Assert.Equal("Fail", disconnect["Callstatus"]);
            Dictionary<string, string> answer = App.Json(request.Result);
            Assert.Equal("Fail", answer["Callstatus"]);
            // The unanswered call reports its duration as "0", not as a 00:00:00 time.
            Assert.Equal("0", answer["Callduration"]);
        }

        [Fact]
        public void ReceiveCallAcceptsAndWaitsUntilTheCallerHangsUp()
        {
            app.Peer.Clear(200, 2500);
            // The peer calls the phone, whose call control then shows its Accept button.
            app.Peer.Call();
            wctrl_Call call = app.WaitForCall(SIP_CallState.Incoming);
            Assert.True(app.Ui(() => App.Field<System.Windows.Forms.Button>(call, "m_pAccept").Visible));

            Dictionary<string, string> answer = Get("/receivecallrequest?waitresponse=true");

            Assert.Equal("200", app.Peer.Next("200"));
            Assert.Equal("Success", answer["Callstatus"]);
            // Lastcallno here is the caller's address, not ten digits.
            Assert.Equal("1002@127.0.0.1", answer["Lastcallno"]);
            Assert.NotEqual("00:00:00", answer["Callduration"]);
        }

        [Fact]
        public void ReceivedCallDisconnectHangsUpAndWaits()
        {
            app.Peer.Clear(200, 0);
            app.Peer.Call();
            app.WaitForCall(SIP_CallState.Incoming);
            // Without waitresponse, the accept answers at once.
            Assert.Equal("Connect Request Accepted", Get("/receivecallrequest")["Callstatus"]);
            // Lets at least one second of the call pass, so the duration below is not 00:00:00.
            Thread.Sleep(1500);

            Dictionary<string, string> answer = Get("/receivedcalldisconnectrequest?waitresponse=true");

            Assert.Equal("BYE", app.Peer.Next("BYE"));
            Assert.Equal("Success", answer["Callstatus"]);
            Assert.Equal("1002@127.0.0.1", answer["Lastcallno"]);
            Assert.NotEqual("00:00:00", answer["Callduration"]);
        }
    }
}
