/*
 * Exposes an HTTP control API over the softphone's Windows Forms UI. Each request path places,
 * accepts or hangs up a call by driving controls on the main form, then may poll that call until
 * it ends and report the result as indented JSON, or as JSONP when the request names a valid
 * callback. Process parses the path, applies the registration gates, and sends the request to one
 * of four branches. The private helpers read or click controls through the main form's Invoke, so
 * that work runs on the UI thread while the request thread waits. Shared state lives in Global:
 * the request counter, the registration, settings, the main form and the call list. After a call
 * that connected, the code can wait up to about ten seconds for a matching recording file to
 * appear under the Recordings folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using RedCorona.Net;
using LumiSoft.Net;
using LumiSoft.Net.SIP;
using LumiSoft.Net.SIP.Message;
using LumiSoft.Net.SIP.Stack;
using LumiSoft.SIP.UA;
using System.Threading;
namespace Brasatix.SIP.UA.UI
{
    /// <summary>
    /// HTTP handler plugged into the RedCorona server; it has no fields, and everything it touches
    /// is reached through Global.
    /// </summary>
    public class MyHandler : RedCorona.Net.SubstitutingFileReader
	{
        /// <summary>
        /// Builds the whole reply in response.Content on the server's request thread, which stays
        /// blocked through every Thread.Sleep and poll below. Every path, including the exception
        /// path, returns true. Paths that match no branch, and the favicon request, get an empty
        /// body.
        /// </summary>
        public override bool Process(RedCorona.Net.HttpServer server, RedCorona.Net.HttpRequest request, RedCorona.Net.HttpResponse response)
        {
            try
            {
                // audio_filename stays "" when no recording search runs, either because playfile
                // is true or the Recordings folder is missing. In that case the reply's
                // Audiofilename is "", not "NA".
                String mob_no = "", callback = "", json_res = "", inmob = "", wait_response = "", audio_filename = "";
                // Defaults to false, so the recording search runs unless the query explicitly sets
                // playfile to true.
                Boolean playfile = false;
                // Starts at Calling, so a wait loop that finds an empty call list keeps polling
                // instead of ending at once.
                SIP_CallState call_status = SIP_CallState.Calling;
                String call_duration = "";
                // Turns '?' and '&' into '=' and splits, so element 0 is the path. For example,
                // "/autodialrequest?mobileno=001234567890&waitresponse=true" yields
                // "/autodialrequest", "mobileno", "001234567890", "waitresponse", "true". Only
                // element 0 is used; parameter values are read from request.Query.
                String[] url_arr = request.Url.Replace('?', '=').Replace('&', '=').Split('=');
                // Each reply path adds the four keys Lastcallno, Callstatus, Callduration and
                // Audiofilename exactly once, so Add never meets a duplicate key within one
                // request.
                Dictionary<string, string> resDic = new Dictionary<string, string>();

                // While the software is unregistered, each request that reaches here increments
                // the shared Global counter. This class never resets it.
                if (!Global.isRegisteredUser)
                {
                    Global.RequestCnt = Global.RequestCnt + 1;
                    // The counter is tested after the increment, so requests 1 to 15 proceed and
                    // the 16th and every later one get only this text.
                    if (Global.RequestCnt > 15)
                    {
                        response.Content = "Please Register The Software, Contact Administrator";
                        return true;
                    }
                }

                // An empty path or the browser's favicon request skips all dispatch and returns
                // with no content set.
                if (url_arr[0] != "")
                {
                    if (url_arr[0] != "/favicon.ico")
                    {
                        try
                        {
                            // callback is assigned before playfile is parsed. If the playfile
                            // conversion throws, the callback already read is kept and playfile
                            // stays false.
                            callback = System.Convert.ToString(request.Query["callback"]);
                            playfile = System.Convert.ToBoolean(request.Query["playfile"]);
                        }
                        catch (Exception)
                        {
                        }
                        // Any value that is not a dotted identifier is dropped. The reply is then
                        // plain JSON rather than a wrapped function call.
                        if (!IsCallbackName(callback))
                        {
                            callback = "";
                        }
                        // Before any branch runs, any account marked Register requires the single
                        // shared Global.registration to be in the Registered state. If it is not,
                        // the request ends here with a "Not Connected" reply.
                        foreach (Account account in Global.m_pSettings.Accounts)
                        {
                            if (account.Register)
                            {
                                // Only one registration object is checked, whichever account
                                // triggered the test. An account list with no Register entries
                                // skips the gate entirely.
                                if (Global.registration.State != SIP_UA_RegistrationState.Registered)
                                {
                                    resDic.Add("Lastcallno", "NA");
                                    resDic.Add("Callstatus", "Not Connected");
                                    resDic.Add("Callduration", "NA");
                                    resDic.Add("Audiofilename", "NA");

                                    // The dictionary becomes an indented JSON object whose
                                    // property names are the four keys added above.
                                    json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                    if (callback != "")
                                    {
                                        // JSONP form: with callback "cb" the body becomes cb({ ...
                                        // }), with the serialized object as the only argument.
                                        response.Content = callback + "(" + json_res + ")";
                                    }
                                    else
                                    {
                                        response.Content = json_res;
                                    }
                                    return true;
                                }
                            }
                        }
                        // Paths are compared in lower case, so "/AutoDialRequest" reaches this
                        // branch too.
                        if (url_arr[0].ToLower() == "/autodialrequest")
                        {
                            // A missing mobileno makes ToString fail on the lookup result. The
                            // outer catch then answers with status 500 and the exception message.
                            mob_no = request.Query["mobileno"].ToString();

                            // Strips a leading prefix so the dialled value keeps its last ten
                            // characters when it is 11 or 12 long. For example, "001234567890"
                            // (12) becomes "1234567890", and "01234567890" (11) becomes
                            // "1234567890". Values of length 10, or longer than 12, are used
                            // unchanged.
                            if (mob_no.Length > 10 && mob_no.Length == 12)
                            {
                                mob_no = mob_no.Substring(2, (mob_no.Length - 2));
                            }
                            else if (mob_no.Length > 10 && mob_no.Length == 11)
                            {
                                mob_no = mob_no.Substring(1, (mob_no.Length - 1));
                            }

                            // The number is typed into the dial box first and the call button is
                            // pressed afterwards. The pauses give the UI time to apply each step
                            // before the next one reads it.
                            FillValues(mob_no);
                            Thread.Sleep(1000);

                            // Places the call through the form's own call-button handler, which
                            // reads the dial box filled just above.
                            ClickButton();
                            Thread.Sleep(1000);
                            try
                            {
                                // A missing or unreadable waitresponse counts as "false", which
                                // gives the immediate-acknowledgement reply.
                                wait_response = request.Query["waitresponse"].ToString();
                            }
                            catch (Exception)
                            {
                                wait_response = "false";
                            }
                            // Only "true", in any letter case, makes the request wait for the call
                            // to finish. Any other value replies at once.
                            if (wait_response.ToLower() == "true")
                            {
                                while (true)
                                {
                                    // Each pass walks the whole call list: call_status ends up as
                                    // the state of the last call, while call_duration is the
                                    // duration label of the first call, read through
                                    // GetDurationText.
                                    foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                                    {
                                        call_status = call.State;
                                        call_duration = GetDurationText();
                                    }

                                    // The dialled call counts as finished once it is Terminated,
                                    // Disposed or already Terminating.
                                    if (call_status == SIP_CallState.Terminated || call_status == SIP_CallState.Disposed || call_status == SIP_CallState.Terminating)
                                    {
                                        // A duration label still reading "00:00:00" means the call
                                        // never ran, so the reply is Fail. Any other text,
                                        // including "" when no call could be read, is reported as
                                        // Success.
                                        if (call_duration != "00:00:00")
                                        {
                                            // When the caller asked for playfile, no recording
                                            // lookup is done and Audiofilename ends up "".
                                            if (!playfile)
                                            {
                                                // Only recording files last written after this
                                                // moment count, so recordings left over from earlier
                                                // calls to the same number are skipped.
                                                DateTime call_ended = DateTime.Now;
                                                int trycnt = 0;

                                                // The folder sits next to the executable. If it does
                                                // not exist, the search is skipped and
                                                // audio_filename stays "".
                                                if (Directory.Exists(Application.StartupPath + "\\Recordings"))
                                                {
                                                    // Rescans the folder once per second until a
                                                    // matching file appears or ten scans have failed.
                                                    while(true)
                                                    {
                                                        // Cleared before each scan so that the result
                                                        // reflects only this pass over the folder.
                                                        audio_filename = "";
                                                        foreach (string myfile in Directory.GetFiles(Application.StartupPath + "\\Recordings"))
                                                        {
                                                            // A candidate path must contain the dialled number
                                                            // and must not be one of the per-direction
                                                            // _RecIn.wav or _RecOut.wav files. This leaves the
                                                            // combined recording.
                                                            if (myfile.Contains(mob_no) && !myfile.Contains("_RecIn.wav") && !myfile.Contains("_RecOut.wav"))
                                                            {
                                                                // Files written before the end of the call was
                                                                // detected are ignored, and the scan moves on to the
                                                                // next file without changing audio_filename.
                                                                if (Directory.GetLastWriteTime(myfile) > call_ended)
                                                                {
                                                                    audio_filename = myfile;

                                                                    // Follows the SaveAsMp3 flag of the first entry in
                                                                    // the settings list. When it is set, only an .mp3
                                                                    // file is accepted.
                                                                    if (Global.m_pSettings.BrasatixSettings[0].SaveAsMp3 == true)
                                                                    {
                                                                        // Takes everything from the last '.' to the end as
                                                                        // the extension. For example,
                                                                        // "...\\Recordings\\x_1234567890.mp3" gives ".mp3".
                                                                        // The comparison is case-sensitive, so ".MP3" is
                                                                        // rejected.
                                                                        if (audio_filename.Substring(audio_filename.LastIndexOf('.'), audio_filename.Length - audio_filename.LastIndexOf('.')) != ".mp3")
                                                                        {
                                                                            // A matching non-mp3 file is marked "NA" and the
                                                                            // scan continues, in case the mp3 version comes
                                                                            // later in the listing.
                                                                            audio_filename = "NA";
                                                                        }
                                                                        else
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {

                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Each non-matching file resets the result to "NA".
                                                                // Because an accepted file leaves the foreach at
                                                                // once, it is never overwritten by a later file.
                                                                audio_filename = "NA";
                                                            }
                                                        }
                                                        // A real path ends the retry loop. "", "NA" and null
                                                        // all count as no result yet.
                                                        if (audio_filename != "NA" && audio_filename != "" && audio_filename != null)
                                                        {
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            // Trace: failed scans 1 to 9 each sleep one second
                                                            // and retry, and the 10th failure gives up with
                                                            // "NA". That is at most ten scans and about nine
                                                            // seconds of waiting.
                                                            trycnt++;
                                                            if (trycnt < 10)
                                                            {
                                                                Thread.Sleep(1000);
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // The reported number is the trimmed value that was
                                            // dialled, not the raw query text.
                                            resDic.Add("Lastcallno", mob_no);
                                            resDic.Add("Callstatus", "Success");
                                            resDic.Add("Callduration", call_duration);
                                            // Only the file name is returned, without the folder.
                                            // "NA" and "" pass through unchanged.
                                            resDic.Add("Audiofilename", Path.GetFileName(audio_filename));

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            // Set even when the body is a JSONP function call.
                                            response.ContentType = "application/json";
                                        }
                                        else
                                        {
                                            // The Fail reply reports a duration of "0" rather than
                                            // the "00:00:00" label that triggered it.
                                            resDic.Add("Lastcallno", mob_no);
                                            resDic.Add("Callstatus", "Fail");
                                            resDic.Add("Callduration", "0");
                                            resDic.Add("Audiofilename", "NA");

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        // Leaves the polling loop once a Success or Fail reply has
                                        // been written.
                                        break;
                                    }
                                    else
                                    {
                                        // Polls the call list once per second until an end state
                                        // is seen. There is no time limit on this wait.
                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                            else
                            {
                                // Without waiting, the reply only confirms that the dial was
                                // started, one second after the button press.
                                Thread.Sleep(1000);
                                resDic.Add("Lastcallno", mob_no);
                                resDic.Add("Callstatus", "Connect Request Accepted");
                                resDic.Add("Callduration", "0");
                                resDic.Add("Audiofilename", "NA");

                                json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                if (callback != "")
                                {
                                    response.Content = callback + "(" + json_res + ")";
                                }
                                else
                                {
                                    response.Content = json_res;
                                }
                                response.ContentType = "application/json";
                            }
                        }
                        else if (url_arr[0].ToLower() == "/autodialdisconnectrequest")
                        {
                            // Branch that hangs up an outgoing call. It reads the wait flag with
                            // the same default as the dial branch.
                            try
                            {
                                wait_response = request.Query["waitresponse"].ToString();
                            }
                            catch (Exception)
                            {
                                wait_response = "false";
                            }
                            // The number to report and to match recordings against is whatever the
                            // dial box holds, trimmed. It is read on the UI thread before the
                            // hang-up.
                            Global.wfrm_Main.Invoke((MethodInvoker)(() => mob_no = Global.wfrm_Main.m_pCallUri.Text.Trim()));
                            // Every call in the list is told to hang up before the reply is built.
                            Terminatecall();
                            // Read right after the hang-up. When waiting, the poll below replaces
                            // it with a fresh reading.
                            call_duration = GetDurationText();

                            Thread.Sleep(1000);

                            if (wait_response.ToLower() == "true")
                            {
                                while (true)
                                {
                                    foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                                    {
                                        call_status = call.State;
                                        call_duration = GetDurationText();
                                    }

                                    // Unlike the dial branch, Terminating does not end this wait.
                                    // Only Terminated or Disposed does, so the poll continues
                                    // until the hang-up completes.
                                    if (call_status != SIP_CallState.Terminated && call_status != SIP_CallState.Disposed)
                                    {
                                    }
                                    else
                                    {
                                        if (call_duration != "00:00:00")
                                        {
                                            if (!playfile)
                                            {
                                                // The recording search here is the same as in the
                                                // dial branch, but it matches on the number taken
                                                // from the dial box.
                                                DateTime call_ended = DateTime.Now;
                                                int trycnt = 0;

                                                if (Directory.Exists(Application.StartupPath + "\\Recordings"))
                                                {
                                                    while (true)
                                                    {
                                                        audio_filename = "";
                                                        foreach (string myfile in Directory.GetFiles(Application.StartupPath + "\\Recordings"))
                                                        {
                                                            // If the dial box held an untrimmed or edited value,
                                                            // only file paths containing that exact text match.
                                                            if (myfile.Contains(mob_no) && !myfile.Contains("_RecIn.wav") && !myfile.Contains("_RecOut.wav"))
                                                            {
                                                                if (Directory.GetLastWriteTime(myfile) > call_ended)
                                                                {
                                                                    audio_filename = myfile;

                                                                    if (Global.m_pSettings.BrasatixSettings[0].SaveAsMp3 == true)
                                                                    {
                                                                        if (audio_filename.Substring(audio_filename.LastIndexOf('.'), audio_filename.Length - audio_filename.LastIndexOf('.')) != ".mp3")
                                                                        {
                                                                            audio_filename = "NA";
                                                                        }
                                                                        else
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {

                                                                }
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                            }
                                                        }
                                                        if (audio_filename != "NA" && audio_filename != "" && audio_filename != null)
                                                        {
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            trycnt++;
                                                            if (trycnt < 10)
                                                            {
                                                                Thread.Sleep(1000);
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Lastcallno here is the dial box content, so it
                                            // matches whatever the dial branch last typed in, if
                                            // nothing has changed the box since.
                                            resDic.Add("Lastcallno", mob_no);
                                            resDic.Add("Callstatus", "Success");
                                            resDic.Add("Callduration", call_duration);
                                            resDic.Add("Audiofilename", Path.GetFileName(audio_filename));

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        else
                                        {
                                            resDic.Add("Lastcallno", mob_no);
                                            resDic.Add("Callstatus", "Fail");
                                            resDic.Add("Callduration", "0");
                                            resDic.Add("Audiofilename", "NA");

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        break;
                                    }
                                    // Sleeps at the bottom of the loop. The break above skips it
                                    // once a reply is written.
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                // Without waiting, the reply only confirms that the hang-up was
                                // issued.
                                Thread.Sleep(1000);
                                resDic.Add("Lastcallno", mob_no);
                                resDic.Add("Callstatus", "Disconnect Request Accepted");
                                resDic.Add("Callduration", "0");
                                resDic.Add("Audiofilename", "NA");

                                json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                if (callback != "")
                                {
                                    response.Content = callback + "(" + json_res + ")";
                                }
                                else
                                {
                                    response.Content = json_res;
                                }
                                response.ContentType = "application/json";
                            }
                        }
                        else if (url_arr[0].ToLower() == "/receivecallrequest")
                        {
                            // Branch that answers an incoming call. The caller's identity is the
                            // display name of the first call in the list.
                            inmob = getInMobile();
                            // Removes the "sips:" or "sip:" scheme text but leaves any host part.
                            // For a display text of "sip:100@host", inmob is "100@host", and only
                            // file paths containing that whole text match later.
                            inmob = inmob.Replace("sips:", "").Replace("sip:", "");

                            // With no call in the list, getInMobile returns "", so the request
                            // ends here with no content set and nothing is answered.
                            if (inmob == "" || inmob == null)
                            {
                                return true;
                            }
                            // Half-second pauses before and after the Accept click give the UI
                            // time to settle around the answer.
                            Thread.Sleep(500);
                            // Clicks Accept only on the first call in the list.
                            AcceptCall();
                            Thread.Sleep(500);
                            try
                            {
                                wait_response = request.Query["waitresponse"].ToString();
                            }
                            catch (Exception)
                            {
                                wait_response = "false";
                            }

                            if (wait_response.ToLower() == "true")
                            {
                                while (true)
                                {
                                    foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                                    {
                                        call_status = call.State;
                                        call_duration = GetDurationText();
                                    }

                                    // As in the dial branch, Terminating also counts as the end of
                                    // an accepted call.
                                    if (call_status != SIP_CallState.Terminated && call_status != SIP_CallState.Disposed && call_status != SIP_CallState.Terminating)
                                    {
                                    }
                                    else
                                    {
                                        if (call_duration != "00:00:00")
                                        {
                                            if (!playfile)
                                            {
                                                // The cutoff is taken when the end is detected, so a
                                                // recording finished before that moment is never
                                                // picked.
                                                DateTime call_ended = DateTime.Now;
                                                int trycnt = 0;

                                                if (Directory.Exists(Application.StartupPath + "\\Recordings"))
                                                {
                                                    while (true)
                                                    {
                                                        audio_filename = "";
                                                        foreach (string myfile in Directory.GetFiles(Application.StartupPath + "\\Recordings"))
                                                        {
                                                            // Files are matched on the caller text from the
                                                            // display name rather than on a dialled number.
                                                            if (myfile.Contains(inmob) && !myfile.Contains("_RecIn.wav") && !myfile.Contains("_RecOut.wav"))
                                                            {
                                                                if (Directory.GetLastWriteTime(myfile) > call_ended)
                                                                {
                                                                    audio_filename = myfile;

                                                                    if (Global.m_pSettings.BrasatixSettings[0].SaveAsMp3 == true)
                                                                    {
                                                                        if (audio_filename.Substring(audio_filename.LastIndexOf('.'), audio_filename.Length - audio_filename.LastIndexOf('.')) != ".mp3")
                                                                        {
                                                                            audio_filename = "NA";
                                                                        }
                                                                        else
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {

                                                                }
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                            }
                                                        }
                                                        if (audio_filename != "NA" && audio_filename != "" && audio_filename != null)
                                                        {
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            trycnt++;
                                                            if (trycnt < 10)
                                                            {
                                                                Thread.Sleep(1000);
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // The reported number is the caller text with its
                                            // scheme removed.
                                            resDic.Add("Lastcallno", inmob);
                                            resDic.Add("Callstatus", "Success");
                                            resDic.Add("Callduration", call_duration);
                                            resDic.Add("Audiofilename", Path.GetFileName(audio_filename));

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        else
                                        {
                                            resDic.Add("Lastcallno", inmob);
                                            resDic.Add("Callstatus", "Fail");
                                            resDic.Add("Callduration", "0");
                                            resDic.Add("Audiofilename", "NA");

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        break;
                                    }
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                // The no-wait reply for an accepted call uses the same "Connect
                                // Request Accepted" status as the dial branch.
                                Thread.Sleep(1000);
                                resDic.Add("Lastcallno", inmob);
                                resDic.Add("Callstatus", "Connect Request Accepted");
                                resDic.Add("Callduration", "0");
                                resDic.Add("Audiofilename", "NA");

                                json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                if (callback != "")
                                {
                                    response.Content = callback + "(" + json_res + ")";
                                }
                                else
                                {
                                    response.Content = json_res;
                                }
                                response.ContentType = "application/json";
                            }
                        }
                        else if (url_arr[0].ToLower() == "/receivedcalldisconnectrequest")
                        {
                            // Branch that hangs up an answered call. The waitresponse default is
                            // the same as in the other branches.
                            try
                            {
                                wait_response = request.Query["waitresponse"].ToString();
                            }
                            catch (Exception)
                            {
                                wait_response = "false";
                            }
                            // The caller name is read before the hang-up, so it comes from the
                            // call as it stood when the request arrived.
                            inmob = getInMobile().Replace("sips:", "").Replace("sip:", "");
                            // Hangs up every call in the list, not only the first one whose name
                            // was just read.
                            Terminatecall();
                            call_duration = GetDurationText();

                            Thread.Sleep(1000);

                            if (wait_response.ToLower() == "true")
                            {
                                while (true)
                                {
                                    foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                                    {
                                        call_status = call.State;
                                        call_duration = GetDurationText();
                                    }

                                    // Like the outgoing hang-up branch, this waits for Terminated
                                    // or Disposed and keeps polling while the call is still
                                    // Terminating.
                                    if (call_status != SIP_CallState.Terminated && call_status != SIP_CallState.Disposed)
                                    {
                                    }
                                    else
                                    {
                                        if (call_duration != "00:00:00")
                                        {
                                            if (!playfile)
                                            {
                                                // Same timed recording search as above, keyed on the
                                                // caller text.
                                                DateTime call_ended = DateTime.Now;
                                                int trycnt = 0;

                                                if (Directory.Exists(Application.StartupPath + "\\Recordings"))
                                                {
                                                    while (true)
                                                    {
                                                        audio_filename = "";
                                                        foreach (string myfile in Directory.GetFiles(Application.StartupPath + "\\Recordings"))
                                                        {
                                                            // Matched on the caller text taken before the
                                                            // hang-up.
                                                            if (myfile.Contains(inmob) && !myfile.Contains("_RecIn.wav") && !myfile.Contains("_RecOut.wav"))
                                                            {
                                                                if (Directory.GetLastWriteTime(myfile) > call_ended)
                                                                {
                                                                    audio_filename = myfile;

                                                                    if (Global.m_pSettings.BrasatixSettings[0].SaveAsMp3 == true)
                                                                    {
                                                                        if (audio_filename.Substring(audio_filename.LastIndexOf('.'), audio_filename.Length - audio_filename.LastIndexOf('.')) != ".mp3")
                                                                        {
                                                                            audio_filename = "NA";
                                                                        }
                                                                        else
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {

                                                                }
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                            }
                                                        }
                                                        if (audio_filename != "NA" && audio_filename != "" && audio_filename != null)
                                                        {
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            trycnt++;
                                                            if (trycnt < 10)
                                                            {
                                                                Thread.Sleep(1000);
                                                            }
                                                            else
                                                            {
                                                                audio_filename = "NA";
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Reports the caller text together with the last
                                            // duration label seen before the call ended.
                                            resDic.Add("Lastcallno", inmob);
                                            resDic.Add("Callstatus", "Success");
                                            resDic.Add("Callduration", call_duration);
                                            resDic.Add("Audiofilename", Path.GetFileName(audio_filename));

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        else
                                        {
                                            // Fail reply: the call ended with its duration still
                                            // at "00:00:00", so the answered call never ran.
                                            resDic.Add("Lastcallno", inmob);
                                            resDic.Add("Callstatus", "Fail");
                                            resDic.Add("Callduration", "0");
                                            resDic.Add("Audiofilename", "NA");

                                            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                            if (callback != "")
                                            {
                                                response.Content = callback + "(" + json_res + ")";
                                            }
                                            else
                                            {
                                                response.Content = json_res;
                                            }
                                            response.ContentType = "application/json";
                                        }
                                        break;
                                    }
                                    // One-second poll interval with no upper limit, as in the
                                    // other waiting branches.
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                // Without waiting, the reply only confirms that the hang-up was
                                // issued, after a one-second pause.
                                Thread.Sleep(1000);
                                resDic.Add("Lastcallno", inmob);
                                resDic.Add("Callstatus", "Disconnect Request Accepted");
                                resDic.Add("Callduration", "0");
                                resDic.Add("Audiofilename", "NA");

                                json_res = Newtonsoft.Json.JsonConvert.SerializeObject(resDic, Newtonsoft.Json.Formatting.Indented);

                                if (callback != "")
                                {
                                    response.Content = callback + "(" + json_res + ")";
                                }
                                else
                                {
                                    response.Content = json_res;
                                }
                                response.ContentType = "application/json";
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Any exception that escapes a branch, such as a missing mobileno, becomes a 500
                // reply whose body is the exception message.
                response.StatusCode = 500;
                response.Content = ex.Message;
            }
            // Reached after every branch and after the catch, so the server always sees this
            // request as handled.
            return true;
        }

        /// <summary>
        /// Accepts only dotted identifier paths: each segment starts with a letter, '_' or '$' and
        /// continues with letters, digits, '_' or '$'. For example, "cb" and "app.$handler_1" pass,
        /// while "1cb", "a..b" and "cb(1)" fail. Null or empty input returns false.
        /// </summary>
        private static bool IsCallbackName(string name)
        {
            return !String.IsNullOrEmpty(name)
                && Regex.IsMatch(name, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");
        }

        /// <summary>
        /// Writes the given text into the main form's call URI box on the UI thread, then waits one
        /// second. Any failure is swallowed, so Process goes on to press Call with whatever the box
        /// already held.
        /// </summary>
        private static void FillValues(string mob_uri)
        {
            try
            {
                // Invoke blocks until the UI thread has set the text, so the box is filled before
                // the sleep starts.
                Global.wfrm_Main.Invoke((MethodInvoker)(() => Global.wfrm_Main.m_pCallUri.Text = mob_uri));
                Thread.Sleep(1000);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Returns the display name text of the first call in the list, or "" when the list is
        /// empty or reading fails.
        /// </summary>
        private static string getInMobile()
        {
            string mob_uri = "";
            try
            {
                foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                {
                    // Invoke runs the lambda synchronously on the UI thread, so mob_uri is
                    // assigned before the loop breaks and the method returns.
                    Global.wfrm_Main.Invoke((MethodInvoker)(() => mob_uri = call.m_pDisplayName.Text));
                    break;
                }
            }
            catch (Exception)
            {
            }
            return mob_uri;
        }

        /// <summary>
        /// Runs the main form's call-button handler directly on the UI thread, with a placeholder
        /// sender and empty EventArgs, so it takes the same path as a user's click. Failures are
        /// swallowed.
        /// </summary>
        private static void ClickButton()
        {
            try
            {
                Global.wfrm_Main.Invoke((MethodInvoker)(() => Global.wfrm_Main.m_pCall_Click(new object(), new EventArgs())));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Presses the Accept button of the first call only, through PerformClick on the UI thread.
        /// With an empty list nothing happens.
        /// </summary>
        private static void AcceptCall()
        {
            try
            {
                foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                {
                    Global.wfrm_Main.Invoke((MethodInvoker)(() => call.m_pAccept.PerformClick()));
                    break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the duration label text of the first call, or "" if the list is empty or the
        /// read fails. Process compares this text with "00:00:00" to tell a connected call from one
        /// that never ran.
        /// </summary>
        private static string GetDurationText()
        {
            String duration = "";
            try
            {
                foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                {
                    // The label is read on the UI thread, and Invoke waits, so duration is set
                    // before the method returns.
                    Global.wfrm_Main.Invoke((MethodInvoker)(() => duration = call.m_pDuration.Text));
                    break;
                }
            }
            catch (Exception)
            {
            }

            return duration;
        }

        /// <summary>
        /// Asks every call in the list to terminate with the reason "Hang Up", each on the UI
        /// thread. An exception stops the loop and is swallowed, so Process carries on and reports
        /// from its own polling.
        /// </summary>
        private static void Terminatecall()
        {
            try
            {
                foreach (wctrl_Call call in Global.m_pCallTab_Calls_Calls.Calls)
                {
                    Global.wfrm_Main.Invoke((MethodInvoker)(() => call.Terminate("Hang Up")));
                }
            }
            catch (Exception)
            {
            }
        }
	}
}
