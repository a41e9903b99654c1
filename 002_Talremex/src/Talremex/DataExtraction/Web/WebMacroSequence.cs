/*
 * Records browser actions as WebMacroAction lists and replays them against live mshtml documents
 * to sign in to a site and extract financial tables through WebWrapper objects. optimize_sequences
 * turns a flat recording in sequenceList into sequences by running optimizeLoginSeq and then
 * splitSequence; index 0 holds the login steps and each later list leads to a Wrap action. Replay
 * is event driven: play resets state, handle_web_reaction is fed each browser event and
 * handle_timer_tick is called periodically. Both funnel into play_next_action, which moves the
 * cursor (sq, it), matches recorded elements, performs clicks and inputs, runs wrappers, and
 * returns whenever it must wait, leaving waiting set for the next tick. A stack of RepeatContext
 * objects lets one span of actions loop over accounts, months or table pages, and saved sequences
 * are JSON encrypted with AES under a key built from the static crpkey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using mshtml;
using System.Web;
using System.Net;
using System.Xml.Linq;
using Talremex.DataExtraction.Wrapper;
using Talremex.Scheduler;
using Talremex.Database;
using System.IO.IsolatedStorage;

namespace Talremex.DataExtraction.Web {
    public class WebMacroSequence {
        /// <summary>
        /// Shared by every instance and copied into WebMacroHTMLElement.crpkey around each save and
        /// load. Together with a fixed prefix it forms the AES password, so a string saved under
        /// one value loads only under that same value or, through the constructor's fallback, under
        /// an empty one.
        /// </summary>
        public static string crpkey = "";

        /// <summary>
        /// One enum serves both last_status, the state of the whole play, and status_login, the
        /// outcome of the sign-in. isPlaying counts only NavigationFailed and Stopped as not
        /// playing, and finished counts Finished and Error as done.
        /// </summary>
        public enum PlayStatus {OK=0, NavigationFailed=1, NoLogin=2, LoginFailed=3, ChangePassword=4, NoPassword=5, WrapSuceeded=6, Finished=7, Paused=8, Stopped=9, playing = 10, Cancelled = 11, NoWrappers=12 , Error=13,input_smscode=14};
        public delegate void WebMacroSequenceEventHandler(Object sender, EventArgs e);

        /// <summary>
        /// Starts as OK, the zero value, until play or one of the handlers sets it.
        /// </summary>
        public PlayStatus last_status;
        /// <summary>
        /// Raised to OK by play_next_action in two cases: an element past sequence 0 matches after
        /// login inputs matched, or a wrapper in a later list returns a table with a schema.
        /// </summary>
        public PlayStatus status_login = PlayStatus.NoLogin;

        /// <summary>
        /// Incremented once per Wrap run that found data, including each extra page of a paginated
        /// table; hasDownloadSucceded compares it with the number of Wrap actions.
        /// </summary>
        public int downloadedPages = 0;
        /// <summary>
        /// Running total of each wrapper's downloadedNewTransactions, added after every successful
        /// wrap.
        /// </summary>
        public int downloadedNewTransactions = 0;
        public bool optimized = false;
        /// <summary>
        /// Play cursor: it is the index within sequenceList and sq is the index of that list in
        /// sequences. getNextAction, jumpToNextAction and the repeat helpers all read and move this
        /// pair.
        /// </summary>
        public int it = 0;
        public int sq = 0;
        private int it_rep = 0;
        private int sq_rep = 0;
        public String label = "";
        public String accExtId = "";
        /// <summary>
        /// Index into pagerTables of the table whose pages are being followed. It moves on when a
        /// table has no further page link or its content stops changing after a click.
        /// </summary>
        private int pagerTableNum = 0;
        /// <summary>
        /// Page last reached for the current pager table, with 1 being the page first wrapped.
        /// findNextPageButton is asked for the page after it, and paging stops once it reaches 15.
        /// </summary>
        private int pagerPageNum = 1;
        /// <summary>
        /// Snapshot of the tables from the first successful wrap on a paginated page; null when no
        /// pagination is in progress.
        /// </summary>
        private List<WrapperTable> pagerTables=null;

        /// <summary>
        /// During recording this is the flat list that addWebMacroUserAction appends to; during
        /// replay it is the list at sequences[sq]. It becomes null after optimize_sequences
        /// consumes the recording and after play ends or is cancelled, which finished() reads as
        /// done.
        /// </summary>
        private List<WebMacroAction> sequenceList = new List<WebMacroAction>(100);
        /// <summary>
        /// Every reaction passed to handle_web_reaction, in arrival order. The URL branch of
        /// play_next_action checks the last entry to see whether the browser has already reached a
        /// recorded address.
        /// </summary>
        private List<WebMacroAction> reactionList = new List<WebMacroAction>(50);
        /// <summary>
        /// Split form of the macro: index 0 is the login list, and every later list ends at a Wrap
        /// action or starts with one. play needs at least two lists unless just_login is set.
        /// </summary>
        private List<List<WebMacroAction>> sequences = new List<List<WebMacroAction>>(1);
        /// <summary>
        /// Alternative login lists; setLoginSequenceNum copies one of them over sequences[0].
        /// </summary>
        private List<List<WebMacroAction>> loginSequences = new List<List<WebMacroAction>>(1);
        /// <summary>
        /// The main document plus every frame and iframe document reachable from it, maintained by
        /// update_complete_documentsList. Every element search and wrapper run looks through these
        /// documents in list order.
        /// </summary>
        public List<mshtml.HTMLDocument> documentsList = new List<HTMLDocument>(5);
        /// <summary>
        /// Text inputs recorded while a login page was open. When a URL action is recorded, the one
        /// whose XPath precedes the password field's becomes login_input_wa.
        /// </summary>
        public List<WebMacroAction> login_inputs = new List<WebMacroAction>(3);

        /// <summary>
        /// When a reaction reports a password that differs from the recorded one, true lets
        /// handle_web_reaction replace the recorded password action with it.
        /// </summary>
        public bool rememberPassword = true;
        /// <summary>
        /// Nested loop contexts, innermost on top; play replaces it with a new empty stack on every
        /// fresh run.
        /// </summary>
        private Stack<RepeatContext> repeatStack = new Stack<RepeatContext>();

        /// <summary>
        /// One loop over a span of actions. it_rep and sq_rep locate the action the loop returns
        /// to, and the *_end pair records where doRepeat last jumped back from. repeatNum is the
        /// zero-based pass and repeatTotal the number of items found; both are -1 until
        /// createRepeatContextIfNeeded sets them to 0. The total is then filled by the element
        /// lookup or, for a month loop, by repeat_monthsBack.
        /// </summary>
        public class RepeatContext{
            public enum RepeatContextType { AccountLoop, MonthsLoop, PagesLoop };
            public RepeatContextType repeatContextType;
            public int repeatNum = -1;
            public int repeatTotal = -1;

            public int it_rep = -1;
            public int sq_rep = -1;
            public int it_rep_end = -1;
            public int sq_rep_end = -1;
        };

        /// <summary>
        /// Action handled just before wa_curr. It decides whether a Click on a select that follows
        /// its own Select can be skipped, and handle_timer_tick allows the longer reaction retry
        /// limit when it is a reaction.
        /// </summary>
        private WebMacroAction previousAction = null;
             

        /// <summary>
        /// Element found by the previous generic lookup; play_next_action reuses it when it isEqual
        /// to the next recorded element instead of searching the documents again.
        /// </summary>
        private WebMacroHTMLElement last_matched_element = null;

        /// <summary>
        /// Wrapper of the Wrap action currently being processed.
        /// </summary>
        public WebWrapper wrapper = null;
        /// <summary>
        /// Cached Wrap count, refreshed by getWrappersNumber.
        /// </summary>
        private int wrappersNum = 1;
        /// <summary>
        /// First Wrap action that ran in this play. If it finds no data while login is unconfirmed,
        /// the play is judged a login failure; optimize_sequences also appends its date format to
        /// date inputs.
        /// </summary>
        private WebMacroAction firstWrapperAction = null;

        /// <summary>
        /// Set by play for a login-only run. Such a run skips the two-list requirement and lets
        /// replay continue on reactions that have no interactive action after them; recording a
        /// Wrap action clears the flag.
        /// </summary>
        public bool just_login = false;
        /// <summary>
        /// Set by notifyNavigating and cleared when an element is matched; handle_timer_tick only
        /// cancels a stuck login page while it is false.
        /// </summary>
        public bool navigating = false;
        /// <summary>
        /// Count of navigations started minus navigations finished, kept by the two notify methods.
        /// </summary>
        private int nav = 0;
        /// <summary>
        /// Number of clicks since the cursor last jumped or repeated; its parity chooses between
        /// the script-driven click and the native click in do_current_action.
        /// </summary>
        private int clickNum = 0;
        /// <summary>
        /// Actions abandoned by handle_timer_tick after their retries ran out, counted over the
        /// whole play.
        /// </summary>
        private int skips = 0;
        /// <summary>
        /// Actions abandoned since the last reaction, reset by handle_web_reaction. When an element
        /// is missing and all documents are complete, more than two ends the play. More than three
        /// lets a failed direct URL fall back to the recorded start.
        /// </summary>
        private int skips_since_last_reaction = 0;
        /// <summary>
        /// Login text and password inputs of sequence 0 that found a live element during replay;
        /// compared with total_login_inputs when replay enters sequence 1.
        /// </summary>
        private int matched_login_inputs = 0;
        /// <summary>
        /// Login text and password inputs of sequence 0 that found no live element.
        /// </summary>
        private int unmatched_login_inputs = 0;
        /// <summary>
        /// Text and password inputs of sequence 0, counted by play when it starts a fresh run.
        /// </summary>
        private int total_login_inputs = 0;
        /// <summary>
        /// False until the first URL action of a play has navigated; until then, non-navigation
        /// actions are stepped over.
        /// </summary>
        public bool url_requested = false;
        /// <summary>
        /// Set when replay jumped to the last URL action recorded before the first login input, and
        /// cleared by any successful match. While it is set, a missing login element can restart
        /// replay from the start of sequence 0.
        /// </summary>
        private bool direct_url_requested = false;
        /// <summary>
        /// The URL action last navigated to, or the one found by the scan of sequence 0.
        /// </summary>
        private WebMacroAction directURLAction = null;
        /// <summary>
        /// Set while handle_timer_tick holds off an input, or a click after an input, so the page
        /// can settle.
        /// </summary>
        public bool input_wait = false;
        /// <summary>
        /// Raised whenever sequences or values inside them are changed; nothing in this class
        /// clears it.
        /// </summary>
        public bool sequenceChanged = false;
        /// <summary>
        /// Top-level document of the page, set by setMainDocument or by each URL reaction; the url
        /// property reads it.
        /// </summary>
        private mshtml.HTMLDocument mainDocument = null;
        /// <summary>
        /// True while the current page is treated as a login page. It is set by a LoginPageLoaded
        /// marker, by the first recorded input, or by a password typed during replay, and cleared
        /// by URL actions and URL reactions.
        /// </summary>
        private bool login_page_loaded = false;
        /// <summary>
        /// True from a recorded ChangePasswordPage marker until the next LoginPageLoaded or URL
        /// action.
        /// </summary>
        private bool change_password_page = false;
        /// <summary>
        /// Action at the cursor; updated only when the cursor moves to a different action.
        /// </summary>
        public WebMacroAction wa_curr = null;
        /// <summary>
        /// Most recent reaction received by handle_web_reaction.
        /// </summary>
        private WebMacroAction web_reaction = null;
        /// <summary>
        /// Text input taken as the username field during recording.
        /// </summary>
        public WebMacroAction login_input_wa = null;
        /// <summary>
        /// Password action of the login, taken from recording or from the last password typed
        /// during replay; handle_web_reaction compares reported passwords with its value.
        /// </summary>
        public WebMacroAction login_pass_wa = null;
        /// <summary>
        /// Password action recorded after login_pass_wa that holds a new password;
        /// optimize_sequences copies its value into every password input.
        /// </summary>
        public WebMacroAction changed_pass_wa = null;
        /// <summary>
        /// Last action recorded or played; handle_timer_tick waits longer on a Click that follows
        /// an Input.
        /// </summary>
        public WebMacroAction last_action = null;
        /// <summary>
        /// Action after the cursor, peeked by getNextAction at each step of play_next_action. It is
        /// null at the end of the macro, which hasMoreRepeatLoops treats as the end of a loop span.
        /// </summary>
        public WebMacroAction next_action = null;
        /// <summary>
        /// Browser driven by URL, Fwrd and Back actions; play keeps the first non-null one it is
        /// given.
        /// </summary>
        public FFBrowser webbrowser = null;
        /// <summary>
        /// Ticks that handle_timer_tick keeps retrying while the cursor sits on a reaction, before
        /// skipping to the next interactive action.
        /// </summary>
        private const int retries_reactions_max = 45;
        /// <summary>
        /// Ticks allowed for a user action before it is skipped; the same constant also caps how
        /// many ancestor levels findParallelRepeatElements climbs.
        /// </summary>
        private const int retries_useractions_max = 30;
        /// <summary>
        /// Ticks spent on the current step; reset on a match, a successful wrap or a skip.
        /// </summary>
        private int retries = 0;
        /// <summary>
        /// Set whenever play_next_action stops to wait; handle_timer_tick acts only while it is set
        /// and clears it before trying again.
        /// </summary>
        private bool waiting = false;
        /// <summary>
        /// Set by pause, stop and cancel. play_next_action returns at once while it is set, and
        /// play resumes from the saved position when pause_it is not negative.
        /// </summary>
        private bool paused = false;
        /// <summary>
        /// Cursor saved by pausePlaying; -1 after a fresh play means there is nothing to resume.
        /// </summary>
        private int pause_it = 0;
        private int pause_sq = 0;
        /// <summary>
        /// Number of passes for a month loop, which starts at the last of a run of actions whose
        /// valueType begins with "month:"; 0 disables month loops.
        /// </summary>
        public int repeat_monthsBack = 0;
        /// <summary>
        /// Action of the last log line and how many times it was logged in a row; repeats overwrite
        /// that line instead of adding new ones.
        /// </summary>
        private WebMacroAction lastLogAction = null;
        private int lastLogActionCount = 0;

        /// <summary>
        /// Re-entry guard for play_next_action, which can be reached again from
        /// handle_web_reaction, handle_timer_tick and its own restart path. Each return path of
        /// play_next_action clears it.
        /// </summary>
        private bool _busy = false;
        private bool complete_document_last = false;
        /// <summary>
        /// Ticks spent waiting for a user-supplied value; after userinput_retries_max of them,
        /// handle_timer_tick marks the login failed and ends play.
        /// </summary>
        private int userinput_retries = 0;
        private const int userinput_retries_max = 180;
        /// <summary>
        /// Comma-separated account IDs that account loops step over. Spaces are removed and case is
        /// ignored when matching, so "12 34" excludes an element reporting "1234".
        /// </summary>
        public string repeat_excludeAccs = "";

        /// <summary>
        /// Diagnostic lines for this object: a date header, one line per logged action, serialized
        /// actions that never matched, document HTML and password counts.
        /// </summary>
        private List<String> playLog = new List<string>(30);
        /// <summary>
        /// HTML already written to playLog, so each distinct document is dumped only once.
        /// </summary>
        private List<string> docsHtml_playLogs = new List<string>();
        #region events and event handling


        /// <summary>
        /// Raised with the WebWrapper as sender after a successful wrap, and also after a failed
        /// wrap when the account ID is longer than two characters.
        /// </summary>
        public event WebMacroSequenceEventHandler onWrapCompleted;
        /// <summary>
        /// Raised when play ends, is cancelled or fails; the sender is often null.
        /// </summary>
        public event WebMacroSequenceEventHandler onPlayCompleted;
        /// <summary>
        /// When subscribed, pausePlaying raises this instead of onProgess.
        /// </summary>
        public event WebMacroSequenceEventHandler onPausePlaying;
        /// <summary>
        /// Raised at every pass of the play loop and on pauses, so a caller can refresh
        /// getProgressPercent.
        /// </summary>
        public event WebMacroSequenceEventHandler onProgess;


        #endregion


        /// <summary>
        /// Splits the recording on first request, so callers see sequences even before play or
        /// save.
        /// </summary>
        public List<List<WebMacroAction>> getSequences() {
            if ((sequences == null) || (sequences.Count==0)) {
                optimize_sequences();
            }
            return sequences;
        }

        /// <summary>
        /// Adds one line per distinct action and overwrites the last line while the same action is
        /// logged again. When the action changes and the previously logged user action never got a
        /// matching element, its JSON is appended as a FAILED_MATCH line. On the first such failure
        /// of this object, the HTML of every distinct document in documentsList is appended as
        /// well. Exceptions are swallowed.
        /// </summary>
        private void addPlayLog(string msg, WebMacroAction wma) {

            try {
                // The date header goes in only while the log is empty.
                if (playLog.Count == 0) playLog.Add(DateTime.UtcNow.ToLongDateString());
                lastLogActionCount++;
                String log = "sq=" + sq + " it=" + it + "  " + msg + "(" + lastLogActionCount + "): ";
                log += (wma == null ? "" : wma.ToString());

                // A new action starts a new line; the same action again replaces the line just
                // written.
                if (lastLogAction != wma) {

                    // check lastLogAction is failed- 
                    if (lastLogAction != null && !lastLogAction.isReaction() && lastLogAction.wmHTMLElement != null && (lastLogAction.wmHTMLElement.matching_wmHTMLElement == null)) {
                        // save failed action to the bottom of the log
                        try {
                            string json = CBJSONSerializer.instance.Serialize(lastLogAction);
                            playLog.Add("FAILED_MATCH:" + json);
                        } catch { }

                        // save documents to the bottom of the logs
                        if (docsHtml_playLogs.Count == 0) {
                            foreach (HTMLDocument d in this.documentsList) {
                                try {
                                    bool isContained = false;
                                    string html = d.documentElement.outerHTML;
                                    // Identical HTML coming from another document is not written
                                    // twice.
                                    foreach (string exist in docsHtml_playLogs) if (exist == html) { isContained = true; break; }
                                    if (isContained) continue;
                                    docsHtml_playLogs.Add(html);
                                    playLog.Add("LOGHTML:" + html);
                                }
                                catch { }
                            }
                        }
                    }

                    lastLogActionCount = 0;
                    playLog.Add(log);
                }
                else {
                    playLog[playLog.Count - 1] = log;
                }
            }
            catch (Exception) { }

            // Recorded even when the logging step above failed.
            lastLogAction = wma;
        }

        public List<string> getPlayLog() {
            return playLog;
        }

        /// <summary>
        /// Returns false when loginNumber has no stored login list; otherwise it replaces
        /// sequences[0], which must already exist.
        /// </summary>
        public bool setLoginSequenceNum(int loginNumber) {
            if ((loginSequences == null) || (loginSequences.Count <= loginNumber)) return false;
            sequences[0] = loginSequences[loginNumber];
            return true;
        }

        /// <summary>
        /// Lists keep their insertion order, so the first one added is number 0.
        /// </summary>
        public void addLoginSequence(List<WebMacroAction> loginSeq) {
            this.loginSequences.Add(loginSeq);
        }

        #region playing: play,pause,stop
        /// <summary>
        /// True while a play that has not finished is paused, which is how replay waits for an
        /// on-play value; handle_timer_tick polls for that value only in this state.
        /// </summary>
        public bool isWaitingForUserInput() {
            if (finished()) return false;
            if (!isPlaying()) return false;
            if (paused) return true;
            return false;
        }

        /// <summary>
        /// Scans the login list from its end and returns true at the first element flagged
        /// isOnPlayFieldInput, meaning replay will stop to ask for a value; false when there are no
        /// sequences.
        /// </summary>
        public bool willWaitForUserInput() {
            if (sequences.Count > 0) {

                // test if last input is possible smscode
                for (int i = sequences[0].Count - 1; i >= 0; i--) {
                    WebMacroAction waction = sequences[0][i];
                    if (waction.wmHTMLElement != null) {
                        if (waction.wmHTMLElement.isOnPlayFieldInput()) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any status other than NavigationFailed and Stopped counts as playing, including Finished
        /// and Paused.
        /// </summary>
        public bool isPlaying() {
            PlayStatus stat = this.last_status;
            if ((stat == PlayStatus.NavigationFailed) || (stat == PlayStatus.Stopped)) 
                return false;
            else return true;
        }

        /// <summary>
        /// Address of the main document, or empty before one is known; assignments are ignored.
        /// </summary>
        public String url {
            get {
                if (this.mainDocument == null) return "";
                return this.mainDocument.url;
            }
            set { }
        }

        /// <summary>
        /// Replaces the document set with doc and its frames; nothing is added unless doc is
        /// complete or interactive.
        /// </summary>
        public void setMainDocument(mshtml.HTMLDocument doc) {
            this.mainDocument = doc;
            this.documentsList.Clear();
            update_complete_documentsList(doc);
        }

        /// <summary>
        /// Starts or resumes replay and runs the first step. A resume (paused with a saved cursor)
        /// only restores sq and it. A fresh start resets the cursor, counters, repeat stack and
        /// every recorded element's match and score, and empties on-play input values. It also
        /// marks each wrapper schema failed with no new transactions and counts the login inputs of
        /// sequence 0. When there are fewer than two lists and just_login is not set, NoWrappers is
        /// reported at once.
        /// </summary>
        public void play(FFBrowser _webbrowser = null, bool _just_login = false) {
            
            if ((this.sequences.Count <= 1) && !just_login) {
                this.last_status = PlayStatus.NoWrappers;
                if (this.onPlayCompleted != null) this.onPlayCompleted(null, null);
                return;
            }

            // A paused play with a saved position resumes there without resetting anything.
            if (paused && (pause_it >= 0)) {
                it = pause_it;
                sq = pause_sq;
                paused = false;
                _busy = false;
            }
            else {
            
            
                // reset play
                this.just_login = _just_login;

                // The first browser passed in stays in use; later calls with another browser do
                // not replace it.
                if (this.webbrowser==null) this.webbrowser = _webbrowser;

                this.it = 0;
                this.sq = 0;
                this.documentsList.Clear();
                this.skips = 0;
                this.skips_since_last_reaction = 0;
                this.input_wait = false;
                this.pause_it = -1;
                this.wrappersNum = 0;
                this.firstWrapperAction = null;
                this.nav = 0;
                this.paused = false;
                this.previousAction = null;
                this.repeatStack = new Stack<RepeatContext>();
                // One timestamp for every action reset in this call.
                DateTime now = DateTime.Now;

            
                int iseq = -1;
                // reset matching elements
                foreach (List<WebMacroAction> seq in this.sequences) {
                    iseq++;
                    foreach (WebMacroAction wma in seq) {
                        if (wma.wmHTMLElement != null) {
                            wma.wmHTMLElement.matching_wmHTMLElement = null;
                            wma.timestamp = now;
                            wma.wmHTMLElement.matchScore = 0;

                            // On-play inputs lose their old value, so replay pauses and asks
                            // again.
                            if ((wma.actionType == WebMacroAction.ActionTypes.Input) && (wma.wmHTMLElement != null) && wma.wmHTMLElement.isOnPlayFieldInput()) {
                                wma.wmHTMLElement.value = "";
                            }
                        }


                        //reset wrappers results
                        if ((wma.actionType == WebMacroAction.ActionTypes.Wrap) && (wma.webWrapper != null)) {
                            foreach (WrapperFinancialTable wft in wma.webWrapper.wrapperSchemas) {
                                // Each schema starts the run as "failed" with "0" new
                                // transactions.
                                wft.status = "failed";
                                wft.newtrans="0";
                            }
                        }
                        #region login logic
                        // Only the first list counts toward total_login_inputs.
                        if (iseq == 0) { // login logic
                            if (wma.wmHTMLElement != null) {

                                //count login text inputs
                                if ((wma.wmHTMLElement.isTextInput() || wma.wmHTMLElement.isPasswordInput())) total_login_inputs++;
                            }
                        }
                        #endregion
                    }
                }

                // sq is 0 here, so replay starts on the login list.
                if (sequences.Count > 0) this.sequenceList = this.sequences[sq];
            }
            play_next_action();
        }

        /// <summary>
        /// Writes pass into every non-reaction password input of the login list, or of the
        /// recording when it is not yet split, and returns whether at least one was written.
        /// </summary>
        public bool replacePassword(String pass) {
            List<WebMacroAction> list = this.sequences.Count > 0 ? this.sequences[0] : this.sequenceList;
            int num = 0;
            int len1num = 0;
            int total = 0;
            foreach (WebMacroAction wa in list) {
                if (wa.isReaction()) continue;
                if (wa.wmHTMLElement == null) continue;
                if (wa.wmHTMLElement.inputType == "password") {
                    if (wa.wmHTMLElement.value.Length == 1) len1num++;
                    total++;
                }
            }

            foreach (WebMacroAction wa in list) {
                if (wa.isReaction()) continue;
                if (wa.wmHTMLElement == null) continue;
                if (wa.wmHTMLElement.inputType=="password"){
                    wa.wmHTMLElement.setValue(pass,"");

                    num++;
                }
            }
            return (num>0);
        }

        /// <summary>
        /// Takes refSequence's login list as this sequence's login list, splitting refSequence
        /// first if it has no lists yet; returns false without change when it still has none. If
        /// the running play is on the old login list, sequenceList moves to the new one too.
        /// </summary>
        public bool replaceCredentials(WebMacroSequence refSequence) {

            //optimize
            if (refSequence.sequences.Count == 0) refSequence.optimize_sequences();
            if (refSequence.sequences.Count == 0) return false;


            if (sequences.Count == 0) this.sequences.Add(refSequence.sequences [0]);
            else {
                if (this.sequenceList == sequences[0]) this.sequenceList = refSequence.sequences[0];
                this.sequences[0] = refSequence.sequences[0];
            }

            bool issame = getLoginCredentialsJSON() == refSequence.getLoginCredentialsJSON();


            // different count - different login
            issame = issame && (sequences[0].Count == refSequence.sequences[0].Count);

            return !issame;
        }

        /// <summary>
        /// Returns the distinct non-empty values of text inputs in the login list, excluding
        /// on-play inputs, sorted and joined with no separator. For example, values "b", "a", "b"
        /// give "ab".
        /// </summary>
        public string getLoginUserNamesJSON() {
            List<String> usernameMap = new List<string>();
            List<WebMacroAction> list = this.sequences.Count > 0 ? this.sequences[0] : this.sequenceList;
            foreach (WebMacroAction wa in list) {
                if (wa.isReaction()) continue;
                if (wa.wmHTMLElement == null) continue;
                string v = wa.wmHTMLElement.value;

                if ((v != null) && (v != "" && wa.wmHTMLElement.isTextInput()
                    && !wa.wmHTMLElement.isOnPlayFieldInput())) {
                    if (!usernameMap.Contains(wa.wmHTMLElement.value))
                       usernameMap.Add(wa.wmHTMLElement.value);
                }
            }

            usernameMap = usernameMap.OrderBy(q => q).ToList();
            string us = "";
            foreach (string s in usernameMap) us += s;

            return us;
        }
        
        /// <summary>
        /// Merges runs of consecutive single-character text or password Input actions into the
        /// first of the run: its value gets each following character, its valueType becomes
        /// "sepdigitspass", and the other actions are dropped. For example, Input "1", Input "2",
        /// Input "3", Click become one Input "123" followed by the Click. Any other action, or an
        /// input with a longer value, closes the run. The merged action is the same object as in
        /// seq, so seq's first digit input changes too.
        /// </summary>
        public List<WebMacroAction> optimizeLoginSeq(List<WebMacroAction> seq) {
            List<WebMacroAction> seq_new = new List<WebMacroAction>(seq.Count);
            WebMacroAction firstDigit = null;
            int num = 0;
            foreach (WebMacroAction wa in seq) {
                if ((wa.actionType == WebMacroAction.ActionTypes.Input) && (wa.wmHTMLElement != null) && (wa.wmHTMLElement.isTextInput() || wa.wmHTMLElement.isPasswordInput())) {
                        // An input already flagged as separated digits is kept unchanged when no
                        // run is open.
                        if (!((firstDigit == null) && wa.wmHTMLElement.isSeparatedDigitsPass()))
                            if (wa.wmHTMLElement.value.Length == 1) {
                                num++;
                                if (num == 1) {
                                    firstDigit = wa;
                                    seq_new.Add(wa);
                                    continue;
                                }
                                else {
                                    firstDigit.wmHTMLElement.valueType = "sepdigitspass";
                                    firstDigit.wmHTMLElement.value += wa.wmHTMLElement.value;
                                    continue;
                                }
                            }
                    }
                    num=0;
                    firstDigit=null;
                    seq_new.Add(wa);
            }
            return seq_new;
        }

        /// <summary>
        /// Builds a JSON list with one entry per Input or Select action of the login list. Selects
        /// and text-like inputs carry type "text" and their value, unless they are on-play inputs.
        /// Password inputs carry type "password" and the value length, plus the value only when
        /// omitpassValue is false; a password equal to the previous non-empty password is left out.
        /// Inputs that fit neither branch, including passwords when onlyusername is set, still
        /// yield an entry with just label, title and valueType.
        /// </summary>
        public string getLoginCredentialsJSON(bool onlyusername = false, bool omitpassValue = true) {
            List<Dictionary<string, string>> credentialList = new List<Dictionary<string, string>>(5);
            List<WebMacroAction> list = this.sequences.Count > 0 ? this.sequences[0] : this.sequenceList;
            string previouspass = "";
            foreach (WebMacroAction wa in list) {
                if (wa.isReaction()) continue;
                if (wa.wmHTMLElement == null) continue;
                string v = wa.wmHTMLElement.value;

                if (wa.actionType == WebMacroAction.ActionTypes.Input || wa.actionType == WebMacroAction.ActionTypes.Select) {
                   
                    Dictionary<string, string> cred = new Dictionary<string, string>();

                    if (wa.actionType == WebMacroAction.ActionTypes.Select) 
                    {
                        cred.Add("type", "text");
                        if (!wa.wmHTMLElement.isOnPlayFieldInput()) cred.Add("value", wa.wmHTMLElement.value);
                    }
                    else
                    {

                        //username or number password
                        if (wa.wmHTMLElement.isTextInput() && (wa.wmHTMLElement.valueType == "text" || wa.wmHTMLElement.isSeparatedDigitsPass() || wa.wmHTMLElement.valueType == "" 
                            || wa.wmHTMLElement.isOnPlayFieldInput())) 
                        {
                            cred.Add("type", "text");
                            if (!wa.wmHTMLElement.isOnPlayFieldInput()) cred.Add("value", wa.wmHTMLElement.value);

                        }
                        else if (!(onlyusername) && wa.wmHTMLElement.isPasswordInput()) {
                            if ((wa.wmHTMLElement.value == previouspass) && (previouspass != "")) continue;
                            cred.Add("type", "password");
                            cred.Add("valueLength", wa.wmHTMLElement.value.Length.ToString());
                            if (!(omitpassValue)) cred.Add("value", wa.wmHTMLElement.value);
                            previouspass = wa.wmHTMLElement.value;
                        }
                    }
                    cred.Add("label", wa.wmHTMLElement.label);
                    cred.Add("title", wa.wmHTMLElement.title);
                    cred.Add("valueType", wa.wmHTMLElement.valueType);
                    credentialList.Add(cred);
                }
            }

            string json = new CBJSONSerializer().Serialize(credentialList);
            return json;
        }

        public void setLoginSequence(WebMacroSequence seq) {
            if ((this.sequences.Count > 0) && (seq.sequences.Count > 0))
                this.sequences[0] = seq.sequences[0];
        }

        /// <summary>
        /// Applies a list built by getLoginCredentialsJSON to the Input and Select actions of the
        /// login list, one entry per action in order. A "value" key overwrites the element value. A
        /// valueType of "smscode" is added with a ";" separator if absent, so "text" becomes
        /// "text;smscode"; any other valueType strips "smscode". Returns true when every entry was
        /// used. Each entry must deserialize to a dictionary or the cast throws.
        /// </summary>
        public bool setLoginCredentialsJSON(string credentialsListJSON) {
            List<object> credentialList = new CBJSONSerializer().Deserialize<IEnumerable<object>>(credentialsListJSON).ToList();

            List<WebMacroAction> list = this.sequences.Count > 0 ? this.sequences[0] : this.sequenceList;
            int itCredentialList = 0;
            foreach (WebMacroAction wa in list) {
                if (itCredentialList >= credentialList.Count) break;

                if (wa.isReaction()) continue;
                if (wa.wmHTMLElement == null) continue;
                if (wa.actionType == WebMacroAction.ActionTypes.Input || wa.actionType == WebMacroAction.ActionTypes.Select) {
                    Dictionary<string, Object> cred = (Dictionary<string, Object>)credentialList[itCredentialList++];

                    wa.wmHTMLElement.value = cred.ContainsKey("value") ? cred["value"].ToString() : wa.wmHTMLElement.value;

                    //link the wmhtmlelement to the smscode value returned from the user
                    if (cred.ContainsKey("valueType") && (cred["valueType"] != null) ) {
                        string meth = cred["valueType"].ToString();
                        if (meth == "smscode") {
                            if (!wa.wmHTMLElement.valueType.Contains(meth))
                                wa.wmHTMLElement.valueType += (wa.wmHTMLElement.valueType.Length > 0 ? ";" : "") + meth;
                        }
                        else {
                            wa.wmHTMLElement.valueType = wa.wmHTMLElement.valueType.Replace("smscode", "");
                        }
                    }
                } 
            }
            return itCredentialList == credentialList.Count;
        }

        /// <summary>
        /// Cuts a flat recording into lists, tracking whether a password or separated-digits input
        /// has appeared since the last cut. After such an input, a URL action closes the list
        /// including itself, while a Wrap closes the list before itself and starts the next one.
        /// With no pending password, a Wrap closes its list including itself. For example, URL,
        /// user, pass, Click, URL2, Click, Wrap, Click, Wrap gives [URL, user, pass, Click, URL2],
        /// [Click, Wrap] and [Click, Wrap].
        /// </summary>
        public List<List<WebMacroAction>> splitSequence(List<WebMacroAction> seq) {
            List<List<WebMacroAction>> list = new List<List<WebMacroAction>>();
            List<WebMacroAction> newSeq = new List<WebMacroAction>();
            WebMacroAction passinput = null;
            WebMacroAction textinput = null;
            foreach (WebMacroAction wa in seq) {
                if (!wa.isReaction()) {
                    if (wa.wmHTMLElement != null) {
                        if (wa.wmHTMLElement.isPasswordInput() || wa.wmHTMLElement.isSeparatedDigitsPass())
                            passinput = wa;
                        if (wa.wmHTMLElement.isTextInput()) textinput = wa;
                        }
                    }

                if ((passinput!=null) && (wa.actionType== WebMacroAction.ActionTypes.URL)){
                    newSeq.Add(wa);
                    list.Add(newSeq);
                    newSeq = new List<WebMacroAction>();
                    passinput = null;
                }
                else if ((passinput!=null) && (wa.actionType==WebMacroAction.ActionTypes.Wrap)){
                    list.Add(newSeq);
                    newSeq = new List<WebMacroAction>();
                    passinput = null;    
                    newSeq.Add(wa);
                }
                else if ((passinput==null) && (wa.actionType==WebMacroAction.ActionTypes.Wrap)) {
                    newSeq.Add(wa);
                    list.Add(newSeq);
                    newSeq = new List<WebMacroAction>();
                } else {
                    newSeq.Add(wa);
                }
            }
            if (newSeq.Count > 0) list.Add(newSeq);
            return list;
        }

        /// <summary>
        /// Marks play paused and moves sq past the last list, so getNextSequence yields null. It
        /// raises no event, so callers that end play here invoke onPlayCompleted themselves.
        /// </summary>
        public void stopPlaying() {
            this.paused = true;
            this.sq = sequences.Count;
        }

        /// <summary>
        /// Does nothing once play is finished. Otherwise it drops the current list so finished()
        /// becomes true, sets Cancelled and raises onPlayCompleted with this object as sender.
        /// </summary>
        public void cancelPlaying() {
            if (finished()) return;
            this.paused = true;
            sequenceList = null;
            last_status = PlayStatus.Cancelled;
            if (onPlayCompleted != null) { onPlayCompleted.Invoke(this, null); }
        }

        /// <summary>
        /// Ignored while already paused. Otherwise it saves the cursor for play to resume from,
        /// stores s as last_status, and raises onPausePlaying, or onProgess when nobody handles the
        /// pause event.
        /// </summary>
        public void pausePlaying(PlayStatus s=PlayStatus.Paused) {
            if (paused) return;
            this.last_status = s;
            this.paused = true;
            this.pause_it = it;
            this.pause_sq=sq;
            if (onPausePlaying != null) { onPausePlaying.Invoke(this, null); return; }
            if (this.onProgess != null) this.onProgess(this, null);
        }

        /// <summary>
        /// With a saved pause position, play only restores the cursor; otherwise this starts a
        /// fresh run with just_login false.
        /// </summary>
        public void continuePlaying() {
            play(null, false);
        }

        /// <summary>
        /// Done when there is no current list; when on the last list with the cursor past its end
        /// or the list empty; when the current action is Finish; or when last_status is Finished or
        /// Error.
        /// </summary>
        public bool finished() {
            if (this.sequenceList==null)
                return true;
            if (sq >= this.sequences.Count - 1) {
                if ((it >= sequenceList.Count) || (sequenceList.Count<=0))
                    return true;
            }
            if ((wa_curr != null) && (wa_curr.actionType == WebMacroAction.ActionTypes.Finish)) return true;
            if (last_status == PlayStatus.Finished || last_status == PlayStatus.Error) return true;

    
            return false;
        }

        /// <summary>
        /// Adds the share of completed lists to the position within the current list, scaled by the
        /// number of lists, and rounds up. For example, 4 lists with sq 1 and it 5 of 10 give 1/4 +
        /// 5/40 = 0.375, returned as 38. The result is 100 with no lists or when finished, and is
        /// clamped to 0 to 100.
        /// </summary>
        public int getProgressPercent() {
            int num_of_seq = sequences.Count;
            if ((num_of_seq <= 0) || finished()) return 100;

            double rt = 0;
            if (sq < num_of_seq) {
                rt = (double)sq / (double)num_of_seq;
                if ((sequenceList != null) && (sequenceList.Count > 1)) {
                    rt += ((double)it / (double) (num_of_seq * sequenceList.Count));
                }
            }
            else rt = 1;

            int pr = (int)Math.Ceiling(rt * 100);
            if (pr > 100) return 100;
            if (pr < 0) return 0;
            return pr;
        }

        /// <summary>
        /// Collects every Wrap action from all lists, or from the recording alone when nothing has
        /// been split yet.
        /// </summary>
        public List<WebMacroAction> getWrapActions() {
            List<WebMacroAction> list = new List<WebMacroAction>();
            List<List<WebMacroAction>> seqs = sequences;
            if ((sequences == null) || (sequences.Count == 0)) {
                seqs = new List<List<WebMacroAction>>();
                seqs.Add(sequenceList);
            }

            foreach (List<WebMacroAction> seq in seqs) {
                if (seq != null)
                    foreach (WebMacroAction wm in seq) {
                        if (wm.actionType == WebMacroAction.ActionTypes.Wrap)
                            list.Add(wm);
                    }
            }
            return list;
        }

        #endregion

        #region add actions
        

        /// <summary>
        /// Appends one recorded user action and keeps the login bookkeeping. ChangePasswordPage
        /// only switches to change-password mode and is not stored. On a login page, an Input or
        /// Select whose XPath equals an earlier one replaces it in place and returns early, so
        /// retyping a field adds no action. Text inputs there become login inputs; the first
        /// password becomes login_pass_wa and a later, clearly different one becomes
        /// changed_pass_wa. On a change-password page, a password typed differently from the login
        /// password is kept only as changed_pass_wa. A URL action ends both page modes.
        /// </summary>
        public void addWebMacroUserAction(WebMacroAction wa) {
            if (sequenceList == null) {
                if (this.just_login && sequences.Count > 0)
                    sequenceList = this.sequences[0];
                else
                    sequenceList = new List<WebMacroAction>(20);
            }

            optimized = false;

            switch (wa.actionType) {
                case WebMacroAction.ActionTypes.LoginPageLoaded:
                    login_page_loaded = true;
                    change_password_page = false;
                    break;
                case WebMacroAction.ActionTypes.ChangePasswordPage:

                    login_page_loaded = false;
                    change_password_page = true;
                    return;
                case WebMacroAction.ActionTypes.Finish:
                    break;
                case WebMacroAction.ActionTypes.Input:
                case WebMacroAction.ActionTypes.Select:
                    // The first input, when no username field is known yet and no change-password
                    // page is open, counts as being on a login page.
                    if (login_input_wa == null && !change_password_page) {
                        login_page_loaded = true;
                    }
                    //try to replace previous loaded action with the same XPATH instead of adding a new action
                    if (login_page_loaded && (sequenceList.Count > 0)) {
                        for (int ia = sequenceList.Count - 1; ia >= 0; ia--) {
                            WebMacroAction wa_last = sequenceList[ia];
                            if (wa_last.actionType == WebMacroAction.ActionTypes.Input || wa_last.actionType == WebMacroAction.ActionTypes.Select) {
                                if ((wa_last.actionType == wa_last.actionType) && (wa_last.wmHTMLElement != null) && (wa_last.wmHTMLElement.XPath == wa.wmHTMLElement.XPath)) {
                                    sequenceList[ia] = wa;
                                    return;
                                }
                            }
                        }
                    }
                    if (login_page_loaded) {
                        if (wa.wmHTMLElement.isTextInput()) {
                            login_input_wa = wa;
                            login_inputs.Add(wa);
                        }
                        if (wa.wmHTMLElement.isPasswordInput()) {
                            // A CompareTo score above 2 counts as the same field, which then
                            // replaces login_pass_wa; a less similar password field is taken as
                            // the new password.
                            if ((login_pass_wa == null) || login_pass_wa.wmHTMLElement.CompareTo(wa.wmHTMLElement) > 2) // 2=highly probable
                                login_pass_wa = wa;
                            else {
                                changed_pass_wa = wa;
                            }
                        }
                    }
                    else if (change_password_page) {
                        if (wa.wmHTMLElement.inputType == "password") {
                            // The action's own value is compared with the recorded login password;
                            // only a different one is kept.
                            if (login_pass_wa != null && login_pass_wa.wmHTMLElement.value != null && wa.value != login_pass_wa.wmHTMLElement.value)
                                changed_pass_wa = wa;
                            return;
                        }
                    }
                    break;
                case WebMacroAction.ActionTypes.URL:
                    // With several login inputs, the last one whose XPath string compares lower
                    // than the password field's becomes the username field.
                    if (login_inputs.Count > 1 && login_pass_wa != null) {
                        foreach (WebMacroAction wa2 in login_inputs) {
                            if (wa2.wmHTMLElement.XPath.CompareTo(login_pass_wa.wmHTMLElement.XPath) < 0)
                                login_input_wa = wa2;
                        }
                    }
                    login_page_loaded = false;
                    change_password_page = false;

                    // Recording a URL action marks the recording as having navigated.
                    url_requested = true;
                    break;

                default:
                    break;
            }

            if (wa.actionType == WebMacroAction.ActionTypes.Wrap) just_login = false;
            // previousAction becomes the action that was last before this one.
            previousAction = (sequenceList.Count > 0) ? sequenceList[sequenceList.Count - 1] : null;
            wa_curr = wa;
            sequenceList.Add(wa);
            sequenceChanged = true;
            // The first recorded action gives the sequence its label.
            if (sequenceList.Count == 1) label = wa.ToString();

            last_action = wa;
        }

        /// <summary>
        /// Replaces w_old in place in the recording list. When w_old is not there, w_new is
        /// recorded as a new action through addWebMacroUserAction with all of its bookkeeping.
        /// </summary>
        public void replaceWebMacroUserAction(WebMacroAction w_old, WebMacroAction w_new) {
            this.sequenceChanged = true;
            optimized = false;

            int i = sequenceList.IndexOf(w_old);
            if (i < 0) {
                addWebMacroUserAction(w_new); return;
            }

            sequenceList[i] = w_new;
            if (w_old == last_action) last_action = w_new;
        }

        /// <summary>
        /// Total number of actions over all lists in sequences; null lists count as zero.
        /// </summary>
        public int Lenght {
            get {
                int len = 0;
                foreach (List<WebMacroAction> l in this.sequences) {
                    if (l!=null)
                    len += l.Count;
                }
                return len;
            }
        }

        #endregion

        #region play next action

        /// <summary>
        /// Advances sq even past the end, so after the last list sq equals sequences.Count and null
        /// is returned.
        /// </summary>
        private List<WebMacroAction> getNextSequence() {
            sq++;
            if (sq >= this.sequences.Count) return null;
            return sequences[sq];
        }

        /// <summary>
        /// Peeks at the action after the cursor without moving it, crossing into later lists and
        /// passing over empty ones; null at the end of the macro.
        /// </summary>
        public WebMacroAction getNextAction() {
            int sq1 = sq;
            int it1 = it+1;

            while (sq1 < this.sequences.Count) {
                if (it1 < this.sequences[sq1].Count) return this.sequences[sq1][it1];
                sq1++;
                it1 = 0;
            }
           return null;
        }

        /// <summary>
        /// Like getNextAction, but passes over reactions and returns the first user action after
        /// the cursor, or null.
        /// </summary>
        public WebMacroAction getNextInteractiveAction() {
            int sq1 = sq;
            int it1 = it + 1;

            while (sq1 < this.sequences.Count) {
                while (it1 < this.sequences[sq1].Count) {
                    if (!this.sequences[sq1][it1].isReaction())
                    return this.sequences[sq1][it1];
                    it1++;
                }
                sq1++;
                it1 = 0;
            }
            return null;
        }

        /// <summary>
        /// Walks the same way as getNextInteractiveAction and returns the same action.
        /// </summary>
        public WebMacroAction getNextInteractiveNotSkipedAction() {
            int sq1 = sq;
            int it1 = it + 1;

            while (sq1 < this.sequences.Count) {
                while (it1 < this.sequences[sq1].Count) {
                    if (!this.sequences[sq1][it1].isReaction())
                        return this.sequences[sq1][it1];
                    it1++;
                }
                sq1++;
                it1 = 0;
            }
            return null;
        }


        /// <summary>
        /// Moves the cursor one action forward. At the last action of a list it moves to the first
        /// action of the next non-empty list and makes that list current. With no list left it sets
        /// sequenceList to null, which finished() reads as done, and returns null.
        /// </summary>
        public WebMacroAction jumpToNextAction() {
            if ((sq < this.sequences.Count) && (it <= (sequences[sq].Count - 2))) {
                it++;
                return this.sequences[sq][it];
            }

            // search for the next sequence that has at least action in it.

            for (int i = sq + 1; i < sequences.Count; i++) {
                if (sequences[i].Count > 0) {
                    sq = i;
                    it = 0;
                    this.sequenceList = this.sequences[i];
                    return this.sequences[i][it];
                }

            }

            sequenceList = null;
            return null;
        }
        /// <summary>
        /// When the innermost loop has more passes, jumps back to its start through doRepeat.
        /// Otherwise moves it to the next user action after _it in the current list, or to the
        /// list's Count when only reactions follow, which makes play_next_action move on to the
        /// next list. It both sets it and returns it.
        /// </summary>
        private int gotoNextInteractiveActionIndex(int _it = -1) {
            if ((sequenceList == null) || (sequenceList.Count == 0))
                return _it;
            if (hasMoreRepeatLoops()) {
                doRepeat();//resets _it to 0;
                return it;
            }
            while ((_it = (_it + 1)) < this.sequenceList.Count) {
                if (!sequenceList[_it].isReaction()) { it = _it; return _it; }
            }
            it = _it; return _it;
        }

        /// <summary>
        /// True when month loops are enabled and the current action is the last of a run whose
        /// valueTypes start with "month:", that is, the next action is missing, has no element, or
        /// is not a month action.
        /// </summary>
        private bool isMonthRepeatStart() {
            return repeat_monthsBack > 0 && (wa_curr != null 
                && wa_curr.wmHTMLElement != null
                && wa_curr.wmHTMLElement.valueType.StartsWith("month:")
                && ((next_action == null) || (next_action.wmHTMLElement == null) || !(next_action.wmHTMLElement.valueType.StartsWith("month:"))));
        }

        /// <summary>
        /// Pushes a new loop context when the current action carries a repeatStart marker or is a
        /// month start, or when pager is passed. Returns false without pushing when a month start
        /// meets a months loop already on top. The new context starts at the cursor with repeatNum
        /// and repeatTotal 0.
        /// </summary>
        private bool createRepeatContextIfNeeded(bool pager=false) {
            RepeatContext context = (repeatStack.Count == 0) ? null : repeatStack.Peek();
            bool ismonth = isMonthRepeatStart(); 
            if ((ismonth && (context!=null) && (context.repeatContextType==RepeatContext.RepeatContextType.MonthsLoop))){
                return false;
            }
            // The stack must be empty or its top context must differ from the cursor in both it
            // and sq; otherwise no context is pushed.
            if (((wa_curr.repeat.StartsWith("repeatStart") || ismonth) && (repeatStack.Count == 0 || (repeatStack.Peek().it_rep != it && repeatStack.Peek().sq_rep != sq))) || pager) {
                RepeatContext repeatContext = new RepeatContext();
                repeatContext.repeatNum = 0;
                repeatContext.repeatTotal = 0;
                repeatContext.it_rep = it;
                repeatContext.sq_rep = sq;
                // A plain "repeatStart" loops over accounts, "repeatStart:months" and
                // "repeatStart:pages" pick the other kinds, and an unmarked month start loops
                // repeat_monthsBack times.
                if (wa_curr.repeat == "repeatStart") {
                    repeatContext.repeatContextType = RepeatContext.RepeatContextType.AccountLoop;
                }
                else {
                    string[] splitted = wa_curr.repeat.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitted.Length >= 2 && splitted[0] == "repeatStart") {
                        if (splitted[1] == "months") {
                            repeatContext.repeatContextType = RepeatContext.RepeatContextType.MonthsLoop;
                        }
                        else if (splitted[1] == "pages") {
                            repeatContext.repeatContextType = RepeatContext.RepeatContextType.PagesLoop;
                        }
                    }
                    else if (pager) repeatContext.repeatContextType = RepeatContext.RepeatContextType.PagesLoop;
                    else if (ismonth) {
                        repeatContext.repeatContextType = RepeatContext.RepeatContextType.MonthsLoop;
                        repeatContext.repeatTotal=repeat_monthsBack;
                    }
                }
                repeatStack.Push(repeatContext);
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only at the end of a loop span, where the current action is marked repeatEnd or
        /// nothing follows, and only while repeatNum is below both 20 and repeatTotal - 1. With
        /// repeatTotal 3 it returns true at passes 0 and 1 and false at pass 2, giving three
        /// passes.
        /// </summary>
        private bool hasMoreRepeatLoops() {
            if (repeatStack.Count == 0) return false;
            if (repeatStack.Count > 0) {
                if (wa_curr.repeat == "repeatEnd" || next_action == null) {
                    RepeatContext repeat = repeatStack.Peek();
                    if (repeat.repeatNum < 20 && repeat.repeatNum < (repeat.repeatTotal - 1))
                        return true;
                    else return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores where the loop ended, moves the cursor back to the loop's first action, counts
        /// one more pass and makes that action current. clickNum restarts, so the next click uses
        /// the script path.
        /// </summary>
        private void doRepeat() {
            if (repeatStack.Count == 0) return;//no more repeats to do.
            RepeatContext context = repeatStack.Peek();
            context.it_rep_end = it;
            context.sq_rep_end = sq;
            it = context.it_rep;
            sq = context.sq_rep;
            context.repeatNum++;
            sequenceList = this.sequences[sq];
            clickNum = 0;
            this.previousAction = this.wa_curr;
            this.wa_curr = this.sequenceList[it];
        }

        /// <summary>
        /// Moves forward with jumpToNextAction until an action marked repeatEnd, a Wrap, or the end
        /// of the macro, then pops the innermost context; the cursor is left on the action that
        /// stopped the walk.
        /// </summary>
        private int breakRepeatLoop(){
            if (sequenceList == null || sequenceList.Count == 0) return it;
            while (wa_curr != null && !(wa_curr.repeat == "repeatEnd" || wa_curr.actionType == WebMacroAction.ActionTypes.Wrap)) {
                wa_curr = jumpToNextAction();
            }
            repeatStack.Pop();
            return it;
        }

        /// <summary>
        /// Runs replay steps until one has to wait, then returns. True usually means an action was
        /// performed or play paused; false means it waits for navigation or retries, or that play
        /// ended. Each pass first moves to the next list when the current one is exhausted, then
        /// counts visible password fields in the loaded documents. It then dispatches on the action
        /// type: markers, URL navigation, browser history, Wrap runs with pagination and loops, and
        /// element actions that are matched in documentsList and performed. Exceptions end play
        /// with Error.
        /// </summary>
        private bool play_next_action() {

            // Re-entry from an event handler while a step is running returns at once.
            if (_busy) return false;  
            _busy = true;
            this.waiting = false;
            bool complete_documentsList = false;

            try {
                while (true) {

                    if (onProgess != null) onProgess(this, null);

                    if ((this.sequenceList == null) || (it >= sequenceList.Count) || (sequenceList.Count == 0)) {
                        this.sequenceList = getNextSequence();
                        // Entering sequence 1 judges the login by matched inputs. If some but not
                        // all matched, the status is NoLogin; if none matched, it is LoginFailed
                        // unless navigation failed, and the null list ends play at the check
                        // below. If all matched while the status is still NoLogin, it also becomes
                        // LoginFailed.
                        if (sq == 1) {
                            if (matched_login_inputs < total_login_inputs) {
                                if (matched_login_inputs > 0) this.status_login = PlayStatus.NoLogin;
                                else if (status_login != PlayStatus.NavigationFailed) status_login = PlayStatus.LoginFailed;
                                sequenceList = null;
                            }
                            else {
                                // if matching failed and total_login_inputs were not matched correctly - it is probably hidden text input - a bug
                                if ((status_login == PlayStatus.NoLogin) && (matched_login_inputs == total_login_inputs)) {
                                    status_login = PlayStatus.LoginFailed;
                                }

                            }
                        }

                        // Within the first three lists, the list returned by
                        // getPasswordChangeSeqList is passed over.
                        if ((this.sequenceList != null) && (sq < 3)) {
                            List<WebMacroAction>  list = getPasswordChangeSeqList();
                            if (list == this.sequenceList)
                                this.sequenceList = getNextSequence();
                        }


                        if ((this.sequenceList == null) || (sequenceList.Count == 0)) {
                            last_status = PlayStatus.Finished;
                            if (onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                            _busy = false;
                            return false;
                        }
                        // A new list starts at its first action.
                        it = 0;
                    }

                    if (paused) {
                        _busy = false; return true;
                    }

                    // previousAction only moves when the cursor reaches a different action, so
                    // retries of one action keep it.
                    if (wa_curr != this.sequenceList[it]) {
                         this.previousAction = this.wa_curr;
                         this.wa_curr = this.sequenceList[it];
                    }
                    WebMacroAction wa_this=wa_curr;
                    wa_this.timestamp = DateTime.Now;
                    this.last_action = wa_this;

        
                    // next_action must be fresh before createRepeatContextIfNeeded, which reads it
                    // through isMonthRepeatStart.
                    next_action = getNextAction();
                    createRepeatContextIfNeeded();
                    // Outside any loop, no account ID applies to wrapped tables.
                    if (repeatStack.Count == 0) {
                        this.accExtId = "";
                    }

                    WebMacroAction gotoActionOfInteract = null;
                    // A reaction with no user action after it anywhere means nothing is left to
                    // perform, so play finishes unless just_login is set.
                    if (wa_this.isReaction()&&!this.just_login) {
                        gotoActionOfInteract = getNextInteractiveAction();
                        if (gotoActionOfInteract == null) {
                            this.last_status = PlayStatus.Finished;
                            if (onPlayCompleted != null) { onPlayCompleted.Invoke(null, null); }
                            _busy = false;
                            return false;
                        }
                    }

                    this.addPlayLog("next", wa_this);

                    // Counts visible password inputs in all documents. A timestamp-named attribute
                    // marks each one counted, so an element reached through two documents counts
                    // once, and the marks are removed afterwards. complete_document stays true
                    // only while each document so far reports "complete"; after the first that
                    // does not, later documents are not scanned.
                    bool complete_document = true;
                    int nummodifiedpass = 0;
                    String expando = DataBase.getTimeStamp();
                    List<mshtml.IHTMLElement> doneList = new List<IHTMLElement>();
                    foreach (mshtml.HTMLDocument doc in documentsList) {
                        try {
                            string st = doc.readyState;

                            complete_document = complete_document & (st == "complete");
                            if (complete_document) {
                                foreach (mshtml.IHTMLElement ihe in doc.getElementsByTagName("input")) {
                                    if (FFHTML.isHiddenRecurseUp(ihe)) continue;
                                    try {
                                        if ((string)ihe.getAttribute("type",0) == "password") {
                                            try{ if ((string)ihe.getAttribute(expando,0) == "v") continue; }catch{}
                                            nummodifiedpass++;
                                            ihe.setAttribute(expando, "v");
                                            doneList.Add(ihe);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    foreach (mshtml.IHTMLElement ihe in doneList) {
                        ihe.removeAttribute(expando);
                    }
                    // With no documents loaded, the page never counts as complete.
                    if (this.documentsList.Count==0) complete_document = false;
                    // Page-type markers are stepped over when a reaction follows; otherwise the
                    // cursor moves to the next action and play waits.
                    if (wa_this.actionType == WebMacroAction.ActionTypes.LoginPageLoaded || wa_this.actionType == WebMacroAction.ActionTypes.ChangePasswordPage) {
                        if ((next_action != null) && next_action.isReaction()) {
                            it++;
                        }
                        else {
                            previousAction = wa_curr;
                            wa_curr = jumpToNextAction();
                            this.waiting = true;
                            _busy = false;
                            return true;
                        }
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.URL) {

                        // Only the first URL action of a play navigates; later ones check whether
                        // the browser is already there.
                        if (!this.url_requested) {
                            this.url_requested = true;

                            //redirect first reaction to the first action in login sequence
                            if (!direct_url_requested) {
                                //seach for direct url action in first sequence
                                int i = -1;
                                // The scan stops at the first Input of the login list, so it finds
                                // the last URL action recorded before the first typed field. If
                                // that differs from this action by object and address, the cursor
                                // jumps there in sequence 0.
                                int seqIndex = 0;
                                foreach (WebMacroAction wa in sequences[0]) {
                                    i++;
                                    if ( wa.actionType== WebMacroAction.ActionTypes.URL){
                                        directURLAction = wa;
                                        seqIndex = i; 
                                    }
                                    if (wa.actionType == WebMacroAction.ActionTypes.Input) {
                                        break;
                                    }
                                }
                                if ((directURLAction != null) && (wa_this != directURLAction) && (wa_this.value!= directURLAction.value)) {
                                    wa_this = directURLAction;
                                    wa_curr = directURLAction;
                                    it = seqIndex ;
                                    sq = 0;
                                    last_action = wa_this;
                                    next_action = getNextAction();
                                    direct_url_requested = true;
                                }
                            }
                            // Whatever URL is about to be loaded is remembered as directURLAction.
                            directURLAction = wa_this;

                            // For two hosts, the recorded address is replaced with a fixed login
                            // address before navigating.
                            if (wa_this.value.Contains("discountbank.co.il")) { wa_this.value = "https://start.telebank.co.il/LoginPages/Logon?multilang=he&t=P&pageKey=home&bank=d"; }
                            else if (wa_this.value.Contains("mercantile.co.il")) { wa_this.value = "https://start.telebank.co.il/LoginPages/Logon?multilang=he&t=P&pageKey=home&bank=m"; }
                            // Navigation starts here and the reaction handler and timer carry play
                            // on, so false is returned.
                            webbrowser.Url = new Uri(wa_this.value);
                            _busy = false;
                            return false;
                        }
                        else if (status_login == PlayStatus.NoPassword) { // abort
                            pausePlaying(status_login); _busy = false; return false;
                        }
                        else if ((reactionList.Count > 1) && (this.total_login_inputs == this.matched_login_inputs) && (nummodifiedpass == 0)) {
                            if (((sq == 1) && (it == 0)) ||
                                ((sq == 0) && ((it + 1) == sequenceList.Count)))
                                this.status_login = PlayStatus.OK;
                        }

                        // The last reaction's address already contains this URL, so the step is
                        // done.
                        if ((reactionList.Count > 1) && (reactionList[reactionList.Count - 1].value.Contains(wa_this.value))) {
                            it++;
                        }
                        else if (complete_document) {
                            complete_documentsList = true;
                            if ((nummodifiedpass > 1) && (sq == 1)) {
                                this.status_login = PlayStatus.ChangePassword;
                                this.last_status = PlayStatus.ChangePassword;
                            }

                            this.playLog.Add("passwords:" + nummodifiedpass + "url_is_different - " + (reactionList.Count > 0 ? reactionList[reactionList.Count - 1].value : ""));
                            it++;
                        }
                        else {
                            // The page is still loading, so play waits for the next tick or
                            // reaction.
                            this.waiting = true;
                            _busy = false;
                            return false;
                        }
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.FrameLoaded) {
                        // Frame loads need no action.
                        it++;
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.Finish) {
                        // Finish sets last_status to Finished, which finished() reports, and steps
                        // on.
                        this.last_status = PlayStatus.Finished;
                        this.waiting = false;
                        it++;
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.Fwrd) {
                        webbrowser.GoForward();
                        it++;
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.Back) {
                        webbrowser.GoBack();
                        it++;
                    }
                    else if (!url_requested) {
                        it++;
                    }
                    else if (wa_this.actionType == WebMacroAction.ActionTypes.Wrap) {
                        // A Wrap without schemas is stepped over.
                        if ((wa_this.webWrapper==null) || (wa_this.webWrapper.wrapperSchemas.Count == 0)) {
                            it++;
                        }
                        else {
                            // A Wrap waits for the page: at retries 0 to 5 it always waits, at 6
                            // to 8 it waits only while a document is incomplete, and from 9 on it
                            // runs regardless.
                            if ((retries < 6) || (!complete_document)) {
                                if (retries < 9) {
                                    this.waiting = true;
                                    _busy = false;
                                    return false;
                                }
                            }
                            bool wrapper_data_found = false;
                            if ((repeatStack.Count > 0) && (repeatStack.Peek().repeatContextType == RepeatContext.RepeatContextType.AccountLoop) && (accExtId == "")) {
                                //we need accExtId from the action OF INTEREST. Skip wrapping until we get the right accountID.
                                it++;
                            }
                            else {
                                if (wa_this.webWrapper != null && (wa_this.webWrapper.wrapperSchemas.Count > 0))
                                {
                                    if (firstWrapperAction == null) {
                                        firstWrapperAction = wa_this;
                                    }
                                    wrapper = wa_this.webWrapper;

                                    // Each document is tried in turn until the wrapper yields a
                                    // table with a schema, and every returned table is stamped
                                    // with the loop's account ID and pass number. lastTable is
                                    // passed as true when the innermost loop has a total of 1.
                                    foreach (HTMLDocument doc in this.documentsList) {
                                        bool lastTable = (repeatStack.Count > 0) ? (repeatStack.Peek().repeatTotal == 1) : false;
                                        bool wrd = wrapper.addFinancialData(doc, true, "",lastTable);
                                        if (wrd) {
                                            addPlayLog("table found", wa_this);
                                            foreach (WrapperFinancialTable wt in wrapper.dataTables) {
                                                if (wt.schema != null)
                                                    wrapper_data_found = true;
                                                wt.accExtId = accExtId;
                                                if (repeatStack.Count > 0 && repeatStack.Peek().repeatNum >= 0)
                                                    wt.accIndex = repeatStack.Peek().repeatNum.ToString();
                                            }
                                            if (wrapper_data_found)
                                                break;//data found
                                        }
                                    }
                                    // No table was found; a popup may be dismissed first, and then
                                    // the step is retried.
                                    if (!wrapper_data_found) {
                                        addPlayLog("no table found", wa_this);

                                        //try to dismiss annoyingly defined table
                                        if (DismissAnnoyingMessegesAndPopups()) {
                                            this.waiting = true;
                                            _busy = false;
                                            return false;
                                        }

                                        // On the first Wrap of the play, outside loops and before
                                        // login is confirmed, visible password fields or skipped
                                        // actions mean the login did not get through. The status
                                        // becomes ChangePassword with more than one password
                                        // field, otherwise LoginFailed, and play ends. Without
                                        // those signs, play keeps waiting.
                                        if ((firstWrapperAction == wa_this) && (status_login != PlayStatus.OK) && (repeatStack.Count == 0)) {
                                            if ((nummodifiedpass > 0) || (skips_since_last_reaction > 0)) {
                                                if (status_login != PlayStatus.OK) {
                                                    if (nummodifiedpass > 1)
                                                        this.status_login = PlayStatus.ChangePassword;
                                                    else this.status_login = PlayStatus.LoginFailed;
                                                }
                                                this.stopPlaying();
                                                last_status = PlayStatus.Finished;
                                                if (onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                                                _busy = false;
                                                return false;
                                            }
                                            //no skip till login has succeeded
                                            waiting = true;
                                            _busy = false;
                                            return false;
                                        }
                                        // A failed wrap for a known account still reports
                                        // onWrapCompleted.
                                        if ((accExtId != null) && (accExtId.Length > 2) && (onWrapCompleted != null)) {
                                            onWrapCompleted(wa_this.webWrapper, null);
                                        }
                                    }
                                    else {
                                        // Data was found: the retry count restarts and the page is
                                        // counted.
                                        retries = 0;
                                        downloadedPages++;

                                        if (onWrapCompleted != null) onWrapCompleted(wa_this.webWrapper, null);

                                        // In a data list, a table with a schema confirms the
                                        // login.
                                        if (sq > 0)
                                            foreach (WrapperFinancialTable wt in wa_this.webWrapper.dataTables) {
                                                if (wt.schema != null) {
                                                    status_login = PlayStatus.OK;
                                                    break;
                                                }
                                            }


                                        addPlayLog("Wrap Completed - nt=" + wa_this.webWrapper.downloadedNewTransactions, wa_this);
                                        this.downloadedNewTransactions += wa_this.webWrapper.downloadedNewTransactions;
                                        last_status = PlayStatus.WrapSuceeded;
                                        // Pagination. The first successful wrap on a page
                                        // snapshots its tables into pagerTables; later wraps
                                        // compare the table being paged with that snapshot. For
                                        // the current table, findNextPageButton looks for the next
                                        // page, and when it finds one a Click on it is performed
                                        // and play waits. The cursor stays on this Wrap, so the
                                        // same wrap runs again on the new page. After every table
                                        // is exhausted, the pager state is reset.
                                        if (wrapper_data_found) {
                                            // validate pages iteration next page
                                            if ((pagerTables == null) || (pagerTableNum < this.pagerTables.Count)) {
                                                try {
                                                    bool sameTable = false;
                                                    if (pagerTables == null) {
                                                        pagerTables = new List<WrapperTable>(wa_this.webWrapper.dataTables.Count);
                                                        foreach (WrapperTable wt in wa_this.webWrapper.dataTables)
                                                            pagerTables.Add(wt);
                                                    }
                                                    else {

                                                        //compare 2 tables content to know when the pagination web>macro has ended
                                                        try {
                                                            // Rows are compared through their sampleRows
                                                            // strings; any exception, such as the new table
                                                            // having fewer rows, leaves sameTable false.
                                                            WrapperTable w1 = pagerTables[pagerTableNum];
                                                            WrapperTable w2 = wa_this.webWrapper.dataTables[pagerTableNum];
                                                            bool same = true;
                                                            for (int i = 0; i < w1.sampleRows.Count; i++) {
                                                                if (w1.sampleRows[i].ToString() != w2.sampleRows[i].ToString()) { same = false; break; }
                                                            }
                                                            sameTable = same;
                                                        }
                                                        catch (Exception) { }


                                                        // Unchanged content means the last page click led
                                                        // nowhere, so paging moves to the next table.
                                                        // Otherwise the snapshot takes the new content: the
                                                        // only table, or the one at the same index.
                                                        if (sameTable) pagerTableNum++;
                                                        if (pagerTableNum < pagerTables.Count) {
                                                            if (wa_this.webWrapper.dataTables.Count == 1)
                                                                pagerTables[pagerTableNum] = wa_this.webWrapper.dataTables[0];
                                                            else if (wa_this.webWrapper.dataTables.Count > 1)
                                                                pagerTables[pagerTableNum] = wa_this.webWrapper.dataTables[pagerTableNum];
                                                        }
                                                    }

                                                    while (pagerTableNum < pagerTables.Count) {
                                                        WrapperFinancialTable wt = (WrapperFinancialTable)pagerTables[pagerTableNum];
                                                        // Pages are followed up to page 15, and only for
                                                        // tables with a schema.
                                                        if (pagerPageNum < 15 && wt.schema != null) {
                                                            WebMacroHTMLElement nextPageButton = findNextPageButton(pagerTables,pagerTableNum,pagerPageNum + 1);
                                                            if (nextPageButton != null) {
                                                                //break this schema and link to next page

                                                                wa_this.webWrapper.clearWrappedAttributeFromHTML();
                                                                // The wrapper's results are cleared before the
                                                                // click, so the next run on the new page starts
                                                                // empty.
                                                                wa_this.webWrapper.htmlTables.Clear();
                                                                wa_this.webWrapper.dataTables.Clear();
                                                                pagerPageNum++;
                                                                WebMacroAction wa = new WebMacroAction(nextPageButton.element, WebMacroAction.ActionTypes.Click);
                                                                wa.wmHTMLElement.matching_wmHTMLElement = nextPageButton;
                                                                do_current_action(wa);
                                                                retries = 0;
                                                                waiting = true;
                                                                _busy = false;
                                                                return true;
                                                            }
                                                        }
                                                        pagerTableNum++;//we tried all the pages in this PagerTable, move to the next one.
                                                        pagerPageNum = 1;
                                                    }
                                                }
                                                catch (Exception ex) {
                                                    addPlayLog(msg: "seq pager exception", wma: wa_curr);
                                                    ErrorLogger.logError("seq pager exception", "sequence.next()", ex, null);
                                                }



                                                //reqinit for next login
                                                pagerTableNum = 0;
                                                pagerPageNum = 1;
                                                pagerTables = null;
                                                accExtId = "";
                                            }
                                        }
                                                              
                                    }
                                    // Outside loops, the wrapper's marks are removed from the
                                    // HTML; inside a loop they stay across passes. The result
                                    // lists are emptied after every wrap.
                                    if (repeatStack.Count == 0) {
                                        wrapper.clearWrappedAttributeFromHTML();
                                    }
                                    wa_this.webWrapper.htmlTables.Clear();
                                    wa_this.webWrapper.dataTables.Clear();

                                }
                                // A wrap at the end of a loop span starts the next pass.
                                if (hasMoreRepeatLoops()) {
                                    doRepeat();
                                }
                                else {
                                    it++;
                                }
                            }
                        }
                    }
                    #region jump logic
                    else if ((wa_this.actionType == WebMacroAction.ActionTypes.Click ) && (previousAction != null) && (previousAction.actionType == WebMacroAction.ActionTypes.Select)
                        && (wa_this.wmHTMLElement.tagName == "select") && (wa_curr.wmHTMLElement.CompareTo(previousAction.wmHTMLElement) > 2)) {
                        // A Click on a select right after a Select of a matching element
                        // (CompareTo above 2) is skipped, since the Select step already set the
                        // value.
                        it++;
                    }else {
                        // Generic element action: find the live element, either as an item of a
                        // running loop or by matching the recorded element, then update login
                        // state and either wait, give up, or perform the action.
                        WebMacroHTMLElement wm_matchning_Last_elem = null;
                        WebMacroAction gotoActionOfInteractnew = getNextInteractiveAction();
                        bool isRepeatStart = false;
                        // An action starts an account loop when marked "accountId", or when marked
                        // "repeatStart" and the next user action is not marked "accountId".
                        if (wa_this.repeat == "repeatStart" && (gotoActionOfInteractnew == null || gotoActionOfInteractnew.repeat != "accountId") || wa_this.repeat == "accountId") {
                            isRepeatStart = true;
                        }
                        bool ismonth = isMonthRepeatStart();
                        bool repeatElementFound = false;
                        if (repeatStack.Count > 0) {
                            if ((isRepeatStart && repeatStack.Peek().repeatContextType == RepeatContext.RepeatContextType.AccountLoop)
                                || ismonth && repeatStack.Peek().repeatContextType == RepeatContext.RepeatContextType.MonthsLoop) {
                                RepeatContext context = repeatStack.Peek();
                                if (isRepeatStart) {
                                    int total=0;
                                    // The element for the current pass is picked from its parallel
                                    // siblings, and total receives how many there are.
                                    wm_matchning_Last_elem = getRepeatMatchingElement(wa_this, context.repeatNum, out total);
                                    //try again, AccNames might be loaded later:
                                    if (context.repeatTotal > 0 && context.repeatTotal != total) {
                                        // A changed item count means the list may still be
                                        // loading. Play waits while retries are at most 12 or a
                                        // document is incomplete, trying popup dismissal after 3
                                        // retries.
                                        if ((retries <= 12) || !complete_document) {
                                            if (retries > 3) {
                                                DismissAnnoyingMessegesAndPopups();
                                            }

                                            waiting = true;
                                            _busy = false;
                                            return false;
                                        }
                                    }
                                    context.repeatTotal = total;
                                    // Steps over items whose account ID is empty or listed in
                                    // repeat_excludeAccs; the walk ends at the first item with a
                                    // usable ID or when the items run out.
                                    while (wm_matchning_Last_elem != null && context.repeatNum < context.repeatTotal) {
                                        accExtId = wm_matchning_Last_elem.getRepeatExternalAccountID(wa_this.repeat);
                                        //one of the repeat accounts might be already imported -
                                        //in such case wrapAll will trigger onwrapCompleted to detect complete import and stop import for the account
                                        if (accExtId != null && accExtId != "") {
                                            accExtId = accExtId.Replace(" ", "").ToLower();
                                            if (repeat_excludeAccs == null || repeat_excludeAccs.Length == 0) break;
                                            if (!repeat_excludeAccs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(x => x.Replace(" ", "").ToLower()).Contains(accExtId, StringComparer.OrdinalIgnoreCase)) break;
                                        }
                                        context.repeatNum++;
                                        wm_matchning_Last_elem = getRepeatMatchingElement(wa_this, context.repeatNum, out context.repeatTotal);
                                        if (context.repeatNum >= context.repeatTotal) break;
                                    }
                                } else if (ismonth) {
                                    // A month pass rewrites the action's valueType to "month:"
                                    // followed by the negated pass number, so pass 2 uses
                                    // "month:-2".
                                    wm_matchning_Last_elem = find_matching_element(wa_this.wmHTMLElement);

                                    if (wm_matchning_Last_elem != null && context.repeatNum < context.repeatTotal) {
                                        string row = (-1 * context.repeatNum).ToString();
                                        wa_curr.wmHTMLElement.valueType = "month:" + row;
                                    }
                                }
                                // With items left, the element found is used. Otherwise the loop
                                // is done: it is left, and then an outer loop is repeated or the
                                // cursor steps on.
                                if (context.repeatNum < context.repeatTotal) {
                                    repeatElementFound = true;
                                }
                                else {
                                    breakRepeatLoop();
                                    if (hasMoreRepeatLoops()) {
                                        doRepeat();
                                        continue;
                                    }
                                    it++;
                                    continue;
                                }
                            }
                        }
                        // Not a loop item: the previous match is reused when it equals the
                        // recorded element; otherwise the documents are searched.
                        if (!repeatElementFound) {
                            // tried to use the last matched element  --> need to set matching elements to null when done
                            if (last_matched_element != null) {
                                try {
                                    if (last_matched_element.isEqual(wa_this.wmHTMLElement)) wm_matchning_Last_elem = last_matched_element;
                                } catch { }
                            }


                            if (wm_matchning_Last_elem == null) {
                                wm_matchning_Last_elem = find_matching_element(wa_this.wmHTMLElement);
                                last_matched_element = wm_matchning_Last_elem;
                            }
                        }
                        // Any match ends the direct-URL fallback; in sequence 0, text and password
                        // inputs are tallied as matched or unmatched.
                        if (wm_matchning_Last_elem != null) {
                            direct_url_requested = false;
                            if (sq == 0 && (wa_this.wmHTMLElement.isTextInput() || wa_this.wmHTMLElement.isPasswordInput()))
                                matched_login_inputs++;
                        } else if (sq == 0) {
                            if (wa_this.wmHTMLElement.isTextInput() || wa_this.wmHTMLElement.isPasswordInput())
                                unmatched_login_inputs++;
                        }

                        // Past login, a match while on a non-login page with some login input
                        // matched confirms the login.
                        if ((sq > 0) && (wm_matchning_Last_elem != null)) {
                            if ((status_login == PlayStatus.NoLogin) || (status_login == PlayStatus.LoginFailed) || (status_login == PlayStatus.ChangePassword))
                                if (status_login != PlayStatus.NoPassword) {
                                    if (!login_page_loaded && (matched_login_inputs > 0))
                                        status_login = PlayStatus.OK;
                                }
                        }


                        // No element was found. The checks run in order: a password change after
                        // login ends play; a failed direct URL restarts from sequence 0; too many
                        // skips on complete pages end play; early retries wait; after that the
                        // action is given up, leaving a loop or stepping on.
                        if ((wm_matchning_Last_elem == null) || ((wm_matchning_Last_elem != null) && (wm_matchning_Last_elem.element == null))) {
                            addPlayLog("matching element not found", wa_this);
                            if ((wm_matchning_Last_elem != null) && (wm_matchning_Last_elem.element == null)) {
                                ErrorLogger.logError("WebMacroSequence play_next", " wm_matchning_elem.element==null shouldn't happen", null, null);
                            }

                            // Two or more visible password fields at the start of sequence 1, with
                            // login inputs matched, are reported as ChangePassword and play ends.
                            if (nummodifiedpass > 1 && sq == 1 && matched_login_inputs > 0) {
                                status_login = PlayStatus.ChangePassword;
                                stopPlaying();
                                last_status = PlayStatus.Finished;
                                if (onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                                _busy = false;
                                return false;
                            }
                            //if the url was taken from first login action but doesn't work repeat playing with the original url
                            //site might block recorded ip or logon by url request
                            //redirect first reaction to the first action in login sequence
                            if (sq == 0 && direct_url_requested && (directURLAction != sequences[0][0])) {
                                // Once actions have been skipped or a reaction is expected: after
                                // 10 retries, the cursor returns to the start of sequence 0 with
                                // url_requested cleared and replay restarts; before that, play
                                // waits. direct_url_requested stays set, so the URL branch
                                // navigates without jumping again.
                                if (skips_since_last_reaction > 3 || (next_action != null && next_action.isReaction())) {
                                    if (retries > 10) {
                                        this.sq = 0;
                                        this.it = 0;
                                        this.url_requested = false;
                                        _busy = false;
                                        play_next_action();
                                        return true;
                                    } else {
                                        this.waiting = true;
                                        _busy = false;
                                        return false;
                                    }
                                }
                            }

                            // More than two skips since the last reaction, with complete
                            // documents, end play as Finished.
                            if (complete_documentsList && skips_since_last_reaction > 2) {
                                stopPlaying();
                                last_status = PlayStatus.Finished;
                                if (onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                                _busy = false;
                                return false;
                            }


                            // Play waits at retries up to 12, or at any retry while a document is
                            // incomplete; from retry 4 on, a popup is dismissed first.
                            if ((retries <= 12) || !complete_document) {
                                if (retries > 3) {
                                    DismissAnnoyingMessegesAndPopups();
                                }


                                this.waiting = true;
                                _busy = false;
                                return false;
                            }

                            waiting = false;

                            retries = 0;//failed to skip action(s) of interest


                            // In a loop, the loop is left and the action ending it becomes
                            // current; outside a loop, the action is stepped over.
                            if (repeatStack.Count > 0) {
                                addPlayLog("repeat ele. not found", wa_this);
                                breakRepeatLoop();
                                wa_this = wa_curr;
                            } else {
                                it++;
                            }
                        }
                        else {
                            retries = 0;

                            last_status = PlayStatus.OK;	//reset action skipping counter
                            navigating = false;
                            // The match is stored on the recorded element, where do_current_action
                            // reads it.
                            wa_this.wmHTMLElement.matching_wmHTMLElement = wm_matchning_Last_elem;
                            addPlayLog("match", wa_this);

                            //wait for smscode value to replace wfui input
                            if (wa_this.wmHTMLElement.isOnPlayFieldInput() && wa_this.wmHTMLElement.value == "") {
                                // An on-play input with no value pauses play with input_smscode
                                // after clearing the "wfui" store, so handle_timer_tick only picks
                                // up a value stored after this point.
                                this.status_login = PlayStatus.input_smscode;
                                this.last_status = PlayStatus.input_smscode;
                                UsersData.deleteData("wfui", "");
                                if (onProgess != null) onProgess(this, null);
                                pausePlaying(this.status_login);
                                _busy = false;
                                return true;
                            }



                            do_current_action(wa_this);

                            // An action ending a loop span starts the next pass right away and
                            // waits.
                            if (hasMoreRepeatLoops()) {
                                doRepeat();
                                waiting = true;
                                _busy = false;
                                return true;
                            }
                            // With more actions ahead, leave the loop and wait for the page's
                            // reactions.
                            if (next_action != null) {
                                break; //### wait for reactions! 
                            }
                            else {
                                it++;
                            }

                        }
                    }
                    #endregion
                }

                // After a performed action, the cursor moves one step, usually onto the reaction
                // expected next; clickNum restarts and play waits for a tick or reaction.
                clickNum = 0;
                previousAction = wa_curr;
                wa_curr = jumpToNextAction();
                waiting = true;
                _busy = false;
                return true;
            }
            catch (Exception e) {
                // Any exception ends play as Error and raises onPlayCompleted.
                addPlayLog("exception 700", this.wa_curr);
                ErrorLogger.logError("700", "sequence.next()", e, null);
                last_status = PlayStatus.Error;
                if (onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                _busy = false;
                return false;
            }
        }


        /// <summary>
        /// Searches the table's document, in document order after the table element, for a control
        /// leading to page lookupForPageNum. The search stops with null at the next table's first
        /// data row and skips hidden elements and wrapped cells carrying an "amounts" attribute.
        /// Among elements without children, numeric texts must form a run of consecutive numbers,
        /// and the element holding lookupForPageNum right after one holding lookupForPageNum - 1 is
        /// returned: with leaves "1", "2", "3" and lookupForPageNum 3, it returns "3". A text
        /// starting with a listed title, or an empty leaf whose HTML contains "nextpage" or the
        /// first title, is returned at once.
        /// </summary>
        private WebMacroHTMLElement findNextPageButton(List<WrapperTable> tables, int currentTableNum, int lookupForPageNum) {
            WebMacroHTMLElement result = null;

            string[] validPageTitles = { 
                    "עמוד הבא",
                    "הבא"
                };


            bool reachedCurrentTable = false;
            int lastkown = 0;

            bool lastPageNumberReached = false;
            bool nextPageNumberFound = false;

            int pageNum = 0;
                WrapperFinancialTable wft = (WrapperFinancialTable)tables[currentTableNum];
                // Without a live table element and document there is nothing to search.
                if (wft.wmHtmlElem == null || wft.wmHtmlElem.element == null || wft.wmHtmlElem.element.document == null) return null;
                WrapperFinancialTable next_wft = currentTableNum < tables.Count - 1 ? (WrapperFinancialTable)tables[currentTableNum + 1] : null;
                IHTMLElement next_wft_element = null;
                if (next_wft != null) {
                    // The boundary element is row r of the table element, or its r-th child when
                    // it is not a table, where r is the next table's first data row index.
                    int r = next_wft.firstDataRowIndexInHtml;//firstrow
                    if (wft.wmHtmlElem.element.tagName.ToLower() == "table") {
                        next_wft_element = (IHTMLElement)((IHTMLTable)wft.wmHtmlElem.element).rows.item(r, r);
                    }
                    else {
                        // wft.wmHtmlElem.element is inside last result table
                        next_wft_element = wft.wmHtmlElem.element.children[r];

                    }
                }

                foreach (IHTMLElement e in ((IHTMLDocument2)wft.wmHtmlElem.element.document).all) {
                    if (!reachedCurrentTable) {
                        if (wft.wmHtmlElem.element == e) reachedCurrentTable = true;
                        continue;
                    }
                    if (FFHTML.getAttribute(e, "amounts") != "") continue;

                    if (next_wft_element != null) {
                        if (next_wft_element == e) return null;
                    }

                    if (!FFHTML.isHiddenRecurseUp(e)) {
                        ++pageNum;

                        //lookup for next page numbers
                        if (e.children.length == 0) {
                            bool test = false;
                            if (e.innerText != null) {
                                string p = e.innerText.Trim().ToLower().Replace("\r", string.Empty).Replace("\n", string.Empty);
                                if (!string.IsNullOrEmpty(p)) {
                                    test = true;
                                    int pagenumber = 0;
                                    if (int.TryParse(p, out pagenumber))
                                    {

                                        // A number that does not follow the previous one starts a
                                        // new run.
                                        if ((pagenumber <= 0) || (pagenumber != (lastkown + 1))) {
                                            lastPageNumberReached = false;
                                            nextPageNumberFound = false;
                                        }

                                        if (pagenumber == (lookupForPageNum - 1))
                                            lastPageNumberReached = true;
                                        else if (lastPageNumberReached) {
                                            if (pagenumber == lookupForPageNum)
                                                nextPageNumberFound = true;
                                            else if (lastPageNumberReached)
                                                lastPageNumberReached = false;
                                        }

                                        if (lastPageNumberReached && nextPageNumberFound) {
                                            return new WebMacroHTMLElement(e); // found it, return and click the it!
                                        }
                                        lastkown = pagenumber;
                                    }
                                    else {
                                        foreach (string p1 in validPageTitles) {
                                            if (p.StartsWith(p1))
                                                return new WebMacroHTMLElement(e); 
                                        }

                                        
                                    }
                                }
                            }
                            if (!test && e.outerHTML != null) {
                                string p = e.outerHTML.ToLower();
                                if (p.Contains("nextpage") || p.Contains("עמוד הבא"))
                                {
                                    return new WebMacroHTMLElement(e);
                                }
                            }

                        }
                    }

                }
            return result;
            }

        /// <summary>
        /// Looks in each document for a visible element whose whole trimmed text equals a fixed
        /// button caption and clicks it through do_current_action, then sets waiting and returns
        /// true. Parents precede children in the element list, and a document's scan stops at the
        /// first element after a match whose text differs, so among nested elements carrying the
        /// same text the innermost is chosen. Returns false when nothing matches or on any
        /// exception.
        /// </summary>
        private bool DismissAnnoyingMessegesAndPopups() {

            try {
                string annoyingbuttontext = "המשך לאתר";
                IHTMLElement element = null;

                foreach (IHTMLDocument2 doc in documentsList) {
                    foreach (IHTMLElement e in doc.all) {
                        if (FFHTML.isHiddenRecurseUp(e)) {
                            if (element != null) break;
                            continue;
                        }
                        if (e.innerText != null) {
                            string p = e.innerText.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);

                            if (p == annoyingbuttontext)
                                element = e;
                            else if (element != null) break;
                        }
                    }
                }
                if (element != null) {
                            WebMacroAction wa = new WebMacroAction(element, WebMacroAction.ActionTypes.Click);
                            wa.wmHTMLElement.matching_wmHTMLElement = wa.wmHTMLElement;
                            do_current_action(wa);
                            this.waiting = true;
                            _busy = false;
                            return true;
                        }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Performs a recorded action on the live element stored in matching_wmHTMLElement, which
        /// must be set beforehand. Clicks use the page script or the native click, inputs click the
        /// field and set its value (and may submit the form), and selects get a sequence of mouse
        /// events around setting the value. Focus actions do nothing.
        /// </summary>
        private void do_current_action(WebMacroAction wa_curr1) {
            WebMacroHTMLElement wm_matchning_Last_elem = wa_curr1.wmHTMLElement.matching_wmHTMLElement;
            #region do actions
            mshtml.IHTMLElement2 docelem2 = (IHTMLElement2)wm_matchning_Last_elem.element;
            mshtml.IHTMLElement3 docelem3 = (IHTMLElement3)wm_matchning_Last_elem.element;
            bool fire_select_events = false;

            switch (wa_curr1.actionType) {
                // Even click counts go through the page script and odd ones through the native
                // click, so two clicks on one step use both ways.
                case WebMacroAction.ActionTypes.Click:
                    // mediate click events with same window.document
                    if (clickNum % 2 == 0) {
                        FFHTML.LoadJQuery(wm_matchning_Last_elem.element.document);



                        //call doClick function with same document - it will modify links targets etc. and them invoke click action
                        //element should be found by ID to be executed by the js code using document.getElementById('id').doClick()
                        String id = FFHTML.getAttribute(wm_matchning_Last_elem.element, "id");
                        String idn = id;
                        // The script finds the element by id, so an id is made from the clock
                        // ticks when missing and removed afterwards, or the original is restored.
                        if (idn.Length == 0) {
                            idn = "ts" + DateTime.Now.Ticks;
                        }
                        wm_matchning_Last_elem.element.id = idn;

                        object res = FFHTML.InvokeScript(wm_matchning_Last_elem.element.document, "doClick('" + HttpUtility.JavaScriptStringEncode(idn) + "');");
                        if (!string.IsNullOrEmpty(id)) {
                            wm_matchning_Last_elem.element.id = id;
                        }
                        else {
                            FFHTML.removeAttribute(wm_matchning_Last_elem.element, "id");
                        }
                    }
                    else {
                        wm_matchning_Last_elem.element.click();

                    }
                    clickNum++;

                    if (wm_matchning_Last_elem.tagName == "select") {
                        fire_select_events = true;
                    }

                    break;
                case WebMacroAction.ActionTypes.Input:
                    // The field is clicked before its value is set.
                    wm_matchning_Last_elem.element.click();

                    bool success = wm_matchning_Last_elem.setValue(wa_curr1.wmHTMLElement.value,wa_curr1.wmHTMLElement.valueType, webbrowser);
                    if (!success) {
                        addPlayLog("setValue Failed", wa_curr1);
                    }

                    // Typing a password during replay marks a login page and makes this action the
                    // login password. An empty value marks NoPassword, which the next URL step
                    // turns into a pause.
                    if (wa_curr1.wmHTMLElement.inputType == "password") {
                        login_page_loaded = true;
                        login_pass_wa = wa_curr1;


                        if (wa_curr1.wmHTMLElement.value == "") {
                            status_login = PlayStatus.NoPassword;
                        }
                    }

                    #region HACK for mercantile and discount - in these banks there is a nonstandard JS login screen
                    // When a reaction other than LoginPageLoaded follows and a password is known,
                    // the form is submitted here: on one fixed host by calling the page's doClick
                    // with submitButton, elsewhere through do_submit.
                    if ((next_action != null) && next_action.isReaction() && (login_pass_wa != null)
                        && !(next_action.actionType == WebMacroAction.ActionTypes.LoginPageLoaded)) {
                        if (login_page_loaded && wm_matchning_Last_elem.element.document.url.Contains("start.telebank.co.il"))
                            FFHTML.InvokeScript(wm_matchning_Last_elem.element.document, "doClick('submitButton');");
                        else
                            do_submit(wm_matchning_Last_elem);
                    }
                    #endregion
                    break;
                case WebMacroAction.ActionTypes.Select:
                    fire_select_events = true;
                    break;
                case WebMacroAction.ActionTypes.Focus:
                    break;
            }

            // Selects get a focus and mouse sequence, with the value set between the second
            // mouse-down and the last mouse-up.
            if (fire_select_events) {
                docelem3.FireEvent("onfocus");
                docelem3.FireEvent("onmouseover");
                docelem3.FireEvent("onmousedown");
                docelem3.FireEvent("onmouseup");
                docelem3.FireEvent("onmousedown");
                wm_matchning_Last_elem.setValue(wa_curr1.wmHTMLElement.value, wa_curr1.wmHTMLElement.valueType, webbrowser);
                docelem3.FireEvent("onmouseup");
            }
            return;
            #endregion  
        }

        /// <summary>
        /// Walks up from the element toward its form. At each ancestor it clicks the first child
        /// whose type is "submit" or whose onclick mentions "submit", and stops there. Only direct
        /// children of each ancestor are looked at, not deeper descendants.
        /// </summary>
        private void do_submit(WebMacroHTMLElement wm_matchning_Last_elem) {
            mshtml.IHTMLElement3 docelem3 = (IHTMLElement3)wm_matchning_Last_elem.element;
            IHTMLElement parent = wm_matchning_Last_elem.element.parentElement;
            while ((parent!=null) && (parent.tagName.ToLower() != "form")) {
                if (parent != null)
                    foreach (IHTMLElement e in parent.children) {
                        object othis = e.getAttribute("type", 0);
                        // Attribute values whose runtime type name contains "Null" are treated as
                        // absent.
                        if ((othis != null) && !(othis ).GetType().FullName.Contains("Null")) {
                            if (othis.ToString() == "submit") {
                                ((IHTMLElement)e).click();
                                return; 
                            }
                        }
                        othis = e.getAttribute("onclick", 0);
                        if ((othis != null) && !(othis).GetType().FullName.Contains("Null")) {
                            if (othis.ToString().ToLower().Contains("submit")) {
                                ((IHTMLElement)e).click();
                                return;
                            }
                        }
                    }
                parent = parent.parentElement;
            }

            //call doSubmit function with same document - it will modify links targets etc. and them invoke click action
            //element should be found by ID to be executed by the js code using document.getElementById('id').doClick()
            if ((wm_matchning_Last_elem.element.id == null)|| (wm_matchning_Last_elem.element.id == ""))
                wm_matchning_Last_elem.element.id = "ts" + DateTime.Now.Ticks;
            // If no submit control was found, the page's doSubmit script runs with the element's
            // id (made up if it had none), and a form that was reached is submitted directly.
            FFHTML.LoadJQuery((IHTMLDocument2)wm_matchning_Last_elem.element.document); 
                FFHTML.InvokeScript(wm_matchning_Last_elem.element.document, "doSubmit('" + HttpUtility.JavaScriptStringEncode(wm_matchning_Last_elem.element.id) + "');");
                if ((parent != null) && (parent.tagName.ToLower() == "form")) {
                    ((IHTMLFormElement)parent).submit();
                }

        }

        #endregion

        #region reactions
        /// <summary>
        /// Handles one browser event during replay and is ignored once play is finished. Every
        /// reaction resets skips_since_last_reaction and is logged. URL reactions load the new main
        /// document and frame set and can advance the cursor. Page markers and reported passwords
        /// update status_login, and a Finish reaction ends the current list.
        /// </summary>
        public void handle_web_reaction(WebMacroAction wr) {
            try {

                if (finished()) return;//was probably loaded by js and indicated finish but reactions cause replay

                skips_since_last_reaction = 0;
                this.web_reaction = wr;
                reactionList.Add(wr);
                addPlayLog("reaction", wr);

                switch (wr.actionType) {
                    case WebMacroAction.ActionTypes.URL:

                        // A URL arriving while play is paused on a login page moves the cursor two
                        // actions past the pause and marks the login failed.
                        if (paused && this.login_page_loaded) {
                            it = pause_it + 2;
                            status_login = PlayStatus.LoginFailed;
                        }
                        login_page_loaded = false;//goto next login page otherwise
                        paused = false;
                        if (wr.html_document != null) {
                            // IsSiteOnline runs a blocking HTTP request of up to 25 seconds. An
                            // unreachable page sets NavigationFailed, and if no main document
                            // exists yet play stops and completes.
                            if ((wr.html_document.url != null) && !IsSiteOnline(wr.html_document.url)) {
                                this.status_login = PlayStatus.NavigationFailed;
                                this.last_status = PlayStatus.NavigationFailed;
                                if (mainDocument == null) {
                                    stopPlaying();
                                    if (this.onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                                    return;
                                }
                            }

                            mainDocument = (HTMLDocument)wr.html_document;


                            // The document set is rebuilt from the new main document and its
                            // frames.
                            bool complete_document = update_complete_documentsList(mainDocument);


                            // When the cursor sits on a reaction and the next action is not a URL,
                            // it moves to the next user action; if that leaves play finished,
                            // play_next_action is called directly.
                            if (wa_curr.isReaction() && (it < sequenceList.Count) && sequenceList[it].isReaction() && (next_action != null) && (next_action.actionType != WebMacroAction.ActionTypes.URL)) {
                                it = gotoNextInteractiveActionIndex(it);
                                if (finished()) {
                                    play_next_action();
                                }
                            }

                            this.waiting = true;//switch to play_next_action (needs to happen only after document is complete.
                        }
                        break;
                    case WebMacroAction.ActionTypes.LoginPageLoaded:
                        // A login page seen again during replay marks the login failed until later
                        // matches confirm it.
                        status_login = PlayStatus.LoginFailed;
                        login_page_loaded = true;
                        break;
                    case WebMacroAction.ActionTypes.ChangePasswordPage:
                        status_login = PlayStatus.LoginFailed;
                        // A password-change page on top of a login page cancels play. Otherwise it
                        // becomes the login page, marks ChangePassword when a password is known,
                        // and replay moves on to the next user action.
                        if (login_page_loaded) {
                            last_status = PlayStatus.LoginFailed;
                            cancelPlaying();
                        }
                        else
                        {

                            login_page_loaded = true;
                            if (login_pass_wa != null)
                                this.status_login = PlayStatus.ChangePassword;

                            if (wa_curr.isReaction())
                               it = gotoNextInteractiveActionIndex(it);
                            play_next_action();
                         }
                        break;
                    case WebMacroAction.ActionTypes.Finish:
                        this.waiting = false;
                        // Finish makes the current list count as done, so the next step starts the
                        // following list.
                        it = sequenceList.Count;//can't play these actions anyway, so  next sequence surely starts at action 0.
                        break;
                    case WebMacroAction.ActionTypes.Input: // maybe password has changed - replace passwords
                        // A password reported differently from the login password marks the login
                        // failed. With rememberPassword and a non-empty value, the recorded
                        // password action is replaced by this reaction, which becomes
                        // login_pass_wa.
                        if (wr.wmHTMLElement.inputType == "password") {
                            if ((login_pass_wa == null) || (login_pass_wa.wmHTMLElement.value != wr.wmHTMLElement.value)) {
                                status_login = PlayStatus.LoginFailed;
                                if (this.rememberPassword && wr.wmHTMLElement.value != "" && login_pass_wa != null) {
                                    replaceWebMacroUserAction(login_pass_wa, wr);
                                }
                                login_pass_wa = wr;
                            }
                        }
                        break;
                    case WebMacroAction.ActionTypes.FrameLoaded:
                        break;
                    case WebMacroAction.ActionTypes.Callingback:
                        break;
                    case WebMacroAction.ActionTypes.Click:
                        break;
                }
            }
            catch (Exception e) {
                ErrorLogger.logError("win_client handle_web_reaction Exception", "Exception", e, null);
            }
        }

        /// <summary>
        /// Counts a started navigation; navigating stays set until an element is matched.
        /// </summary>
        public void notifyNavigating() {
            this.navigating = true;
            nav++;
        }

        public void notifyNavigated() {
            nav--;
        }

        #endregion

        #region timer tick
        /// <summary>
        /// Accepts a value for the paused on-play input. It stores the value on the current
        /// action's element, sets LoginFailed until later matches confirm the login, and resumes
        /// through continuePlaying. An empty value is stored but does not resume; the result is
        /// also false when nothing is waiting.
        /// </summary>
        public bool setUserInput(string value) {
            if (isWaitingForUserInput()) {
                this.status_login = PlayStatus.LoginFailed;
                this.last_status = PlayStatus.LoginFailed;
                wa_curr.wmHTMLElement.value = value;
                if (String.IsNullOrEmpty(value)) return false;
                continuePlaying();
                return true;
            }
            return false;
        }
       
        /// <summary>
        /// Called periodically to drive replay. While paused for an on-play value, it polls the
        /// "wfui" store for JSON with an "smscode" key, resumes when found, and ends play as
        /// LoginFailed after 180 ticks. Then, only when waiting is set, it refreshes the documents
        /// and retries the current step. On a reaction it retries up to retries_reactions_max times
        /// before skipping to the next user action. On a user action it retries up to
        /// retries_useractions_max times (or the reaction limit when the previous action was a
        /// reaction), after which the action is skipped and counted.
        /// </summary>
        public void handle_timer_tick() {
            try {
                if (isWaitingForUserInput()) {

                    try {
                        //test wfui database for located user input
                        String ds = "";
                        UsersData.loadData("wfui", out ds, "", "");

                        bool set = false;
                        if (ds != "") {
                            Dictionary<string, string> dic = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(ds);
                            set = setUserInput(dic["smscode"]);
                            UsersData.deleteData("wfui", "");
                        }
                        if (set) {
                            this.paused = false;
                            this.waiting = true;
                            _busy = false;
                            this.userinput_retries = 0;
                            play_next_action();
                            return;
                        }

                        userinput_retries++;
                        if (userinput_retries >= userinput_retries_max) {
                            this.status_login = PlayStatus.LoginFailed;
                            this.last_status = PlayStatus.LoginFailed;
                            this.stopPlaying();
                            this.userinput_retries = 0;
                            this.sequenceList = null;
                            if (this.onPlayCompleted != null) onPlayCompleted.Invoke(null, null);
                        }

                    }
                    catch (Exception) { }
                }

                if (this.waiting == false || finished() || paused) return;
                this.waiting = false;

                bool complete_document = update_complete_documentsList(mainDocument);

                bool wrapTimeoutMaxRetriesReached = false;
                // The cursor is on a reaction, or there is no current action.
                if ((wa_curr == null) || wa_curr.isReaction()) { 
                    //means that reactions didn't follow the current url/user action
                    if (login_page_loaded && !navigating && retries > 12){
                        // Still on a login page after 12 retries, with no navigation in progress:
                        // the login failed and play is cancelled.
                        this.status_login = PlayStatus.LoginFailed;
                        this.last_status = PlayStatus.LoginFailed;
                        this.cancelPlaying();
                        return;
                    }

                    waiting = true;
                    // Waiting on a URL: nothing happens until the document set is complete, and
                    // then four more ticks pass first.
                    if ((wa_curr != null) && (wa_curr.actionType == WebMacroAction.ActionTypes.URL)
                        ) {
                            if (!complete_document) return;
                            if (retries < 4) {
                                retries++;
                                waiting = true;
                                return;
                            }
                    }

                    // Reactions are retried up to 45 ticks; then the cursor moves to the next user
                    // action and sequenceChanged is raised.
                    if (retries < retries_reactions_max && !wrapTimeoutMaxRetriesReached) {
                        retries++;
                        this.last_status = PlayStatus.playing;
                        if (this.onProgess != null) this.onProgess(this, null);
                        play_next_action();
                    } else {
                        if (!wrapTimeoutMaxRetriesReached) {
                            wrapTimeoutMaxRetriesReached = true;
                            this.sequenceChanged = true;
                        }
                        retries = 0;
                        it = gotoNextInteractiveActionIndex(it);
                        play_next_action();
                    }

                } else 
                if (retries < retries_useractions_max||(previousAction!=null && previousAction.isReaction() && retries < retries_reactions_max)) {
                    // The retry count covers user actions up to 30 ticks, or up to 45 when the
                    // previous action was a reaction.
                    retries++;

                    // The step runs only once retries reaches 2 for an element action, 4 for an
                    // Input, 8 for a Click right after an Input, and 6 for a Wrap.
                    if (retries < 2 && wa_curr.wmHTMLElement != null) {

                        input_wait = true;
                        waiting = true;

                        return;
                    }
                    if (retries < 4 && wa_curr.wmHTMLElement != null && wa_curr.actionType == WebMacroAction.ActionTypes.Input) {

                        input_wait = true;
                        waiting = true;

                        return;
                    }
                    if (retries < 8 && wa_curr.wmHTMLElement != null && wa_curr.actionType == WebMacroAction.ActionTypes.Click && last_action != null && last_action.actionType == WebMacroAction.ActionTypes.Input) {
                        input_wait = true;
                        waiting = true;
                        return;
                    }

                    if (retries < 6 && wa_curr.actionType == WebMacroAction.ActionTypes.Wrap) {
                        waiting = true;
                        return;
                    }

                    input_wait = false;

                    // The step runs once the documents are complete, or regardless after 10
                    // retries.
                    if (complete_document || (retries>10)) { //###
                        if (play_next_action()) {
                            retries = 0;
                        } else {
                            // A Wrap still failing past 12 retries has its count set to 46, above
                            // both limits, so the next tick skips it.
                            if (wa_curr.actionType == WebMacroAction.ActionTypes.Wrap && (retries > 12)) {
                                //consider the wrapping failed:
                                retries = retries_useractions_max + 16;
                            }
                            waiting = true;
                        }

                    }
                    else waiting = true;
                } else {
                    // Limits reached: an action whose element never matched raises
                    // sequenceChanged, and the action is skipped and counted.
                    if (wa_curr.wmHTMLElement != null) {
                        if (wa_curr.wmHTMLElement.matching_wmHTMLElement == null && !wrapTimeoutMaxRetriesReached) {
                            wrapTimeoutMaxRetriesReached = true;
                            this.sequenceChanged = true;
                        }
                    }
                    retries = 0;
                    it = gotoNextInteractiveActionIndex(it);
                    skips++;
                    skips_since_last_reaction++;
                    play_next_action();
                }
            }
            catch (Exception e) {
                ErrorLogger.logError("win_client handle_timer_tick" , "Exception", e, null);
            }
            return;
        }

        /// <summary>
        /// Adds doc to documentsList when it is complete or interactive, drops documents whose body
        /// can no longer be read, and recurses into the documents of every frame and iframe.
        /// Returns false when doc is null or not ready, and otherwise true only if every frame
        /// document is ready as well.
        /// </summary>
        private bool update_complete_documentsList(HTMLDocument doc) {
            if (doc == null) return false;
            String readyState=((IHTMLDocument2)doc).readyState;
            if ((readyState  != "complete") && (readyState != "interactive")) return false;
            if (!documentsList.Contains(doc)) { documentsList.Add(doc); }

            List<HTMLDocument> newdocList = new List<HTMLDocument>(5);
            foreach (HTMLDocument d in this.documentsList) {
                try {
                    // A frame document whose body can no longer be read has left the page and is
                    // dropped.
                    string o = d.body.outerHTML;
                    newdocList.Add(d);
                }
                catch {
                    //frame or iframe removed from document
                }
            }
            this.documentsList = newdocList;


            bool complete_document = true;
            foreach (mshtml.IHTMLElement frm in doc.getElementsByTagName("frame")) {
                HTMLDocument cdoc = (HTMLDocument)FFHTML.get_frame_document(frm);
                complete_document &= update_complete_documentsList(cdoc);
            }
            foreach (mshtml.IHTMLElement frm in doc.getElementsByTagName("iframe")) {
                HTMLDocument cdoc = (HTMLDocument)FFHTML.get_frame_document(frm);
                complete_document &= update_complete_documentsList(cdoc);
            }

            return complete_document;
        }

        /// <summary>
        /// Returns the element found at the visual centre of the matched element, or the element
        /// itself when it has no document or nothing is at that point; null without a live element.
        /// </summary>
        private IHTMLElement get_clickable_element(WebMacroHTMLElement wm_html_ele) {
            if (wm_html_ele == null) return null;
            if (wm_html_ele.element == null) return null;
            if (wm_html_ele.element.document == null) return wm_html_ele.element;
            int rx = 0, ry = 0;

            FFHTML.getElementPositionCenter(wm_html_ele.element, ref rx, ref ry);
        
            // get position element -- its center is at rx, ry
            IHTMLElement e = wm_html_ele.element.document.elementFromPoint(rx, ry);
            if (e != null) return e;
            else {
                return wm_html_ele.element;
            }
        }

        #endregion

        #region find matching element

        /// <summary>
        /// Finds the live element for a recorded one. Separated-digit passwords with an id try id
        /// variants; without an id, they take the first empty input of the same type. Other
        /// elements are scored by find_best_matching_element at 0.8 and, in the login list, fall
        /// back to the first empty input of the same type. Matches with a monthLiteral valueType
        /// are then redirected to a nearby label naming the target month.
        /// </summary>
        private WebMacroHTMLElement find_matching_element(WebMacroHTMLElement wm_html_ele) {
            if (wm_html_ele == null) return null;

            float matchThreshold = 0.8f;
            WebMacroHTMLElement wm_matchning_Last_elem = null;

            if (wm_html_ele.isSeparatedDigitsPass()) {
                String original_id = wm_html_ele.id;
                if (!String.IsNullOrEmpty(original_id)) {
                    // The recorded id holds "XXX" where a digit varies, so "pXXX" tries "p0" to
                    // "p9". The pattern is restored afterwards and copied onto the match.
                    for (int d = 0; d < 10; d++) {
                        wm_html_ele.id = original_id.Replace("XXX", d.ToString());
                        wm_matchning_Last_elem = find_best_matching_element(wm_html_ele, matchThreshold);
                        if (wm_matchning_Last_elem != null) break;
                    }
                    wm_html_ele.id = original_id;
                    if (wm_matchning_Last_elem != null) wm_matchning_Last_elem.id = original_id;
                }
                else
                    wm_matchning_Last_elem = find_best_matching_input_element(wm_html_ele);
                    
                }
            else {
                wm_matchning_Last_elem = find_best_matching_element(wm_html_ele, matchThreshold);
                if (wm_matchning_Last_elem == null && sq == 0) wm_matchning_Last_elem = find_best_matching_input_element(wm_html_ele);
            }

            // For a valueType like "monthLiteral:-2;...", the target month is the current month
            // moved by that many months. From the match's parent upward, a child whose text
            // contains a word naming that month is sought. Text that is just that word is returned
            // at once; longer text is searched further from that child. The climb stops at body or
            // after 100 levels, returning the last label found, else the plain match.
            if (wm_matchning_Last_elem != null && wm_html_ele.valueType.StartsWith("monthLiteral")){
                try {
                    DateTime aux = DateTime.Now;
                    String[] reqValuesArray = wm_html_ele.valueType.Split(new char[] { ';' }, StringSplitOptions.None);

                    if (reqValuesArray[0].Trim().StartsWith("monthLiteral")) {//monthLiteral:1;label;2;title
                        String[] dltr = reqValuesArray[0].Split(new char[]{':'},StringSplitOptions.None);
                        int monthsBk = 0;
                        if (Int32.TryParse(dltr[1].Trim(), out monthsBk))
                            aux = aux.AddMonths(monthsBk);//server's month target

                        int searchedMonth = aux.Month;
                            IHTMLElement labelParent = wm_matchning_Last_elem.element.parentElement;//parent input
                            WebMacroHTMLElement labelMatch = null;
                            bool foundLabel = false;
                            int safetycount = -1;
                            do {
                                safetycount++;
                                 foreach (IHTMLElement child in labelParent.children) {
                                        if (child != labelParent && child.innerText != null && child.innerText != "") {
                                            String[] labelTextArray = child.innerText.Split(new string[]{" "}, StringSplitOptions.None);
                                            foreach (String txtValue in labelTextArray) {
                                                int monthName = Talremex.DataExtraction.Wrapper.WrapperDate.getMonthByName(txtValue);
                                                if (monthName == searchedMonth) {
                                                    labelMatch = new WebMacroHTMLElement(child);
                                                    foundLabel = true;
                                                    if (labelTextArray.Length == 1)
                                                        return labelMatch;
                                                    else {
                                                        labelParent = child;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (!foundLabel) labelParent = labelParent.parentElement;
                                
                            } while (safetycount < 100 && labelParent != null && labelParent.tagName.ToLower() != "body");
                            if (labelMatch != null) return labelMatch;
                    }
                }
                    catch (Exception lb) {
                        ErrorLogger.logError("Exception at find matching literal month", "", lb, null);

                    }
            }

            return wm_matchning_Last_elem;
        }

        /// <summary>
        /// Returns the first input in any document with the same input type and an empty value
        /// attribute, skipping hidden ones in the login list; null for tags other than input.
        /// </summary>
        private WebMacroHTMLElement find_best_matching_input_element(WebMacroHTMLElement wm_html_ele) {
            if (wm_html_ele == null || wm_html_ele.tagName.ToLower() != "input") return null;
  
            WebMacroHTMLElement wm_matchning_Last_elem = null;
            foreach (HTMLDocument doc in documentsList) {
                if (doc != null) {
                    try {
                        foreach (mshtml.IHTMLElement ele in doc.getElementsByTagName(wm_html_ele.tagName)) {
                            WebMacroHTMLElement wm_ele = new WebMacroHTMLElement(ele);
                            if (wm_ele.inputType!=wm_html_ele.inputType) continue;
                            if (sq == 0) { //login sequence
                                if (FFHTML.isHiddenRecurseUp(ele)) continue;
                            }

                            //skip inputs that already hold a value
                            if ((ele.getAttribute("value", 0) != "") && (ele.getAttribute("value", 0) != null)) continue;
                            return wm_ele;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return wm_matchning_Last_elem;
        }

        /// <summary>
        /// Follows backslash-separated "TAG[n]" steps from each document's body, taking the n-th
        /// child and requiring its uppercase tag to match. For example, "BODY[0]\DIV[2]\INPUT[1]"
        /// takes body child 2 as a DIV, then its child 1 as an INPUT. Body steps and comment nodes
        /// are skipped, and a non-numeric index stops the walk where it is. When several documents
        /// yield an element, a later one replaces the kept one only if it scores higher than the
        /// best score so far.
        /// </summary>
        private WebMacroHTMLElement find_matching_element_byXPath(string xpath) {
            if (xpath == null || xpath == "") return null;
            float matchScore = 0;
            WebMacroHTMLElement wm_matchning_Last_elem = null;
            foreach (HTMLDocument doc in documentsList) {
                if (doc != null) {
                    mshtml.IHTMLElement branchNode = doc.body;
                    if (branchNode != null) {
                        String[] xpathArray = xpath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        int i = 0;
                        foreach (string xpathNode in xpathArray) {
                            String[] xpathNodeSplit = xpathNode.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                            if (xpathNodeSplit[0] == "body" || xpathNodeSplit[0] == "BODY")
                                continue;
                            i++;
                            int xpathNodeSplitNum = -1;
                            if (!Int32.TryParse(xpathNodeSplit[1], out xpathNodeSplitNum)) {
                                break;
                            }

                            mshtml.IHTMLElement newBranchNode = (IHTMLElement)branchNode.children.item(null, xpathNodeSplitNum);
                            if (newBranchNode != null && newBranchNode.tagName == "!") continue;
                            if (newBranchNode == null || newBranchNode.tagName.ToUpper() != xpathNodeSplit[0]) { branchNode = null; break; }
                            branchNode = newBranchNode;
                        }
                        if (branchNode != null) {
                            
                            WebMacroHTMLElement wm_ele = new WebMacroHTMLElement(branchNode);
                            if (wm_matchning_Last_elem == null) {
                                wm_matchning_Last_elem = wm_ele;
                            }
                            else {
                                float score = wm_matchning_Last_elem.CompareTo(wm_ele);
                                if (score > matchScore) {
                                    matchScore = score;
                                    wm_matchning_Last_elem = wm_ele;
                                }
                            }
                        }
                    }
                }
            }
            return wm_matchning_Last_elem; 
        }

        /// <summary>
        /// Scores candidates with CompareTo and keeps the best one above matchThreshold. With a
        /// recorded id, elements found by getElementById come first, and an identical outer HTML
        /// returns at once. Then every element with the same tag in every document is scored, and a
        /// candidate must beat the best score so far, including the ID match.
        /// </summary>
        private WebMacroHTMLElement find_best_matching_element(WebMacroHTMLElement wm_html_ele, float matchThreshold=0.8f) {
            if (wm_html_ele == null) return null;

            float matchScore = 0;
            WebMacroHTMLElement wm_matchning_Last_elem = null;
            // Any gbinput="at" attribute is removed from the recorded HTML, permanently, before
            // comparing.
            wm_html_ele.outterHTML = wm_html_ele.outterHTML.Replace("gbinput=\"at\"", "");
            if (wm_html_ele.id != null && wm_html_ele.id != "") {

                // match by ID
                foreach (HTMLDocument doc in documentsList) {
                    if (doc != null) {
                        try {
                            mshtml.IHTMLElement ele = doc.getElementById(wm_html_ele.id);
                            if (ele != null) {
                                WebMacroHTMLElement wm_ele = new WebMacroHTMLElement(ele);
                                float score = wm_ele.CompareTo(wm_html_ele);
                                if (score > matchScore && score > matchThreshold) {
                                    matchScore = score;
                                    wm_matchning_Last_elem = wm_ele;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }

                // Identical outer HTML, ignoring surrounding spaces, returns the ID match
                // immediately.
                if (wm_matchning_Last_elem != null && wm_matchning_Last_elem.outterHTML.Trim() == wm_html_ele.outterHTML.Trim()) return wm_matchning_Last_elem; // perfect match

            }


            List<WebMacroHTMLElement> possibleElements = new List<WebMacroHTMLElement>(200);
            int current_element_id = -1;
            foreach (HTMLDocument doc in documentsList) {
                if (doc != null) {
                    try {
                        foreach (mshtml.IHTMLElement ele in doc.getElementsByTagName(wm_html_ele.tagName)) {
                            WebMacroHTMLElement wm_ele = new WebMacroHTMLElement(ele);

                            if (last_matched_element != null && last_matched_element.element == ele) {
                                current_element_id = possibleElements.Count;
                            }
                            float score = wm_ele.CompareTo(wm_html_ele);
                            // In the login list, hidden candidates are ignored even when they
                            // score higher.
                            if (score > matchScore && score > matchThreshold) {
                                if (sq == 0) { // login sequence - don't choose trap element names
                                    if (FFHTML.isHiddenRecurseUp(ele)) continue;
                                }
                                matchScore = score;
                                wm_matchning_Last_elem = wm_ele;
                                possibleElements.Add(wm_ele);
                            }
                        }
                    } catch (Exception) { }
                }
            }

            return wm_matchning_Last_elem;
        }
        #endregion

        #region manage web macro and split logic

        #region xml

        /// <summary>
        /// Serializes only the recording list, one child element per action, under an element named
        /// after this type.
        /// </summary>
        public XElement getXElement() {
            XElement x = new XElement(this.GetType().ToString());
            foreach (WebMacroAction a in this.sequenceList) {
                x.Add(a.getXElement());
            }
            return x;
        }

        #endregion

        #region merging sequences
        /// <summary>
        /// With no lists of its own, this object adopts other_seq's list of lists. Otherwise
        /// other_seq is split first, its login list replaces this one, and its non-empty data lists
        /// are appended after the existing ones.
        /// </summary>
        public void mergeWithSequence(WebMacroSequence other_seq) {
            if (sequences.Count == 0) { this.sequences = other_seq.sequences; return; }

            other_seq.optimize_sequences();
            this.sequences[0] = other_seq.sequences[0];
            for (int i = 1; i < other_seq.sequences.Count; i++) {
                List<WebMacroAction> other_seq_list = other_seq.sequences[i];
                if (other_seq_list.Count > 0) {
                    this.sequences.Add(other_seq_list);
                    this.sequenceChanged = true;
                }
            }
        }

        /// <summary>
        /// Turns the recording into the split form, doing nothing when there are already several
        /// lists. A single stored list with no recording is taken as the recording. A recording is
        /// digit-merged, split, and either becomes sequences or is appended, and sequenceList is
        /// cleared; without a recording, the login list is only digit-merged. Then actions before
        /// the login list's first URL are removed, a changed password is copied into the login
        /// password and every password input of the other lists, and date inputs get the first
        /// wrapper's date format appended.
        /// </summary>
        public void optimize_sequences() {
            if (this.sequences == null) this.sequences = new List<List<WebMacroAction>>();
            if (this.sequences.Count > 1) return;

            List<WebMacroAction> orig_seq = null;
            if (this.sequences.Count == 1)
                if ((sequenceList == null) || (sequenceList.Count == 0)) {
                    sequenceList = this.sequences[0];
                    this.sequences = new List<List<WebMacroAction>>();
                }
            if ((this.sequences.Count == 1) && (this.sequences[0] == sequenceList))
                this.sequences = new List<List<WebMacroAction>>();

            if ((sequenceList != null) && (sequenceList.Count > 0) && !(sequences.Contains(sequenceList))) {
                this.sequenceList = optimizeLoginSeq(sequenceList);
                List<List<WebMacroAction>> list = splitSequence(sequenceList);
                if (this.sequences.Count == 0) {
                    this.sequences = list;
                    this.sequenceChanged = true;
                }
                else if (list.Count > 0) {
                    for (int i = 0; i < list.Count; i++) {
                        List<WebMacroAction> seq = list[i];
                        if (seq.Count > 0) {
                            this.sequences.Add(seq);
                            this.sequenceChanged = true;
                        }
                    }
                }
                this.sequenceList = null;
            }
            else if (sequences.Count > 0) {
                this.sequences[0] = optimizeLoginSeq(sequences[0]);
            }


            if (this.sequences.Count <= 0) return;

            orig_seq = this.sequences[0];

            //remove inverval actions - these are actions that be not wrapped
            for (int i = 0; i < this.sequences[0].Count; i++) {
                // Leading actions before the first URL are dropped; a URL at index 0 keeps
                // everything.
                WebMacroAction wa = (WebMacroAction)orig_seq[i];
                if (wa.actionType == WebMacroAction.ActionTypes.URL) {
                    if (i == 0) break;
                    orig_seq.RemoveRange(0, i);
                    this.sequenceChanged = true;
                    break;
                }
            }

            bool pass_replaced = false;
            // A non-empty new password from recording replaces the login password's value here and
            // every password input's value below.
            if ((this.changed_pass_wa != null) &&(login_pass_wa!=null) && (this.changed_pass_wa.wmHTMLElement.value != "")) {
                this.login_pass_wa.wmHTMLElement.value = this.changed_pass_wa.wmHTMLElement.value;
                pass_replaced = true;
                this.sequenceChanged = true;
            }


            if (this.sequences.Count > 0) {
                
                for (int i=0;i<this.sequences.Count;i++) {
                    List<WebMacroAction> seq=this.sequences[i];
                    if (seq == this.sequenceList) continue;
                    if (seq == null) continue;
                    if (seq.Count == 0) continue;
                    if (pass_replaced && (changed_pass_wa != null)) {
                        foreach (WebMacroAction wa in seq) {
                            if (wa.actionType == WebMacroAction.ActionTypes.Input) {
                                String type = wa.wmHTMLElement.inputType;
                                if (type == "password") {
                                    wa.wmHTMLElement.value = this.changed_pass_wa.wmHTMLElement.value;
                                    this.sequenceChanged = true;
                                }
                            }
                        }
                    }

                    //replace the dates with from the first wrapper action
                    foreach (WebMacroAction wa in seq) {
                        if (wa.actionType == WebMacroAction.ActionTypes.Input) {
                            if (wa.wmHTMLElement.valueType.StartsWith("date")) {
                                String df = "";
                                // When the first wrapper of this play defines a date format, it is
                                // appended after ":"; sequenceChanged is raised for every date
                                // input either way.
                                if (this.firstWrapperAction != null && firstWrapperAction.webWrapper.wrapperSchemas[0].dateFormat.formatDefined) df = firstWrapperAction.webWrapper.wrapperSchemas[0].dateFormat.format;
                                if (df != "") wa.wmHTMLElement.valueType += ":" + df;
                                this.sequenceChanged = true;
                            }
                        }
                    }
                }
            }



            optimized = true;
        }

        #endregion

        #region create, save, encrypt, copy

        public WebMacroSequence() {
        }

        /// <summary>
        /// Copies seq through a save string round trip, so the new object works on freshly
        /// deserialized actions. With _just_login only the login list is kept; the copy stays empty
        /// when seq is null or has no lists.
        /// </summary>
        public WebMacroSequence(WebMacroSequence seq, bool _just_login = false) {
            this.just_login = _just_login;
            if ((seq == null) || (seq.sequences.Count == 0)) return;
            WebMacroSequence copy = seq.getCopy();
            if (_just_login) {
                this.sequences.Add(copy.sequences[0]);
                return;
            }
            this.sequences = copy.sequences;
        }

        /// <summary>
        /// Round-trips this sequence through getSaveString and the string constructor, which also
        /// splits this object first if it is not yet optimized.
        /// </summary>
        public WebMacroSequence getCopy() {
            WebMacroSequence ws = new WebMacroSequence(this.getSaveString(), true);
            return ws;
        }

        /// <summary>
        /// Checks that a sequence saved with passwords and usernames deleted reloads with an empty
        /// text value. It uses a temporary key, restores the previous crpkey in finally, and
        /// returns false on any exception.
        /// </summary>
        public static bool test_save_create_sequence() {
            string oldCRPKEY = crpkey;
            try{
            crpkey = "qwerty";
            WebMacroSequence ss = new WebMacroSequence();
            WebMacroAction wa = new WebMacroAction();
            wa.actionType = WebMacroAction.ActionTypes.Input;
            wa.wmHTMLElement = new WebMacroHTMLElement();
            wa.wmHTMLElement.inputType = "text";
            wa.wmHTMLElement.setValue("123456", "");
            ss.addWebMacroUserAction(wa);
            string s = ss.getSaveString(true, true);
            WebMacroSequence ss2 = new WebMacroSequence(s, true);
            string tmp = ss2.sequences[0][0].wmHTMLElement.getValue();
            if (tmp != "") return false; 
            return true; 
            }catch (Exception) {
                return false;
            }
            finally{
                crpkey = oldCRPKEY;
        }
        }

        //get the encrypted base64 saved string

        public string getSaveString(bool delete_passwords=false, bool delete_usernames=false) {
            // Splits the macro if needed and optionally blanks passwords and usernames on this
            // object itself. It then serializes the lists to JSON, encrypts them with AES under
            // the fixed prefix plus crpkey, and wraps the result in double quotes. The static keys
            // are restored in finally even if encryption throws.
            if (!optimized) optimize_sequences();

            if (delete_passwords) deletePasswords();
            if (delete_usernames) deleteUsernames();

            string seqstr = "";
            CBJSONSerializer serializer = new CBJSONSerializer();

            string _crpkey = crpkey;
            try
            {
                // With both deletions, the empty key is used for the sequence and for element
                // values, which is what the constructor's fallback tries.
                crpkey = ((delete_passwords & delete_usernames) ? "" : crpkey);
                WebMacroHTMLElement.crpkey = crpkey;
                //if completely delete username and passwords then dont recrypt - might create (same)passwords that shouldnt exist
                seqstr = serializer.Serialize(this.sequences);
                seqstr = Crypto.EncryptStringAES(seqstr, "<SEQUENCE_KEY_PREFIX>" + crpkey);
                seqstr = "\"" + seqstr + "\"";
                crpkey = _crpkey;
                WebMacroHTMLElement.crpkey = _crpkey;
                return seqstr;
            }
            finally
            {
                crpkey = _crpkey;
                WebMacroHTMLElement.crpkey = _crpkey;
            }
        }

        /// <summary>
        /// Strips surrounding quotes and decrypts with the current key. If that fails, it retries
        /// with an empty key, and if that also fails it logs the error and leaves the lists empty.
        /// A single stored list is split as a recording would be, and every label is trimmed.
        /// </summary>
        public WebMacroSequence(string savedSequenceString,bool rememberPass=true) {
            this.rememberPassword = rememberPass;
            CBJSONSerializer serializer = new CBJSONSerializer();
            if (savedSequenceString != null && savedSequenceString.Length > 0) {
                string s = savedSequenceString.Trim(new char[]{'\"'});

                try {
                    WebMacroHTMLElement.crpkey = crpkey;
                    string deser = Crypto.DecryptStringAES(s, "<SEQUENCE_KEY_PREFIX>" + crpkey);
                    this.sequences = serializer.Deserialize<List<List<WebMacroAction>>>(deser);
                }
                catch {
                    string crpk = WebMacroHTMLElement.crpkey;
                    try {
                        WebMacroHTMLElement.crpkey = "";
                        string deser = Crypto.DecryptStringAES(s, "<SEQUENCE_KEY_PREFIX>");
                        this.sequences = serializer.Deserialize<List<List<WebMacroAction>>>(deser);
                    }
                    catch (Exception e2) {
                        ErrorLogger.logError("WebMacroSequence Constructor", "decryption error", e2, null);
                    }
                    WebMacroHTMLElement.crpkey = crpk;
                }
            }

            // split sequence if required
            if (this.sequences.Count > 0 && this.sequences.Count == 1) {
                // A single stored list is split the same way a flat recording is.
                this.sequences = splitSequence(sequences[0]);
                sequenceChanged = true;
            }

            //trim all labels
            foreach (List<WebMacroAction> seq in this.sequences)
                foreach (WebMacroAction action in seq) {
                    if (action.wmHTMLElement != null && action.wmHTMLElement.label != null) {
                        action.wmHTMLElement.label = action.wmHTMLElement.label.Trim();
                    }
                }
        }

        #endregion

        #region exclude passwords and usernames

        /// <summary>
        /// Blanks the value of every password Input in all lists, on both the action and its
        /// element, and always returns true.
        /// </summary>
        public bool deletePasswords() {
            foreach (List<WebMacroAction> seq in this.sequences) {
                foreach (WebMacroAction wa in seq) {
                    if (wa.actionType == WebMacroAction.ActionTypes.Input && wa.wmHTMLElement.inputType == "password"){
                        wa.value = "";
                        try{wa.wmHTMLElement.setValue("", "");}
                        catch (Exception){}
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Blanks every text Input in all lists the same way deletePasswords blanks passwords;
        /// always returns true.
        /// </summary>
        public bool deleteUsernames() {
            foreach (List<WebMacroAction> seq in this.sequences) {
                foreach (WebMacroAction wa in seq) {
                    if (wa.actionType == WebMacroAction.ActionTypes.Input && wa.wmHTMLElement.isTextInput()) {
                        wa.value = "";
                        try{wa.wmHTMLElement.setValue("", "");}
                        catch (Exception){}
                    }
                }
            }
            return true;
        }

        #endregion

        #region bank account types

        /// <summary>
        /// Counts wrapper schemas per account type over all Wrap actions; two schemas of type A and
        /// one of type B give {A: 2, B: 1}.
        /// </summary>
        public Dictionary<string, int> getWrapperAccountTypes() {
            Dictionary<string, int> res = new Dictionary<string, int>(6);

            foreach (WebMacroAction wa in getWrapActions()) {
                foreach (WrapperFinancialTable ft in wa.webWrapper.wrapperSchemas) {
                    if (res.ContainsKey(ft.accountType))
                        res[ft.accountType]++;
                    else res[ft.accountType] = 1;
                }
            }
            return res;
        }


        /// <summary>
        /// Rewrites old_id to new_id on each schema whose own account ID, or whose schema's account
        /// ID, matches, and returns how many schemas changed.
        /// </summary>
        public int replaceWrapperAccountIDs(string old_id, string new_id) {
            int c = 0;
            foreach (WebMacroAction wa in getWrapActions())
                foreach (WrapperFinancialTable ft in wa.webWrapper.wrapperSchemas) {
                    if ((ft.accountID == old_id) || ((ft.schema != null) && (ft.schema.accountID == old_id))) {
                        c++;
                        ft.accountID = new_id;
                        sequenceChanged = true;
                        if (ft.schema != null) ft.schema.accountID = new_id;
                    }
                    }
            return c;
        }

        /// <summary>
        /// Returns account IDs each followed by a comma, such as "A,B,"; empty IDs are left out,
        /// and duplicates are removed only within one Wrap action.
        /// </summary>
        public string getAccountsIDs() {
            string res = "";
            List<string> accs = new List<string>(10);

            foreach (WebMacroAction wa in getWrapActions()) {
                Dictionary<string,WrapperFinancialTable> dic = new Dictionary<string,WrapperFinancialTable>();
                foreach (WrapperFinancialTable ft in wa.webWrapper.wrapperSchemas) 
                    if ((ft != null) && (ft.accountID != "")) { 
                        bool isNew=(!dic.ContainsKey(ft.accountID));
                        if (isNew) {dic.Add(ft.accountID, ft);accs.Add(ft.accountID);res += ft.accountID + ",";}
                    
                    }
            }
            return res;
        }

        /// <summary>
        /// Removes from every Wrap action the schemas with that account ID, as well as null
        /// entries, and returns how many were removed.
        /// </summary>
        public int removeAccount(string accountID) {
            int c=0;
            foreach (WebMacroAction wa in getWrapActions()) {
                int dc = 0;
                List<WrapperFinancialTable> fts = new List<WrapperFinancialTable>(10);
                foreach (WrapperFinancialTable ft in wa.webWrapper.wrapperSchemas) {
                    if ((ft!=null)&&(ft.accountID!=accountID)) fts.Add(ft);
                    else {dc++;c++;}
                }
                if(dc>0)wa.webWrapper.wrapperSchemas=fts;
            }
            return c;
        }
        #endregion

        #region static validation methods

        /// <summary>
        /// True when sb is null or has fewer lists; otherwise true when this sequence has more
        /// distinct account types.
        /// </summary>
        public bool IsBetter(WebMacroSequence sb) {
            WebMacroSequence sa = this;
            if ((sb == null) || (sa.sequences.Count > sb.sequences.Count))
                return true;
            if (sa.getWrapperAccountTypes().Count > sb.getWrapperAccountTypes().Count)
                return true;
            return false;
        }

        /// <summary>
        /// Counts Wrap actions over all lists and caches the count in wrappersNum.
        /// </summary>
        public int getWrappersNumber() {
            int c = 0;
            foreach (List<WebMacroAction> seq in this.sequences) {
                if (seq != null) {
                    foreach (WebMacroAction wma in seq) {
                        if (wma.actionType == WebMacroAction.ActionTypes.Wrap)
                            c++;
                    }
                }
            }
            wrappersNum = c;
            return c;
        }


        /// <summary>
        /// True when the number of successful wraps, extra pages included, equals the number of
        /// Wrap actions.
        /// </summary>
        public bool hasDownloadSucceded() {
            wrappersNum = getWrappersNumber();
            return downloadedPages == wrappersNum;
        }

        /// <summary>
        /// Returns the first list in which two successive password inputs, among those with values
        /// longer than one character, hold the same value, or null; play_next_action passes over
        /// that list.
        /// </summary>
        public List<WebMacroAction> getPasswordChangeSeqList() {
            List<WebMacroAction> list = null;
            foreach (List<WebMacroAction> seq in this.sequences) {
                string pass="";
                foreach (WebMacroAction wa in seq) {
                    if ((wa.actionType == WebMacroAction.ActionTypes.Input) && (wa.wmHTMLElement.inputType == "password") && (wa.wmHTMLElement.value.Length > 1)){
                        if (pass == wa.wmHTMLElement.value) return seq;
                        pass=wa.wmHTMLElement.value;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns false for the browser's internal error-page prefix and when a GET without
        /// redirects times out after 25 seconds. Any response, and any other failure such as an
        /// HTTP error status, counts as online.
        /// </summary>
        public static bool IsSiteOnline(string url) {
            try {
                if (url.StartsWith("res://ieframe.dll")) return false;

                try {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 25000;
                    request.AllowAutoRedirect = false;
                    request.Method = "GET";

                    using (request.GetResponse()) {
                        return true;
                    }
                }
                catch (WebException e) {
                    if (e.Status == WebExceptionStatus.Timeout) {
                        return false;
                    }
                }
            }
            catch (Exception) { }
            return true; 
        }
        #endregion


        #endregion

        #region handle true repeating sequences

        /// <summary>
        /// Returns the first action, in any list or in the recording when there are no lists, whose
        /// docid equals id; null otherwise.
        /// </summary>
        public WebMacroAction getAction(string id) {
            List<List<WebMacroAction>> list = this.sequences;
            if ((this.sequences==null) || (this.sequences.Count==0)) {
                list = new List<List<WebMacroAction>>();list.Add(this.sequenceList);
            }

            foreach (List<WebMacroAction> seq in list) {
                if (seq != null) {
                    foreach (WebMacroAction wa in seq) {
                        if (wa.docid == id) return wa;
                    }
                }
            }
            return null;
        }
        static int tmpid = 0;
        #endregion

        #region nested repeat elements

        /// <summary>
        /// Finds the item for pass num of an account loop. For a select, num becomes the value on
        /// both the recorded and the live element, and total is the option count. Otherwise the
        /// matched element and its parallel siblings are sorted by label and the num-th is
        /// returned, with total set to their count (1 when no siblings exist). Returns null when
        /// num is out of range or nothing matches.
        /// </summary>
        public WebMacroHTMLElement getRepeatMatchingElement(WebMacroAction wm_baseAction, int num, out int total) {
            total = 0;
            WebMacroHTMLElement e = find_matching_element(wm_baseAction.wmHTMLElement);
            if (e == null) return null;
            mshtml.IHTMLElement htmlElem = e.element;
            if (wm_baseAction.actionType == WebMacroAction.ActionTypes.Select || wm_baseAction.wmHTMLElement.tagName.ToLower() == "select") {
                int rep = num;
                wm_baseAction.wmHTMLElement.value = rep.ToString();
                e.value = rep.ToString();
                total = htmlElem.children.length;
                if (num < (htmlElem.children.length))
                    return e;
                return null;
            }
            List<WebMacroHTMLElement> eleList = findParallelRepeatElements(e);
            if (eleList != null) {
                eleList.Insert(0, e);
                eleList.Sort(delegate(WebMacroHTMLElement x, WebMacroHTMLElement y) {
                    return string.Compare(x.label, y.label);
                });
                total = eleList.Count;
                if (num < eleList.Count)
                    return eleList[num];
            }
            return null;
        }

        /// <summary>
        /// Climbs from the element through at most 30 ancestors, recording each level's
        /// tag-and-class path. At each level, visible siblings whose path is at least 0.5 similar
        /// to the recorded one, and that agree with the base on whether their text holds an account
        /// ID, are collected. At level 0 they are taken directly; higher up, godowntree follows the
        /// recorded paths back down to the equivalent element. The climb stops at the first level
        /// that yields any.
        /// </summary>
        public static List<WebMacroHTMLElement> findParallelRepeatElements(WebMacroHTMLElement wm_baseElement) {
            List<WebMacroHTMLElement> ret = new List<WebMacroHTMLElement>();
            int deep = 0;
            List<string> xpaths = new List<string>();
            mshtml.IHTMLElement e = wm_baseElement.element;
            bool hasAccounts = WebMacroHTMLElement.get_possible_accontIds(wm_baseElement.innerText).Count > 0;
            while (e != null && e.tagName != "BODY" && deep < retries_useractions_max) {
                string path = getRepetitionItemPath(e);
                xpaths.Add(path);
                foreach (IHTMLElement sibling in e.parentElement.children) {
                    if (sibling == e) continue;
                    if (FFHTML.isHidden(sibling)) continue;
                    string pathSibling = getRepetitionItemPath(sibling);
                    WebMacroHTMLElement sib = new WebMacroHTMLElement(sibling);
                    bool sbh=WebMacroHTMLElement.get_possible_accontIds(sib.innerText).Count > 0;
                    if (!(FFHTML.CompareSentences(xpaths[deep], pathSibling) < 0.5) && hasAccounts == sbh) {
                        if (deep > 0) {
                            mshtml.IHTMLElement eRet = godowntree(sibling, deep - 1, xpaths);
                            WebMacroHTMLElement eRetN = new WebMacroHTMLElement(eRet);
                            bool sbhn = WebMacroHTMLElement.get_possible_accontIds(eRetN.innerText).Count > 0;
                            if (eRet != null && hasAccounts==sbhn)
                                ret.Add(eRetN);
                        } else
                            ret.Add(sib);
                    }
                }
                if (ret.Count > 0)
                    break;
                e = e.parentElement;
                deep++;
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the first descendant path, h levels deep, where each child's path is more than
        /// 0.7 similar to path[h] at its level; null when h is negative or no child qualifies.
        /// </summary>
        private static mshtml.IHTMLElement godowntree(mshtml.IHTMLElement ele, int h, List<string> path) {
            if (h < 0) return null;
            
            mshtml.IHTMLElement retObject=null;
            string patholypath = path[h];
            foreach (mshtml.IHTMLElement child in ele.children) {
                String path_item = getRepetitionItemPath(child);

                if (FFHTML.CompareSentences(path_item, patholypath) > 0.7) { //its either that you compare the same items to each other or comparing items from outside(redudancy problem)
                    if (h == 0) {
                        retObject = child;//last element
                        return retObject;
                    }
                    else
                        retObject = godowntree(child, h - 1, path);
                }
                if (retObject != null)
                    return retObject;
            }
            return null;
        }

        /// <summary>
        /// Builds a path from the tag name and the class names joined with dots; a DIV with class
        /// "row active" gives "DIV.row.active", and with no class attribute just the tag.
        /// </summary>
        public static string getRepetitionItemPath(mshtml.IHTMLElement ele) {
            string res = "";
            object o = ele.getAttribute("className", 0);
            if (o != null)
                res = "." + o.ToString().Trim().Replace(" ", ".");
            return ele.tagName + res;
        }

        #endregion

        #region init with sequence created by user

        /// <summary>
        /// Flattens every action of every list, in order, into its user dictionary and serializes
        /// the result as one JSON array.
        /// </summary>
        public string getUserSequenceJSON() {
            List<Dictionary<string, string>> actions = new List<Dictionary<string, string>>(100);
            for (int isq=0;isq<sequences.Count;isq++) {
                for (int itt=0;itt<sequences[isq].Count;itt++) 
                    actions.Add(sequences[isq][itt].getSequenceActionUserDic());
            }
            return CBJSONSerializer.instance.Serialize(actions);
        }

        #endregion

    }
}
