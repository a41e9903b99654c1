/*
 * Turns incoming commands and their arguments into string responses by handing them to hcmd,
 * either directly or on a thread-pool task. The constructor connects browser macro events to this
 * handler when a manager is given, creates a server connection, registers this object as the
 * shared instance and reads the country once.
 */
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms.VisualStyles;
using System.CodeDom.Compiler;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime;
using Newtonsoft.Json.Linq;

namespace Talremex.GUI
{
    /// <summary>
    /// GUICommandHandler  - manipula os comandos e ações vindos do Contoapp
    /// </summary>
    public partial class GUICommandHandler
    {

        public string ip = "";
        /// <summary>
        /// The 10 is only the starting capacity, not a limit on how many responses it holds.
        /// </summary>
        protected List<string> resps = new List<string>(10);
        protected string reqId = "";

        private CBJSONSerializer jsonSerializer = new CBJSONSerializer();

        private string actionIdToPlay = "";
        private int websiteNumber = -1;

        private string _autodownloading_arg = "";

        private string impfileName = "";

        private string sequence_status_arg = "";

        /// <summary>
        /// O construtor recebe o GUIManager controlado pelo GUICommandHandler
        /// </summary>
        public GUICommandHandler(GUIManager _guimanager)
        {
            guimanager = _guimanager;
            server = new ServerConection(null);

            // With a null manager no browser macro events are connected, so the handlers never
            // fire for this object. A non-null manager needs Program.form1 and its browser to
            // exist already.
            if (_guimanager != null)
            {
                Program.form1.contoBrowser1.webMacroInteraction.onWrapCompleted += WebMacroInteraction_onWrapCompleted;
                Program.form1.contoBrowser1.webMacroInteraction.onWebActionRecorded += WebMacroInteraction_onWebAction;
                // Recorded and played actions go to the same handler.
                Program.form1.contoBrowser1.webMacroInteraction.onWebActionPlayed += WebMacroInteraction_onWebAction;

                Program.form1.contoBrowser1.webMacroInteraction.onReady += webMacroInteraction_onReady;
                Program.form1.contoBrowser1.webMacroInteraction.onBrowserTabsUpdate += updateWebTabs;
            }

            // Each new handler replaces the shared instance, so the most recently built one is
            // used.
            instance = this;

            country = GetCountry();
        }

        /// <summary>
        /// Recebe comandos
        /// </summary>
        public void handleCommand(string Command, string Argument, out string rsp)
        {
            // rsp is whatever hcmd assigns.
            hcmd(Command, Argument, out rsp);
        }

        public async Task<string> handleCommandAsync(string Command, string Argument)
        {
            try
            {
                // Task.Run keeps the caller from blocking while hcmd works. Any exception from
                // hcmd shows up at the await and turns into the reply "error".
                Task<string> task = Task.Run(() =>
                {
                    string response = "";
                    hcmd(Command, Argument, out response);
                    return response;
                });
                string response_str = await task;
                return response_str;
            }
            catch (Exception)
            {
                return "error";
            }
        }
    }
}
