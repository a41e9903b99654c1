/*
 * Runs a batch of recorded web macro sequences over a table of money websites, one row at a time,
 * and reports each site's progress and result either to the GUI or, when running in the
 * background, to other processes. sequence_onPlayCompleted is subscribed to every sequence it
 * starts, so each finished play calls it again. Each call does three things in order: it records
 * the outcome of the site just played, picks the next subsequence or the next playable row, and
 * then wires up and starts that sequence. Position and progress are shared across calls through
 * fields such as websTable, websiteNumber, website_play, sequence, _autodownloading_arg and
 * downloadedNewTransactions. sequence_onProgess turns the current sequence state into a
 * comma-separated status line and drops repeats. Smaller handlers report mail-send completion,
 * client error reports and the end of an automatic login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talremex.DataExtraction.Web;
using Talremex.MoneyManager;
using Talremex.DataExtraction;
using Talremex.DataExtraction.Wrapper;
using Talremex.Scheduler;
using System.Net.Mail;
using System.Net.Mime;
using System.ComponentModel;
using Talremex.GUI;
using Talremex.Database;
using Talremex.Agg;
using System.Web;

namespace Talremex.GUI
{
    public partial class GUICommandHandler
    {
        /// <summary>
        /// Cancelled is tested first and returns early, so a cancelled send is reported as
        /// cancelled whatever e.Error holds. The error details are never passed on, only the word
        /// "failed".
        /// </summary>
        private void SmtpClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The GUI is told only cancelled, failed or ok.
            if (e.Cancelled)
            {
                guimanager.callGUIFunction("mailsendDone", "cancelled");
                return;
            }

            if (e.Error != null)
            {
                guimanager.callGUIFunction("mailsendDone", "failed");
            }
            else
            {
                guimanager.callGUIFunction("mailsendDone", "ok");
            }
        }


        public void reportError(string msg)
        {
            // The client's message is logged under a fixed title with no exception attached.
            ErrorLogger.logError("Client Error Report", msg, null);
        }

        /// <summary>
        /// The page HTML is captured only when inc_html is exactly "checked". It is then carried to
        /// the logger as the message of a new Exception next to msg. Any failure while reading the
        /// browser DOM is swallowed, which leaves html_str empty, so the report is logged anyway.
        /// </summary>
        public void reportImpError(string msg, string inc_html)
        {
            string errorType = "";
            string html_str = "";

            try
            {
                if (inc_html == "checked")
                {
                    html_str = FFHTML.GetHTML((mshtml.HTMLDocument)Program.form1.contoBrowser1.webBrowser1.Document.DomDocument);
                }
            }
            catch
            {
            }
            Exception ex = new Exception(html_str);
            ErrorLogger.logError("Web Import Error User Report", msg, ex);
        }


        private void sequence_onLoginCompleted(object sender, EventArgs e)
        {
            // After an automatic login the GUI is told playDone with "autologin", and recording
            // then starts on the browser, so the user's next actions are captured.
            guimanager.callGUIFunction("playDone", "autologin");
            Program.form1.contoBrowser1.webMacroInteraction.start_recording();
        }

        
        /// <summary>
        /// Three try blocks run in sequence. The first stores the result of the site just played
        /// and the second chooses what to play next; failures in either are logged and do not stop
        /// the later blocks. The third starts the chosen sequence and rethrows anything that fails
        /// there.
        /// </summary>
        private void sequence_onPlayCompleted(object sender, EventArgs e)
        {
            UserPrompt.CloseAllDialogs();
            
            // With no table, or an index already past its last row, there is no current site, so
            // neither the result recording nor the selection of a next site happens.
            if (this.websTable == null || this.websiteNumber >= this.websTable.Rows.Count)
                return;

            try
            {
                if (this.sequence != null && this.website_play != null)
                {
                    // A login-only sequence just stops playback and returns, so no status is saved
                    // and no further site is selected.
                    if (this.sequence.just_login)
                    {
                        Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                        return;
                    }

                    // A progress update goes out before the status is worked out, so the GUI gets
                    // the sequence's final state.
                    this.sequence_onProgess(null, null);

                    string status_str = "failed";
                    string statusInfo = "";
                    // When the status is maxacc_reached, the stored status is left as it is and
                    // status_str keeps "failed". That value still drives the play-log and
                    // public-sequence checks below.
                    if (this.website_play.wm_dwnstatus.status != "maxacc_reached")
                    {
                        if (this.sequence.status_login != WebMacroSequence.PlayStatus.OK)
                        {
                            // A login that is not OK turns the enum name, lower-cased, into the
                            // status, and statusInfo stays empty.
                            status_str = this.sequence.status_login.ToString().ToLower();
                        }
                        else
                        {
                            Dictionary<string, Dictionary<string, int>> dict = new Dictionary<string, Dictionary<string, int>>();
                            int count_ok = 0;
                            int count_noacc = 0;
                            int count_fail = 0;
                            int totalnewtransactions = 0;

                            // Each entry must have "docid" and "stts" keys. A missing key throws,
                            // and the outer catch logs it, so nothing is saved for this site.
                            List<Dictionary<string, string>> list = this.website_play.getAccounsStatusList();
                            foreach (Dictionary<string, string> dict_asl in list)
                            {
                                string docid = dict_asl["docid"];
                                string stts = dict_asl["stts"];

                                if (!dict.ContainsKey(docid))
                                    dict[docid] = new Dictionary<string, int>();

                                if (!dict[docid].ContainsKey(stts))
                                    dict[docid][stts] = 1;
                                else
                                    dict[docid][stts] = dict[docid][stts] + 1;


                                int newtransactions = 0;
                                // "nt" is optional. When it is empty or not an integer, the entry
                                // adds nothing to the new-transaction total.
                                if (dict_asl.ContainsKey("nt") && dict_asl["nt"] != "")
                                {
                                    if (int.TryParse(dict_asl["nt"], out newtransactions))
                                    {
                                        if (!dict[docid].ContainsKey("nt"))
                                            dict[docid]["nt"] = newtransactions;
                                        else
                                            dict[docid]["nt"] += newtransactions;

                                        totalnewtransactions += newtransactions;

                                    }

                                }

                                // Status strings other than failed, ok and notfound are not
                                // counted.
                                if (stts == "failed") 
                                    count_fail++;
                                else if (stts == "ok")
                                    count_ok++;
                                else if (stts == "notfound")
                                    count_noacc++;

                            }

                            // The first test wins. For [ok, failed] with no new transactions the
                            // result is "failed". For [ok nt=3, failed] the total is 3, so "ok".
                            // For [failed nt=2] the total is 2 and there is no ok, so "notfound".
                            // An empty list also gives "notfound" because count_ok is 0.
                            // statusInfo then carries the total as text.
                            if (totalnewtransactions == 0 && count_fail > 0)
                                status_str = "failed";
                            else if (count_ok > 0)
                                status_str = "ok";
                            else if (count_noacc > 0 || count_ok == 0)
                                status_str = "notfound";

                            statusInfo = totalnewtransactions.ToString();
                        }


                        this.website_play.wm_dwnstatus.setStatus(status_str, statusInfo);

                        if (this.website_play.wm_dwnstatus.statusReps == 1)
                        {
                            this.website_play.srvsetseq = "False";
                        }
                    }

                    // For any result other than ok, the sequence's play log is serialized onto the
                    // site, and the save below persists it.
                    if (status_str != "ok")
                    {
                        List<string> log = this.sequence.getPlayLog();
                        this.website_play.playLog = ser.Serialize(log);
                    }

                    if (this.website_play.isPublic && this.website_play.subSequenceNumber == -1)
                    {
                        // && binds tighter than ||, so this reads as (status is none of the four
                        // listed) OR (statusReps % 5 == 0). A site whose status keeps repeating
                        // therefore refreshes its public sequences at reps 5, 10 and so on, even
                        // when the status is ok.
                        if (status_str != "navigationfailed" && status_str != "ok" && status_str != "sequpd" && status_str != "new" || this.website_play.wm_dwnstatus.statusReps % 5 == 0)
                        {
                            //necessario actualizar banco
                            string seqid = "";
                            string setseq = getPublicSeqs(this.website_play.domain, out seqid, website_play.docid, true);
                            // An empty reply leaves the site's current public sequences and seqid
                            // unchanged.
                            if (setseq.Length > 0)
                            {
                                this.website_play.setPublicSequences(setseq, this.sii);
                                this.website_play.seqid = seqid;
                            }
                        }
                    }

                    this.website_play.save(this.sii);
                    GUICommandHandler.getInstance().clickLog(this.website_play.url + " play completed - status: " + this.website_play.wm_dwnstatus.status
                        + " reps:" + this.website_play.wm_dwnstatus.statusReps.ToString() +
                        " info:" + this.website_play.wm_dwnstatus.info);

                    // New transactions add up across all sites in the run. The total is reported
                    // as ws.info when the run finishes.
                    this.downloadedNewTransactions += this.sequence.downloadedNewTransactions;                    
                    this.sequence_onProgess(null, null);
                }

            }
            catch (Exception ex)
            {
                ErrorLogger.logError("sequence_onPlayCompleted (1)", "", ex);
            } //quando uma sequencia termina, prepara a proxima sequencia


            try
            {
                bool run_new_website = true;

                // subSequenceNumber is -1 while the site's main sequence plays, then 0, 1 and so
                // on. With 3 subsequences the steps are -1 to 0 to 1 to 2. After index 2 the test
                // fails and the next row is chosen.
                if (this.website_play != null && this.website_play.subsequences.Count > 0 && this.website_play.subSequenceNumber < this.website_play.subsequences.Count - 1)
                {
                    //only run subseq if login in prev seq was succ - prevents from lock
                    bool run_subsequence = this.website_play.sequence == null || this.sequence.status_login == WebMacroSequence.PlayStatus.OK;
                    // The login status checked is that of this.sequence, the sequence that just
                    // played. A site with no main sequence always goes on to its subsequences.
                    if (run_subsequence)
                    {
                        this.website_play.subSequenceNumber++; //caso a subsequencia for null. pula pra proxima
                        run_new_website = false;
                    }
                    else if(this.website_play.subSequenceNumber >= 0)
                    {
                        GUICommandHandler.getInstance().clickLog(this.website_play.url + " subsequence play skiped - status_login: " + this.website_play.sequence.status_login);
                    }
                }

                if (run_new_website)
                {
                    bool refilled = false;
                    // Each pass moves to the next row. A row that is skipped leads to the next
                    // pass through continue or the bottom of the loop. The loop ends by break once
                    // a row is chosen to play, or by return once the rows run out.
                    while (true)
                    {
                        this.websiteNumber++;
                        if (this.websTable == null || this.websiteNumber >= this.websTable.Rows.Count || this.websTable.Rows.Count == 0)
                        {
                            bool finish_do_websites = true;
                            // Outside a single playSequence run, rows whose status became sequpd
                            // or new are picked up again. The loop restarts at row 0 of that new
                            // table. It ends when none remain, or when a refilled table has
                            // already been passed through in this call.
                            if (_autodownloading_arg != "playSequence" && !refilled)
                            {
                                // refilled is set before the query, so the refill happens at most
                                // once in this call. Running out of rows a second time always
                                // finishes the run.
                                refilled = true;
                                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                                Dictionary<string, object> wheres = new Dictionary<string, object>();
                                wheres.Add("dwnstatus", "sequpd OR new");
                                this.websTable = dbc.db.SelectWhere("moneywebsites", wheres);

                                // A table that is null, has no Rows, or is empty ends the run.
                                // Otherwise the index is reset to 0 below and row 0 is handled in
                                // the same pass without another increment.
                                finish_do_websites = this.websTable == null || this.websTable.Rows == null || this.websTable.Rows.Count == 0;
                            }

                            if (finish_do_websites)
                            {

                                // The mode is cleared before the finishing steps, so later calls
                                // no longer count as a scheduled or "all" run.
                                this._autodownloading_arg = "";

                                // In robot mode with src "agg", the aggregator is told the run is
                                // finished and the code falls through to the steps below. Any
                                // other robot source reports ok with the transaction total and
                                // returns at once, skipping labelling, the GUI update and the
                                // stats refresh.
                                if (this.robot_autodownloading)
                                {
                                    if (this.robot_connection["src"].ToString() == "agg")
                                    {
                                        Aggregator.finish_autodownload(this.website_play, "");
                                    }
                                    else
                                    {   
                                        WebMacroStatus ws = new WebMacroStatus();
                                        ws.status = "ok";
                                        ws.info = downloadedNewTransactions.ToString();
                                        Program.finish_autodownload(ws);
                                        return;
                                    }
                                }

                                Talremex.DataExtraction.Integration.AutoLabeler.labelUnlabeledCCPayments(sii.encemail);

                                // In the foreground the GUI gets playDone and playback stops. In
                                // the background an ok status with the total is delivered. If
                                // getTagLabelsWaiting is set, delivery is put off by raising
                                // finish_autodownload_after_getTagLabelsWaiting.
                                if (this._autodownloading_inbackground == false)
                                {
                                    guimanager.callGUIFunction("playDone");
                                    Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                                    _autodownloading_inbackground = false;
                                }
                                else
                                {
                                    WebMacroStatus ws = new WebMacroStatus();
                                    ws.status = "ok";
                                    ws.info = downloadedNewTransactions.ToString();

                                    if (!this.getTagLabelsWaiting)
                                    {
                                        Program.finish_autodownload(ws);
                                    }
                                    else
                                    {
                                        finish_autodownload_after_getTagLabelsWaiting = true;
                                    }
                                    
                                }

                                string msg = "";
                                // Site statistics are refreshed through the normal command path,
                                // and the output message is discarded.
                                this.handleCommand("websites_stats", "", out msg);

                                return;
                            }
                            else
                            {
                                this.websiteNumber = 0;
                            }
                        }


                        // Rows with an empty domain are passed over silently, with no status
                        // message or log.
                        this.website = new MoneyWebSite(websTable.Rows[this.websiteNumber], this.sii);
                        if (!string.IsNullOrEmpty(this.website.domain))
                        {
                            // websprev keeps the site played last for the login-failure comparison
                            // below. website_play is cleared so that only a row chosen in this
                            // loop can be started by the third block.
                            MoneyWebSite websprev = this.website_play;
                            this.website_play = null;

                            if (this.website.hasUserSequence)
                            {
                                List<List<WebMacroAction>> seqs = this.website.sequence.getSequences();
                                // A user sequence with a single recorded sequence is optimized and
                                // saved straight away.
                                if (seqs.Count == 1)
                                {
                                    this.website.sequence.optimize_sequences();

                                    //salva otimizacao
                                    this.website.save(sii);
                                }
                            }

                            // True when the site has neither a public nor a user sequence. Unless
                            // public sequences are fetched just below, this becomes the initial
                            // skip value.
                            bool upNeedForPubSeq = !this.website.hasPublicSequence && !this.website.hasUserSequence;
                            if (upNeedForPubSeq || this.website.isPublic)
                            {
                                string seqid = "";
                                string seq = getPublicSeqs(this.website.domain, out seqid, this.website.docid, true);
                                if (seq.Length > 0)
                                {
                                    this.website.setPublicSequences(seq, this.sii);
                                    this.website.seqid = seqid;
                                    this.website.save(this.sii);
                                    upNeedForPubSeq = false;
                                }
                            }

                            if (_autodownloading_arg == "scheduled" || _autodownloading_arg == "all")
                            {
                                // Frequency rules apply only in scheduled and "all" modes. Rows
                                // whose status is sequpd or new are always candidates.
                                if (this.website.wm_dwnstatus.status != "sequpd" && this.website.wm_dwnstatus.status != "new")
                                {
                                    DateTime prev = DateTime.Now;
                                    try
                                    {

                                        // "never" skips the row in both modes. An empty frequency
                                        // becomes "24_h" in memory only; it is not saved here.
                                        if (this.website.freq == "never")
                                            continue;

                                        if (this.website.freq == "")
                                            this.website.freq = "24_h"; //assume daily when frequency freq not defined

                                        // Only scheduled runs compare elapsed time, so an "all"
                                        // run ignores every frequency except "never".
                                        if (_autodownloading_arg == "scheduled" && this.website.wm_dwnstatus != null)
                                        {

                                            // If dt does not parse, TryParse sets prev to
                                            // DateTime.MinValue. The span is then huge and the
                                            // site counts as due.
                                            DateTime.TryParse(this.website.wm_dwnstatus.dt, out prev);
                                            DateTime now = DateTime.Now;

                                            TimeSpan span = now - prev;

                                            // A continue inside these switches goes to the next
                                            // pass of the enclosing while loop and skips the row.
                                            // A break only leaves the switch, so the row goes on
                                            // to the later checks.
                                            switch (this.website.freq)
                                            {
                                                case "never":
                                                    continue;
                                                case "onceperhour":
                                                    if (span.TotalHours < 1)
                                                        continue;
                                                    break;
                                                case "onceperday":
                                                    if (span.TotalDays < 1)
                                                        continue;
                                                    break;
                                                case "onceperweek":
                                                    if (span.TotalDays < 7)
                                                        continue;
                                                    break;
                                                default:
                                                    // A frequency of the form "<number>_<unit>" is
                                                    // parsed here. "24_h" needs 24 hours since dt and
                                                    // "2_w" needs 14 days. A value with no underscore or
                                                    // a non-numeric count leaves unit empty, and an
                                                    // unknown unit such as "3_m" falls to the default
                                                    // case; both are treated as daily. "0_h" never
                                                    // skips.
                                                    string[] freq_parts = this.website.freq.Split('_');
                                                    int period = 0;
                                                    string unit = "";
                                                    if (freq_parts.Length == 2)
                                                    {
                                                        if (Int32.TryParse(freq_parts[0], out period))
                                                        {
                                                            unit = freq_parts[1];
                                                        }
                                                    }
                                                    if (unit.Length <= 0)
                                                    {
                                                        if (span.TotalDays < 1) continue;
                                                    }
                                                    else
                                                    {
                                                        switch (unit)
                                                        {
                                                            case "h":
                                                                if (span.TotalHours < period)
                                                                    continue;
                                                                break;
                                                            case "d":
                                                                if (span.TotalDays < period)
                                                                    continue;
                                                                break;
                                                            case "w":
                                                                if (span.TotalDays < period * 7)
                                                                    continue;
                                                                break;
                                                            default:
                                                                if (span.TotalDays < 1)
                                                                    continue;
                                                                break;
                                                        }
                                                    }

                                                    break;
                                            }



                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }

                            // Any exception in the frequency checks is swallowed, and the row goes
                            // on as if it were due. skip starts from the missing-sequence flag.
                            bool skip = upNeedForPubSeq;

                            int maxTryindLoginFailed = 3;
                            int maxPeriodDaysLoginFailed = 5;

                            if (_autodownloading_arg == "all" || _autodownloading_arg == "scheduled")
                            {

                                // When this row has the same domain and login user as the site
                                // just handled, and that site has failed login at least 3 times in
                                // a row, this row is skipped without a login attempt. It also
                                // takes on and saves the previous failure status.
                                if (websprev != null && websprev.domain == website.domain && websprev.loginuser == website.loginuser)
                                {
                                    if (websprev.loginuser == website.loginuser && websprev.wm_dwnstatus.status == "loginfailed" && websprev.wm_dwnstatus.statusReps >= maxTryindLoginFailed)
                                    {
                                        skip = true;
                                        this.website.wm_dwnstatus = websprev.wm_dwnstatus;
                                        this.website.save(sii);
                                    }
                                }
                                else
                                {
                                    // Otherwise the row's own history decides. It is skipped when
                                    // login has failed more than 3 times (4 or more) and the
                                    // failure status is less than 5 days old. For example, 4 reps
                                    // over 2 days skips, while 4 reps over 6 days plays again.
                                    int spanLF = this.website.wm_dwnstatus.getStatusPeriodDays();
                                    if (this.website.wm_dwnstatus.status == "loginfailed" && this.website.wm_dwnstatus.statusReps > maxTryindLoginFailed && spanLF < maxPeriodDaysLoginFailed)
                                    {
                                        skip = true;
                                    }
                                }

                            }

                            // A site that is not public is skipped when it has no sequence or its
                            // sequence reports no wrapper account types.
                            if (this.website.sequence == null || this.website.sequence.getWrapperAccountTypes().Count == 0)
                            {
                                if (this.website.isPublic == false)
                                    skip = true;
                            }

                            // Scheduled runs skip sequences that will stop to wait for user input,
                            // because no one may be there to answer.
                            if (_autodownloading_arg == "scheduled" && this.website.sequence != null && this.website.sequence.willWaitForUserInput())
                            {
                                skip = true;
                            }

                            if (this.website.wm_dwnstatus.status == "loginfailed" || this.website.wm_dwnstatus.status == "nologin")
                            {
                                // For manual-mode sites whose login failed, a public login
                                // sequence and the site's credentials are put in and skip is
                                // cleared, which overrides the earlier skip reasons. If any step
                                // throws, the exception is swallowed and skip keeps its earlier
                                // value.
                                if (this.website.dwnmode == "manual")
                                {//caso ele não tenha o login sequence compativel pode ser que tenha mudado a página
                                    string seqid = "";
                                    string seq = getPublicSeqs(this.website.domain, out seqid, this.website.docid, false);
                                    if (seq.Length > 0)
                                    {
                                        try
                                        {
                                            MoneyWebSite webpub = new MoneyWebSite();
                                            webpub.setPublicSequences(seq, this.sii);
                                            this.website.sequence.setLoginSequence(webpub.sequence);
                                            this.website.sequence.setLoginCredentialsJSON(this.website.getJsonCredentials(this.sii));
                                            this.website.seqid = seqid;
                                            skip = false;
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                    }
                                }
                            }  //trecho com update 1.10.13 - ajusta novo login sequence


                            // The status line has the form "docid,status,progress". A skipped site
                            // shows as noseq at 100 and a chosen one as playing at 0.
                            string spstr = "";
                            if (skip)
                            {
                                spstr = this.website.docid + ",noseq,100";
                            }
                            else
                            {
                                this.website_play = this.website;
                                // A chosen site always starts with its main sequence, marked by
                                // -1.
                                this.website_play.subSequenceNumber = -1;

                                spstr = this.website.docid + ",playing,0";
                            }

                            // In the background the same status goes to the other processes twice:
                            // once as an FFCommand and once as a "playStatus***"-prefixed string.
                            // In the foreground it goes only when docid is non-empty.
                            if (this._autodownloading_inbackground)
                            {
                                FFCommand ff = new FFCommand("playStatus", spstr, null, -1, "");
                                Program.MessageWindow.sendMessageToGBProcesses(ff);
                                Program.MessageWindow.sendMessageToGBProcesses("playStatus***" + spstr);

                            }
                            else if (this.website.docid != "" && this.website.docid != null)
                            {
                                guimanager.callGUIFunction("playStatus", spstr);
                            }

                            // A chosen row ends the search. A skipped row is logged and the loop
                            // moves on.
                            if (!skip) break;

                            GUICommandHandler.getInstance().clickLog(this.website.url + " play skiped - status: " + this.website.wm_dwnstatus.status
                                + " reps:" + this.website.wm_dwnstatus.statusReps.ToString() +
                                " info:" + this.website.wm_dwnstatus.info);
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                ErrorLogger.logError("sequence_onPlayCompleted (2)", "", ex);
            } //quando uma sequencia termina, prepara a proxima sequencia



            try
            {
                // Nothing is started unless the selection above set website_play, for example on a
                // new subsequence or a new row.
                if (this.website_play != null)
                {
                    this.website = null;
                    this.sequence = null;
                    
                    // The main sequence (-1) is played directly, and the WrapperDate optimizations
                    // are reset. A subsequence index in range plays that subsequence, with
                    // credentials copied from the main sequence. With no user sequence,
                    // this.sequence stays null.
                    if (this.website_play.hasUserSequence)
                    {
                        if (this.website_play.subSequenceNumber == -1)
                        {
                            this.sequence = this.website_play.sequence;
                            WrapperDate.resetOptimizations();
                        }
                        else if (this.website_play.subsequences.Count > 0 && this.website_play.subSequenceNumber < this.website_play.subsequences.Count)
                        {
                            this.sequence = this.website_play.subsequences[this.website_play.subSequenceNumber];
                            sequence.replaceCredentials(this.website_play.sequence);
                        }

                    }


                    if (this.sequence != null)
                    {
                        // repeat_monthsBack is reset to 0, and the site's excluded accounts are
                        // passed to the sequence.
                        this.sequence.repeat_monthsBack = 0;
                        this.sequence.repeat_excludeAccs = website_play.excludeAccs;

                        // Subscribing onPlayCompleted back to this method is what carries the run
                        // from one play to the next. Pauses and progress both go to
                        // sequence_onProgess.
                        this.sequence.onPlayCompleted += sequence_onPlayCompleted;
                        this.sequence.onPausePlaying += sequence_onProgess;
                        this.sequence.onWrapCompleted += WebMacroInteraction_onWrapCompleted;
                        this.sequence.onProgess += sequence_onProgess;
                    }

                    if (this.website_play.subsequences.Count == 0 || this.website_play.subSequenceNumber == -1)
                    {
                        this.website_play.clearAccountsStatus(); //não podemos resetar o progresso quando play é de accs separados
                    }


                    // Any current playback is stopped, and the last account and the browser are
                    // reset, before the new sequence plays.
                    Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                    this.account_last = null;

                    Program.form1.contoBrowser1.reset();
                    GUICommandHandler.getInstance().clickLog(this.website_play.url + " play starting - subseq:" + 
                        this.website_play.subSequenceNumber+"- last status: "+ this.website_play.wm_dwnstatus.status +
                        " reps:" + this.website_play.wm_dwnstatus.statusReps.ToString() +
                        " info:" + this.website_play.wm_dwnstatus.info);

                    Program.form1.contoBrowser1.webMacroInteraction.play (this.sequence, false);
                }
            }
            catch
            {
                // Unlike the two blocks above, failures here are rethrown to whoever raised the
                // completion event.
                throw;
            }
        }

        public void play()
        {
            // Replays the current sequence without any result recording or site selection.
            Program.form1.contoBrowser1.webMacroInteraction.play(this.sequence, false);
        }

        void sequence_onProgess(object sender, EventArgs e)
        {
            if (this.sequence != null && this.websTable != null && this.websiteNumber < this.websTable.Rows.Count)
            {
                // The docid is read from the current table row, not from website_play. A row with
                // an empty docid sends nothing.
                string docid = this.websTable.Rows[this.websiteNumber]["docid"].ToString();
                if (docid == "" || docid == null)
                    return;

                int progress = this.sequence.getProgressPercent();
                if (this.website_play != null && this.website_play.subsequences != null && this.website_play.subsequences.Count > 0)
                {
                    // With subsequences, overall progress spreads the main sequence and each
                    // subsequence over equal shares. With 3 subsequences, subsequence 1 at 50%
                    // gives ceil((200+50)/4) = 63. The main sequence (-1) at 40% gives 10. The
                    // last subsequence at 100% gives 100.
                    progress = (int)Math.Ceiling((100.0 * (1 + this.website_play.subSequenceNumber) + progress) / (1.0 + this.website_play.subsequences.Count));
                }



                string status = this.sequence.last_status.ToString();
                // The fields are docid, last status, progress, whether input is awaited, pages
                // downloaded and new transactions downloaded.
                string spstr = docid + "," + status + "," + progress.ToString() + "," + this.sequence.isWaitingForUserInput().ToString() +
                    "," + this.sequence.downloadedPages.ToString() + "," + this.sequence.downloadedNewTransactions.ToString();

                // The line is compared before any extra info is appended, so an update identical
                // to the last one sent is dropped.
                if (this.sequence_status_arg == spstr) return;
                this.sequence_status_arg = spstr;

                if (!this._autodownloading_inbackground)
                {
                    string info = "no action";
                    if (this.sequence.wa_curr != null)
                    {
                        info = this.sequence.wa_curr.ToString();
                    }
                    // The current action's text has its commas replaced by semicolons, so it stays
                    // one field of the comma-separated line.
                    spstr = spstr + "," + info.Replace(",", ";");
                    guimanager.callGUIFunction("playStatus", spstr);
                }
                else
                {
                    if (status == "input_smscode")//only sent to main - usefull for light weight gui
                    {
                        // In the background the domain is appended only for the input_smscode
                        // status.
                        spstr = spstr + "," + websTable.Rows[this.websiteNumber]["domain"].ToString();
                    }

                    //send message to gbprocess

                    FFCommand ff = new FFCommand("playStatus", spstr, null, -1, "");
                    Program.MessageWindow.sendMessageToGBProcesses(ff);
                }
            }
        }

    }



}
