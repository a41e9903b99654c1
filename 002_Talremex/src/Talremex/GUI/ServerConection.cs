#pragma warning disable 1591
using Talremex.DataExtraction.Web;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Talremex.Database;
using System.Threading;
using System.Threading.Tasks;

namespace Talremex.GUI
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public class ServerConection
    {
        private static string base_url = "";

        public static string getBaseURL()
        {
            return base_url;
        }

        private Queue<FFCommand> queue = new Queue<FFCommand>();

        private int max_retries = 15;

        private string cmd = "";
        private string arg = "";
        private string sii_str = "";

        private ServerConnectionMethod connectionMethod;

        private HttpClient httpclient = new HttpClient();

        private responseHandler rHandler;
        private System.Threading.Timer connectionTimer;
        private bool pending = false, requesting = false, connected = false;
        private int retries = 0;

        private long ts0 = 0;
        private int rsp_num = 0;
        private int post_seq = 0;


        private bool timer_running = false;

        private bool watchdog_running = false;

        public ServerConection(FFBrowser _browser = null)
        {

            base_url = System.Configuration.ConfigurationManager.AppSettings["ServerUrl"] ?? "https://bankservice.example/";

            httpclient.BaseAddress = new Uri(base_url);

            httpclient.DefaultRequestHeaders.Accept.Clear();
            // We want the response to be JSON.
            httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Resets the link and sends the getTS handshake. ts0 is taken before the post so the clock
        /// offset can be computed from the reply.
        /// </summary>
        private void init_connection()
        {
            stopTimer();
            ts0 = DataBase.getTimeLocal();
            requesting = true;
            connected = false;
            // Drops any request still in flight so a stale reply cannot be taken for the
            // handshake.
            httpclient.CancelPendingRequests();

            send_post("getTS", "", "");
            startTimer();
        }

        /// <summary>
        /// Send action
        /// </summary>
        private async void send_post(string _cmd, string _arg, string _q)
        {
            int seq = ++post_seq;
            try
            {
                Dictionary<string, string> myobj = new Dictionary<string, string>();

                myobj["cmd"] = _cmd;
                myobj["arg"] = _arg;
                myobj["q"] = _q;

                Dictionary<string, string> headers = null;

                {
                    var url = "api/bank";

                    HttpRequestMessage aRequest = new HttpRequestMessage(HttpMethod.Post, url);
                    StringContent j = new StringContent(CBJSONSerializer.instance.Serialize(myobj));
                    j.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    aRequest.Content = j;


                    // The continuation runs off the UI thread, so the result is passed to
                    // handlePostResponse through form1.Invoke. It reports the field cmd and arg, not
                    // the _cmd sent.
                    await this.httpclient.SendAsync(aRequest).ContinueWith(async task =>
                    {
                        string rsp = "";
                        try
                        {
                            if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                            {
                                connected = true;
                                rsp = await task.Result.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                connected = false;
                                rsp = "no conection";
                            }

                            Program.form1.Invoke(new MethodInvoker(delegate
                            {
                                try
                                {
                                    if (seq == post_seq)
                                    {
                                        handlePostResponse(cmd, arg, rsp);
                                    }
                                }
                                catch (Exception) { }
                            }));
                            // Cleared after the reply is handled so the watchdog may send the next
                            // command.
                            if (seq == post_seq)
                            {
                                requesting = false;
                            }
                        }
                        catch (Exception) { }
                        return;
                    });
                }
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Safe to call twice; the flag makes the second call a no-op.
        /// </summary>
        private void stopTimer()
        {
            if (!timer_running)
            {
                return;
            }
            try
            {
                connectionTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                connectionTimer.Dispose();

            }
            catch (Exception) { }
            timer_running = false;
        }



        private void startTimer()
        {
            if (timer_running)
            {
                return;
            }
            try
            {
                // First tick after 1 s, then every second.
                connectionTimer = new System.Threading.Timer(new TimerCallback(_connectionWatchDog), null, 1000, 1000);
                timer_running = true;
            }
            catch (Exception)
            {
                timer_running = false;
            }
        }

        /// <summary>
        /// Only queues the command; the watchdog tick sends it. Returns true in every path, and a
        /// null _sii_str ends in the catch with pending still set.
        /// </summary>
        public bool sendCommand(string command, string argument, responseHandler rspHandler, int resp_num = -1, string _sii_str = "")
        {
            try
            {
                if (_sii_str.Length > 0)
                {
                    queue.Enqueue(new FFCommand(command, argument, rspHandler, resp_num, _sii_str));
                }
                else
                {
                    queue.Enqueue(new FFCommand(command, argument, rspHandler, resp_num, ""));
                }
                this.pending = true;

                startTimer();
                return true;
            }
            catch (Exception)
            {
                requesting = false;
                return (pending = true);
            }
        }

        /// <summary>
        /// Queues the command like sendCommand; the task completes once rspHandler has been given
        /// the reply, or "timeout" when the watchdog gives up on it.
        /// </summary>
        public Task sendCommandAsync(string command, string argument, responseHandler rspHandler, int resp_num = -1, string _sii_str = "")
        {
            var done = new TaskCompletionSource<bool>();
            sendCommand(command, argument, (_cmd, _arg, _response, _resp_num) =>
            {
                try
                {
                    rspHandler?.Invoke(_cmd, _arg, _response, _resp_num);
                }
                finally
                {
                    done.TrySetResult(true);
                }
            }, resp_num, _sii_str);
            return done.Task;
        }

        private bool _sendCommand(string command, string argument, responseHandler rspHandler, int resp_num)
        {
            this.requesting = true;

            send_post(command, argument, sii_str);

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool timer thread. The flag skips a tick while the previous one is
        /// still marshalled to the UI thread, so ticks never overlap.
        /// </summary>
        private void _connectionWatchDog(object obj)
        {
            if (watchdog_running)
            {
                return;
            }
            watchdog_running = true;

            try
            {
                // All connection state is only touched on the UI thread through Invoke, which
                // serialises it with the response callback.
                Program.form1.Invoke(new Action(() => {
                    connectionWatchDog(null, null);
                }));
            }
            catch
            {

            }

            watchdog_running = false;
        }


        private void connectionWatchDog(object sender, System.EventArgs e)
        {
            try
            {
                // The timer is stopped for the duration of the tick and restarted at the end, so a
                // slow tick is not re-entered.
                stopTimer();

                if (pending || queue.Count > 0)
                {
                    retries++;
                }
                else
                {
                    return;
                }

                // Reached after about max_retries one-second ticks (15 gives roughly 15 s) with
                // work still outstanding. If the link looked up, the first expiry only drops it
                // and restarts the handshake. Once that fails too, the next tick lands here with
                // connected false and the current command is timed out.
                if (pending && retries >= max_retries)
                {
                    // The upper bound of 2 * max_retries keeps a link that keeps reporting
                    // connected from looping on reconnects; past it the command is timed out
                    // regardless.
                    if (connected && retries < 2 * max_retries)
                    {

                        connected = false;
                        if (!requesting)
                        {
                            init_connection();
                        }

                        startTimer();
                        return;
                    }

                    // When nothing is in flight, the oldest queued command is the one reported as
                    // timed out, so each expiry drops exactly one command.
                    if (cmd == "" && queue.Count > 0)
                    {
                        try
                        {
                            FFCommand tmp = queue.Dequeue();
                            cmd = tmp.cmd;
                            arg = tmp.arg;
                            sii_str = tmp.sii_str;
                            rHandler = tmp.rspHdlr;
                            rsp_num = tmp.rsp_num;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (rHandler != null && cmd != "")
                    {
                        rHandler(cmd, arg, "timeout", rsp_num);
                    }
                    cmd = "";
                    arg = "";
                    sii_str = "";
                    // Clearing the slot and resetting retries lets the next queued command start
                    // on a fresh count on the following tick.
                    pending = queue.Count > 0;
                    retries = 0;
                    requesting = false;
                }
                else if (!connected && !requesting)
                {
                    init_connection();
                }
                else if (pending && !requesting)
                {
                    retries = 0;

                    // A command already in the slot is re-sent as is rather than taking a new one
                    // from the queue, keeping commands in order.
                    if (cmd.Length > 0)
                    {
                        _sendCommand(cmd, arg, rHandler, rsp_num);
                    }
                    else if (queue.Count > 0)
                    {
                        FFCommand cc = queue.Dequeue();
                        cmd = cc.cmd;
                        arg = cc.arg;
                        sii_str = cc.sii_str;
                        rHandler = cc.rspHdlr;
                        rsp_num = cc.rsp_num;
                        _sendCommand(cmd, arg, rHandler, rsp_num);
                    }
                }
            }
            catch (Exception)
            {
            }


            startTimer();
        }



        private void handlePostResponse(string command, string argument, string response)
        {
            // The handshake reply arrives with the cmd field, which is usually empty because
            // init_connection never sets it, so an empty command with a non-null argument is
            // treated as the server timestamp. The argument is then "" and fails to parse, so the
            // response body supplies the value.
            if ((command != null && command.Length == 0 && argument != null) || command == "getTS")
            {
                long temp_ts;
                if (long.TryParse(argument, out temp_ts) || long.TryParse(response, out temp_ts))
                {
                    // Offset of server time from the local time taken when the handshake began,
                    // e.g. local ts0 1000 and server 1250 give a difference of 250.
                    DataBase.serverClockDiff = temp_ts - ts0;
                    
                    string json;
                    // The "fr" record marks that the first run was already reported. Only while it
                    // is absent is it saved and firstClientRun queued, so this happens once per
                    // stored profile.
                    if (Talremex.Database.UsersData.loadData("fr", out json, "", "") == false)
                    {
                        var sii_obj = new Dictionary<string, string>();
                        sii_obj.Add("ts", temp_ts.ToString());
                        sii_obj.Add("screen", Program.form1.GetScreen().ToString() );
                        sii_obj.Add("os", "WIN");

                        json = CBJSONSerializer.instance.Serialize(sii_obj);

                        Talremex.Database.UsersData.saveData("fr", json, "");
                        sendCommand("firstClientRun", json, null, -1, "");
                    }
                }
            }

            // The handler only runs while pending is still set, so a reply that arrives after the
            // command was already timed out and cleared is not delivered twice.
            if (command != null && command != "" && rHandler != null && pending)
            {
                // invoke user response handler
                try
                {
                    rHandler(command, argument, response, rsp_num);
                }
                catch
                {

                }
            }

            if (command != null && command != "")
            {
                cmd = "";
                arg = "";
                sii_str = "";

                rHandler = null;

                // Stays true while more commands wait so the watchdog keeps draining the queue.
                pending = queue.Count > 0;
            }
        }
    }

    public class FFCommand
    {
        [System.Web.Script.Serialization.ScriptIgnore]
        public responseHandler rspHdlr = null;
        public string cmd = "";
        public string arg = "";
        [System.Web.Script.Serialization.ScriptIgnore]
        public int rsp_num = -1;
        [System.Web.Script.Serialization.ScriptIgnore]
        public string sii_str = "";

        public FFCommand()
        {

        }


        public FFCommand(string command, string argument, responseHandler rspHandler = null, int resp_num = -1, string _sii_str = "")
        {
            this.cmd = command;
            this.arg = argument;
            this.rspHdlr = rspHandler;
            this.rsp_num = resp_num;
            this.sii_str = _sii_str;
        }
    }
}
#pragma warning disable 1591
