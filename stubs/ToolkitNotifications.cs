// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows 10 toasts): only the members Talremex/Scheduler/NotificationsManager.cs calls.
// There is no Windows toast service here: Show() shows nothing, and Activate() raises OnActivated as a click on a
// shown toast would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastNotificationActivatedEventArgsCompat : EventArgs
    {
        public string Argument { get; set; }
        public IDictionary<string, object> UserInput { get; set; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
        public static event OnActivated OnActivated;

        /// <summary>
        /// What a click on a shown toast does: raises OnActivated with the toast's arguments.
        /// </summary>
        public static void Activate(ToastContentBuilder toast)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = toast.Arguments.ToString(), UserInput = new Dictionary<string, object>() });
        }
    }

    public class ToastArguments
    {
        private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public string this[string key]
        {
            get { return pairs.Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault(); }
        }

        internal void add(string key, string value)
        {
            pairs.RemoveAll(p => p.Key == key);
            pairs.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// "key=value;key2=value2" with % escapes, the form ToString writes.
        /// </summary>
        public static ToastArguments Parse(string toParse)
        {
            var args = new ToastArguments();
            if (string.IsNullOrEmpty(toParse))
                return args;
            foreach (string part in toParse.Split(';'))
            {
                if (part.Length == 0)
                    continue;
                int eq = part.IndexOf('=');
                string key = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                string value = eq < 0 ? null : Uri.UnescapeDataString(part.Substring(eq + 1));
                args.add(key, value);
            }
            return args;
        }

        public override string ToString()
        {
            return string.Join(";", pairs.Select(p => Uri.EscapeDataString(p.Key) + (p.Value == null ? "" : "=" + Uri.EscapeDataString(p.Value))));
        }
    }

    public class ToastContentBuilder
    {
        public ToastArguments Arguments { get; } = new ToastArguments();

        public ToastContentBuilder AddArgument(string key, string value)
        {
            Arguments.add(key, value);
            return this;
        }

        public ToastContentBuilder AddArgument(string key, int value)
        {
            return AddArgument(key, value.ToString());
        }

        public ToastContentBuilder AddText(string text)
        {
            return this;
        }

        public void Show()
        {
        }
    }
}
