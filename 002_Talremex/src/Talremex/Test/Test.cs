/*
 * Runs a list of tests one after another and reports the score in a notification. Tests are added
 * with addTest and then started with start. A flag keeps a second test from starting while a page
 * is still loading. Each "findTables" test loads its URL in a fresh browser. When the page
 * completes, the handler extracts its financial tables, writes a summary string into the test,
 * disposes the browser and moves on. "signup" tests are skipped. When the index passes the end of
 * the list, finished counts the tests that passed and reports how many passed and failed and the
 * elapsed seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction;
using Talremex.Scheduler;
using Talremex.DataExtraction.Wrapper;
using System.Windows.Forms;
using Google.Apis.Util;


namespace Talremex.Test
{
    /// <summary>
    /// One test case: a type that selects the action, an argument such as a URL, and an expected
    /// string compared with the result it produces.
    /// </summary>
    class Test
    {
        public bool finished = false;
        public string testType = "";
        public string arg = "";
        public string expectedResult = "";
        public string actualResult = "";

        
        public Test(string _testType, string _arg, string _expectedResult)
        {
            testType = _testType;
            arg = _arg;
            expectedResult = _expectedResult;
        }

        public bool testSuceeded()
        {
            // Exact string equality, so a test that never ran keeps actualResult "" and passes
            // only if its expected result is also "".
            return expectedResult == actualResult;
        }
    }

    class AsyncTester: IDisposable
    {
        System.Windows.Forms.Timer connectionTimer = new System.Windows.Forms.Timer();
        List<Test> test_list = new List<Test>();
        /// <summary>
        /// Set while a test is in progress; do_next_test returns at once while it is true, so tests
        /// run one at a time.
        /// </summary>
        bool running = false;
        /// <summary>
        /// Starts at -1 so the first increment in do_next_test selects index 0.
        /// </summary>
        int testNum = -1;
        FFBrowser browser = new FFBrowser();
        DateTime startTime = DateTime.Now;
        public bool done = false;

        public AsyncTester()
        {

        }
        public void addTest(Test test)
        {
            test_list.Add(test);
        }

        public void start()
        {
            NotificationsManager notimanager = new NotificationsManager();
            startTime = DateTime.Now;                
            testNum = -1;
            do_next_test();        
        }

        private void do_next_test()
        {
            if (running)
                return;
            running = true;
            testNum++;
            if (testNum < 0 || testNum >= test_list.Count)
            {
                finished();
                return;
            }
            Test test = test_list[testNum];
            switch(test.testType)
            {
                case "findTables":
                    FFBrowser browser = new FFBrowser();
                    // The test index travels with the browser as a string; the completion handler
                    // parses it back to find its test.
                    browser.browserid = testNum.ToString();
                    browser.DocumentCompleted += browser_DocumentCompleted;
                    browser.ScriptErrorsSuppressed = true;
                    browser.Url = new Uri(test.arg);

                    break;

                case "signup":
                    // Clears the flag first, because otherwise the guard at the top of
                    // do_next_test would return without advancing.
                    running = false;
                    do_next_test();
                    return;
            }
        }

        void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            FFBrowser ffb = (FFBrowser)sender;
            if (testNum < 0 || testNum >= test_list.Count)
            {
                finished();
                return;
            }
            Test test = test_list[int.Parse(ffb.browserid)];

            
            // The finished flag makes any later completion events for the same test return early,
            // so each test is scored only once.
            if (test.finished)
                return;

            test.finished = true;
            try
            {
                switch (test.testType)
                {
                    case "findTables":
                        WebWrapper wrapper = new WebWrapper();
                        bool ok = wrapper.addFinancialData(new WebBrowserManager(ffb), (mshtml.HTMLDocument)ffb.Document.DomDocument, true);
                        if (!ok)
                            test.actualResult = "no result";
                        else
                        {
                            // Counts data rows and total rows across all extracted tables. For
                            // example, two tables with five data rows and one total row give
                            // "tables:2;datarows:5;totalrows:1;".
                            int datarows = 0;
                            int totalrows = 0;
                            for (int i = 0; i < wrapper.dataTables.Count; i++)
                            {
                                foreach (WrapperTableRow r in wrapper.dataTables[i].rows)
                                {
                                    switch (r.rowType)
                                    {
                                        case WrapperTableRow.RowType.DataRow:
                                            datarows++;
                                            break;
                                        case WrapperTableRow.RowType.TotalRow:
                                            totalrows++;
                                            break;
                                    }
                                }
                            }
                            test.actualResult = "tables:" + wrapper.dataTables.Count + ";datarows:" + datarows + ";totalrows:" + totalrows+";";                            
                        }

                        test.testSuceeded();
                        running = false;

                        break;
                }
            }
            catch (Exception)
            {
                // Clearing the flag lets the chain continue with the next test after a failure;
                // actualResult keeps whatever it held.
                running = false;
            }
            // Each test's browser is disposed before the next test starts, so only one page is
            // loaded at a time.
            ffb.Dispose();
            do_next_test();            
        }
        /// <summary>
        /// For example, four tests of which three match give "ok:3  failed:1" in the message,
        /// followed by the seconds elapsed since start.
        /// </summary>
        public void finished()
        {
            int num = 0;
            foreach (Test t in test_list)
            {
                if (t.testSuceeded())
                    num ++;
            }
            done = true;
            DateTime endTime = DateTime.Now;
            double diffInSeconds = (endTime - startTime).TotalSeconds;

            NotificationsManager notimanager = new NotificationsManager();
            // The button caption is the "open" string from the application's resources, looked up
            // in English.
            System.Resources.ResourceManager res = new System.Resources.ResourceManager("Talremex.Resources.applng", System.Reflection.Assembly.GetExecutingAssembly());
            System.Globalization.CultureInfo info = new System.Globalization.CultureInfo("en");
            notimanager.notify(new Notification("Testing Done", "ok:" + num + "  failed:" + (test_list.Count - num) + " Elapsed Time:" + diffInSeconds + " sec.",
                "", "", res.GetString("open", info)));
        }

        public void Dispose()
        {
            if (browser != null)
                browser.Dispose();
            if (connectionTimer != null)
            connectionTimer.Dispose();
        }
    }
}
