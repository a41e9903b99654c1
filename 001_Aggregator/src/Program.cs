/*
 * Launches a client executable as a child process in its "agg" mode, passes on this program's
 * command-line arguments, and prints the child's output lines to the console as they arrive. Main
 * finds the executable from where this assembly sits and rebuilds the argument string with
 * quoting. It shows usage text instead when no known option is given. Two tasks then run side by
 * side: one starts the child and waits for it to exit, then sets a shared finished flag, while the
 * other prints progress dots and kills the child after five minutes. Main waits only for the first
 * task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;

namespace Aggregator
{
    class Program
    {
        /// <summary>
        /// Any exception that escapes the inner handling is caught by the outer try and produces no
        /// output.
        /// </summary>
        static void Main(string[] args)
        {

            try
            {

                // The Process object is only configured here; it is started inside the run task
                // below.
                Process viewer = new Process();
                viewer.StartInfo.UseShellExecute = false;
                viewer.StartInfo.RedirectStandardOutput = true;

                var me = Process.GetCurrentProcess();

                string location = typeof(Program).Assembly.Location;

                // A path containing "Debug" means a development build: the client is looked up
                // three directories above this executable's folder; otherwise Renvavik.exe must
                // sit next to this executable.
                if (location.Contains("Debug"))
                {
                    viewer.StartInfo.FileName = Path.Combine(Path.Combine(new System.IO.FileInfo(location)
                                                                            .Directory.Parent.Parent.Parent.FullName,
                                                                            "talremex_win_client\\bin\\Debug\\Renvavik.exe"))   ;

                }
                else
                { 
                    viewer.StartInfo.FileName = Path.Combine(new System.IO.FileInfo(location).Directory.FullName,
                                                             "Renvavik.exe");
                    
                }

                // Each argument that starts with one of these prefixes adds one to c; because this
                // is a prefix test, "-url:x" counts, and so would "-urlfoo".
                string[] options = { "-listurls", "-url" , "-quota" };

                string ss = "";
                int  c=0;

                // Arguments are joined with single spaces; one with a space or a quote in it is
                // quoted again, so that the client reads it as one argument.
                foreach (string arg in args)
                {
                    foreach (string s in options)
                    {
                        if (arg.StartsWith(s))
                        {
                            c++;
                        }
                    }

                    if (ss.Length > 0)
                    {
                        ss += " ";
                    }

                    // Inside the added quotes, backslashes directly before a quote are doubled and
                    // the quote is escaped, and trailing backslashes are doubled; for example say
                    // "hi" becomes "say \"hi\"" and a b\ becomes "a b\\", while an argument
                    // without space, tab or quote passes unchanged.
                    ss += arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + Regex.Replace(Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
                }

                // With no arguments ss is empty, and without a recognized option c stays 0; either
                // case prints the usage text and ends without starting the child.
                if (ss.Length <= 1 || c==0)
                {
                    showUsage();
                    return;
                }

                try 
                { 
                    // The literal "agg" goes first, so the client receives it as its first
                    // argument, ahead of the passed-on ones.
                    viewer.StartInfo.Arguments = "agg " + ss;

                    bool finished = false;
                    // startTime is shared by both tasks: the run task uses it for the elapsed-time
                    // report and the polling task for its timeout.
                    DateTime startTime = DateTime.Now;
                    Task run = Task.Factory.StartNew(() =>
                    {                        
                        Console.WriteLine("");
                        Console.WriteLine("Renvavik Aggregator running...");
                        viewer.Start();
                        // These settings are applied after Start, so the child was launched with
                        // only standard output redirected; its lines are printed as they come.
                        viewer.StartInfo.RedirectStandardOutput = true;
                        viewer.OutputDataReceived += P_OutputDataReceived;
                        viewer.StartInfo.RedirectStandardError = true;
                        viewer.ErrorDataReceived += P_ErrorDataReceived;
                        viewer.BeginOutputReadLine();

                        // A wait with a limit ends when the child exits, without also waiting
                        // for the end of its output, which the hidden main process it may start
                        // keeps open.
                        viewer.WaitForExit(int.MaxValue);
                        // Set from the run task and read by the polling loop without
                        // synchronization.
                        finished = true;
                        int exitCode = viewer.ExitCode;
                        
                        // Exit code 77 is reported as a missing license and returns before the
                        // finish message and elapsed time are printed.
                        if(exitCode == 77)
                        {
                            Console.WriteLine("No lisence found. Please open Renvavik.exe and then sign in.");
                            return;
                        }
                        TimeSpan timeEllapsed = DateTime.Now - startTime;
                       
                        Console.WriteLine("");
                        var previousColor = Console.ForegroundColor;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Finished.");
                        Console.ForegroundColor = previousColor;
                        // F0 with the invariant culture rounds to whole seconds, so 12.6 seconds
                        // prints as 13, whatever the machine's locale.
                        Console.WriteLine("Ellapsed time: " + timeEllapsed.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture) + " seconds");
                    });
                    // Polls the shared flag with growing pauses of 1, 2, 3 and 4 seconds, then 5
                    // seconds between each later check, and prints a dot each time. Once more than
                    // 300 seconds have passed since startTime it kills the child, so the kill can
                    // come up to five seconds after the limit.
                    Task progress = Task.Factory.StartNew(() =>
                     {
                            int delay = 1000;
                       
                         while (true)
                         {
                             Thread.Sleep(delay);
                             delay = delay < 5000 ? delay + 1000 : delay;
                             if ((DateTime.Now - startTime).TotalSeconds > 1 * 60 * 5)
                             {
                                    Console.WriteLine("Time out");
                                    viewer.Kill();
                                    return;
                             }
                             if (finished)
                             {
                                    Console.WriteLine("Finished");
                                    return;
                             }

                             Console.Write(".");

                         }
                     });

                    // Only the run task is waited on; Main returns as soon as it completes,
                    // whether or not the polling task has seen the flag.
                    run.Wait();

                }
                catch (Exception e)
                {
                    // An exception thrown inside the run task reaches here wrapped in an
                    // AggregateException by Wait, so the printed message is the wrapper's.
                    Console.WriteLine("Failed to run: " + e.Message);
                }

 
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Writes each non-empty line from the child's standard error without a trailing newline;
        /// the null Data that marks the end of the stream and empty lines are skipped.
        /// </summary>
        private static void P_ErrorDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                Console.Write(outLine.Data);
            }

        }


        /// <summary>
        /// Echoes each non-empty line of the child's standard output with a newline; the null Data
        /// that marks the end of the stream and blank lines are both dropped, so the child's blank
        /// lines do not appear.
        /// </summary>
        private static void P_OutputDataReceived(object sendingProcess,
          DataReceivedEventArgs outLine)
        {

            if (!String.IsNullOrEmpty(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
            }
        }

        /// <summary>
        /// Prints help for the download, URL list and quota modes; Main shows it instead of
        /// launching the child when none of the recognized options is present.
        /// </summary>
        private static void showUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("Renvavik Financial Aggregator Usage");
            Console.WriteLine("----------------------------------");
            Console.WriteLine("");
            Console.WriteLine("Download financial data from a predefined url:");
            Console.WriteLine("");
            Console.WriteLine(" gba -url:[url] -cred:[username1,username2,password,...] -devID:youruser@example.com -uID:enduser@example.com -out:c:\\temp\\result.json ");
            Console.WriteLine("");
            Console.WriteLine(" Options:");
            Console.WriteLine("  -demo: returns a demo json results file");
            Console.WriteLine("  -logintest: runs a download until login is confirmed or denied");
            Console.WriteLine("");
            Console.WriteLine("Get a list of predefined financial downloaders urls:");
            Console.WriteLine("");
            Console.WriteLine(@"   gba -listurls -devID:me@example.com -output:[ulrlist.json]");
            Console.WriteLine("");
            Console.WriteLine("Get your usage quota and stats:");
            Console.WriteLine("");
            Console.WriteLine(@"   gba -quota -devID:me@example.com -output:[quota.json]");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("For additional help please visit renvavik.com");
            Console.WriteLine("");
            Console.WriteLine("");
        }

    }
}
