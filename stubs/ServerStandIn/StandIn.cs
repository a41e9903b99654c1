// Stand-in for the program's own server (ServerConection's api/bank): answers the {cmd,arg,q} posts from what was sent before, keeping its data in a folder of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServerStandIn
{
    public class StandIn
    {
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly DateTime epoch = new DateTime(1970, 1, 1);
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Random rnd = new Random();
        public readonly string DataDir;
        // e-mail -> fields kept for the user (encpass, signup, code, sync, settings)
        Dictionary<string, Dictionary<string, string>> users;

        /// <summary>ServerStandIn.exe port [data folder]</summary>
        public static void Main(string[] args)
        {
            var s = Start(int.Parse(args[0]), args.Length > 1 ? args[1] : "standin-data");
            Console.WriteLine("ServerStandIn: http://127.0.0.1:" + args[0] + "/api/bank, data in " + s.DataDir);
            Thread.Sleep(Timeout.Infinite);
        }

        public static StandIn Start(int port, string dataDir)
        {
            var s = new StandIn(dataDir);
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s.listener.Start();
            new Thread(s.Loop) { IsBackground = true }.Start();
            return s;
        }

        StandIn(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            users = File.Exists(Data("users.json")) ? ser.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Data("users.json"))) : new Dictionary<string, Dictionary<string, string>>();
        }

        public void Stop()
        {
            listener.Close();
        }

        public string Data(params string[] parts)
        {
            return Path.Combine(new[] { DataDir }.Concat(parts).ToArray());
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                string rsp;
                try
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var req = ser.Deserialize<Dictionary<string, string>>(body);
                    lock (gate)
                        rsp = Answer(req["cmd"] ?? "", req["arg"] ?? "", req.ContainsKey("q") ? req["q"] ?? "" : "");
                }
                catch (Exception ex)
                {
                    rsp = "error";
                    Console.WriteLine(ex);
                }
                byte[] b = Encoding.UTF8.GetBytes(rsp);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        }

        static string Now()
        {
            return ((long)(DateTime.UtcNow - epoch).TotalMilliseconds).ToString();
        }

        // the sign-in token the program checks with FFUser.Token.isValid, made by the program's own Token
        static string Token(string email, string data, string sync = "")
        {
            var t = new FFUser.Token(new FFUser.signInInfo { email = email, ts = Now() }, "");
            t.data = data;
            t.sync = sync;
            return ser.Serialize(t);
        }

        static string Refused(string why)
        {
            return ser.Serialize(new FFUser.Token(why));
        }

        static Dictionary<string, object> Obj(string json)
        {
            try { return ser.DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            return d != null && d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
        }

        void SaveUsers()
        {
            File.WriteAllText(Data("users.json"), ser.Serialize(users));
        }

        Dictionary<string, string> User(string email)
        {
            Dictionary<string, string> u;
            return users.TryGetValue((email ?? "").ToLower(), out u) ? u : null;
        }

        // what the program reports is kept, one JSON line per post, in reports/<cmd>.log
        void Keep(string cmd, string arg, string q)
        {
            Directory.CreateDirectory(Data("reports"));
            File.AppendAllText(Data("reports", cmd + ".log"), ser.Serialize(new Dictionary<string, string> { { "ts", Now() }, { "arg", arg }, { "q", q } }) + "\n");
        }

        // unpaid: the trial plan counted from the user's sign-up; a paid plan only once set for the user
        static string Plan(Dictionary<string, string> u)
        {
            if (u.ContainsKey("plan"))
                return u["plan"];
            var signup = epoch.AddMilliseconds(long.Parse(u["signup"]));
            return ser.Serialize(new Dictionary<string, string> { { "name", "trial" }, { "trialduration", "62" }, { "signupdate", signup.ToString("yyyy-MM-dd HH:mm:ss") } });
        }

        public string Answer(string cmd, string arg, string q)
        {
            var a = Obj(arg);
            switch (cmd)
            {
                case "getTS":
                    return Now();
                case "signUp":
                    {
                        string email = Str(a, "email").ToLower();
                        string encpass = Str(a, "encpass");
                        if (!FFUser.isEmail(email) || encpass == "")
                            return Refused("incorrect");
                        if (User(email) != null)
                            return Refused("inuse");
                        var u = new Dictionary<string, string> { { "encpass", encpass }, { "signup", Now() }, { "sync", Str(a, "cld") } };
                        users[email] = u;
                        SaveUsers();
                        return Token(email, Plan(u));
                    }
                case "signIn":
                    {
                        var u = User(Str(a, "email"));
                        if (u == null || u["encpass"] != Str(a, "encpass"))
                            return Refused("incorrect");
                        return Token(Str(a, "email").ToLower(), u["encpass"], u["sync"]);
                    }
                case "recoverSignInPass":
                    {
                        // the recovery code goes to the user's mail, kept in mail/<email>.txt
                        string email = a != null ? Str(a, "email") : arg;
                        var u = User(email);
                        if (u == null)
                            return "unknown";
                        u["code"] = rnd.Next(100000, 999999).ToString();
                        SaveUsers();
                        Directory.CreateDirectory(Data("mail"));
                        File.AppendAllText(Data("mail", email.ToLower() + ".txt"), "recovery code: " + u["code"] + "\n");
                        return "ok";
                    }
                case "recoveryCode":
                    {
                        var u = User(Str(a, "email"));
                        return u != null && u.ContainsKey("code") && u["code"] == Str(a, "code") ? "ok" : "wrongcode";
                    }
                case "setNewSignInPass":
                    {
                        var u = User(Str(a, "email"));
                        if (u == null || !u.ContainsKey("code") || u["code"] != Str(a, "code"))
                            return "wrongcode";
                        string encpass = Str(a, "encpass");
                        if (encpass == "")
                            encpass = FFUser.passEncrypt(new FFUser.signInInfo { email = Str(a, "email").ToLower(), pass = Str(a, "pass") });
                        u["encpass"] = encpass;
                        u.Remove("code");
                        SaveUsers();
                        return "ok";
                    }
                case "getPlan":
                    {
                        var u = User(Str(a, "email"));
                        return u == null ? "error" : Plan(u);
                    }
                case "logError":
                    Keep(cmd, arg, q);
                    return "OK";
                case "send_ustats":
                case "websites_stats":
                case "uninstall":
                case "firstClientRun":
                case "check_server":
                    Keep(cmd, arg, q);
                    return "ok";
                case "get_forexRates":
                    {
                        // rates per USD from the stand-in's data file, forexRates.json
                        string f = Data("forexRates.json");
                        if (!File.Exists(f))
                            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "forexRates.json"), f);
                        return File.ReadAllText(f).Trim();
                    }
            }
            return "error";
        }
    }
}
