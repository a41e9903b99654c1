using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    public class GuiTests
    {
        [Fact]
        public void LanguageCommandsReturnTheLanguageDataTheCodeReads()
        {
            ProgramHost.Start();
            // With no last user, getLanguages lists the installed input languages.
            UsersData.loadData("lu", out string lu);
            UsersData.saveData("lu", "");
            try
            {
                string installed = ProgramHost.OnUi(() => string.Concat(InputLanguage.InstalledInputLanguages.Cast<InputLanguage>().Select(l => l.Culture.TwoLetterISOLanguageName + ",")));
                Assert.Equal(installed, ProgramHost.Command("getLanguages", "{}"));
            }
            finally { UsersData.saveData("lu", lu); }

            // get_lng reads what the page stored as "lng.<language>"; an unknown language gets "".
            ProgramHost.Command("saveData***lng.stored", "{\"name\":\"stored\"}");
            Assert.Equal("{\"name\":\"stored\"}", ProgramHost.Command("get_lng", "stored"));
            Assert.Equal("", ProgramHost.Command("get_lng", "xx"));

            // load_lng reads the embedded file under lib\; unknown files and paths out of lib get "".
            string en = ProgramHost.Command("load_lng", "gui.lng.en.json");
            Assert.Equal("English", CBJSONSerializer.instance.Deserialize<System.Collections.Generic.Dictionary<string, object>>(en)["name"]);
            Assert.Equal("", ProgramHost.Command("load_lng", "xx.lng.json"));
            Assert.Equal("", ProgramHost.Command("load_lng", "../default/signin.htm"));
        }

        [Fact]
        public void WindowCommandsRunAndWindowLocationLoadsAnEmbeddedPageWithItsQuery()
        {
            ProgramHost.Start();
            // Under Xvfb with no window manager the window's state can't be seen to change; the
            // commands must run without error (a failing case replies "error").
            Assert.Equal("", ProgramHost.Command("maximize", ""));
            Assert.Equal("", ProgramHost.Command("normalwin", ""));

            ProgramHost.Command("window.location", "default/conto.htm?{\"email\":\"gui@example.com\"}");
            Assert.Equal("default\\conto.htm", Program.form1.guimanager.loadedFile.fileName);
            // Under Mono the browser keeps no text; the page must hold what GUIManager and dispatch need.
            string page = Program.form1.guimanager.loadedFile.contentString;
            foreach (string part in new[] { "var queryObj = setQuery(window.location.search.substring(1));", "id=\"button1\"", "id=\"cmd_hidden\"", "id=\"arg_hidden\"", "function set_response(" })
                Assert.Contains(part, page);
            ProgramHost.Command("window.location", "default/signin.htm");
            Assert.Equal("default\\signin.htm", Program.form1.guimanager.loadedFile.fileName);
        }

        [Fact]
        public void AStartWithNoRememberedUserLoadsSignInAndExitEndsMainWithItsReturnValue()
        {
            // A second start of the program, in its own application domain with its own data folder,
            // so that its exit does not end the program the other tests share.
            ProgramHost.Start();
            AppDomain domain = AppDomain.CreateDomain("second-start", null, AppDomain.CurrentDomain.SetupInformation);
            var run = (SecondStart)domain.CreateInstanceAndUnwrap(typeof(SecondStart).Assembly.FullName, typeof(SecondStart).FullName);
            Assert.Equal("default\\signin.htm", run.Start(Path.Combine(ProgramHost.Home, "second-start")));
            Assert.Equal(7, run.Exit(7));
        }

        [Fact]
        public void TheEmbedderNamesEachFileByAnIdentifier()
        {
            // makeCSharpEmbed clears the program's list of embedded files, so it runs in an application domain of its own
            string src = Path.Combine(ProgramHost.Home, "embed-src");
            Directory.CreateDirectory(Path.Combine(src, "img"));
            File.WriteAllText(Path.Combine(src, "img", "a-b.png"), "x");
            File.WriteAllText(Path.Combine(src, "my file (1).txt"), "y");
            AppDomain domain = AppDomain.CreateDomain("embed", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("src", src);
            domain.SetData("dst", src + ".cs");
            domain.DoCallBack(Embed);
            AppDomain.Unload(domain);
            var names = System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(src + ".cs"), "static public EmbeddedFile (.+?)= ").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, names.Count);
            Assert.All(names, name => Assert.True(System.CodeDom.Compiler.CodeGenerator.IsValidLanguageIndependentIdentifier(name), name));
        }

        static void Embed() => FileEmbedder.makeCSharpEmbed((string)AppDomain.CurrentDomain.GetData("src"), (string)AppDomain.CurrentDomain.GetData("dst"));

        public class SecondStart : MarshalByRefObject
        {
            Thread ui;
            int code = -1;

            public string Start(string appDataDir)
            {
                Directory.CreateDirectory(appDataDir);
                GlobalData.AppDataDir = appDataDir;
                var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                ui = new Thread(() => code = (int)main.Invoke(null, new object[] { new string[0] }));
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                var until = DateTime.Now.AddSeconds(60);
                while (Program.form1 == null || Program.form1.guimanager == null || !Program.form1.IsHandleCreated)
                {
                    if (DateTime.Now > until) throw new TimeoutException("the second start did not come up");
                    Thread.Sleep(50);
                }
                return Program.form1.guimanager.loadedFile.fileName;
            }

            /// <summary>Sends exit and returns Main's code once Main has returned (-1 if it did not).</summary>
            public int Exit(int returnValue)
            {
                Program.return_value = returnValue;
                string rsp = null;
                Program.form1.Invoke(new MethodInvoker(() => GUIManager.guiCommandHandler.handleCommand("exit", "", out rsp)));
                return ui.Join(30000) ? code : -1;
            }
        }
    }
}
