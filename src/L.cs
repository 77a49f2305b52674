/*
 * Localizes UI text using Czech source strings as keys and English translations loaded from an
 * embedded JSON resource. T translates when the language is English, and Original maps English
 * text back to its Czech key. Message stores a source string and its format arguments, so Caption,
 * Row and Apply can re-render text after Language changes. Configure sets the language from a
 * --lang argument and returns the remaining arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SvgPdf {
    internal static class L {
        /// <summary>
        /// English is true only when Language is exactly "en".
        /// </summary>
        public static string Language = "cs";
        public static string RequestedLanguage;
        public static bool English { get { return Language == "en"; } }
        /// <summary>
        /// The translation table is loaded when the type is first used. Originals inverts it so
        /// English text can be traced back to its Czech key.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new JavaScriptSerializer()
            .Deserialize<Dictionary<string, string>>(Read("Strings.en.json"));
        private static readonly Dictionary<string, string> Originals = Reverse();

        private static Dictionary<string, string> Reverse() {
            var reversed = new Dictionary<string, string>();
            // If two keys share the same translation, only the first one enumerated is kept.
            foreach (KeyValuePair<string, string> p in Translations) if (!reversed.ContainsKey(p.Value)) reversed.Add(p.Value, p.Key);
            return reversed;
        }
        public static string Read(string name) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }
        /// <summary>
        /// Text without a translation is returned unchanged, even in English. Mono's serializer trims
        /// the keys, so a key ending in a space is also looked up trimmed.
        /// </summary>
        public static string T(string text) {
            string translated;
            return English && (Translations.TryGetValue(text, out translated) || Translations.TryGetValue(text.Trim(), out translated)) ? translated : text;
        }
        /// <summary>
        /// Text with no known translation is returned as given.
        /// </summary>
        public static string Original(string text) {
            string source;
            return Originals.TryGetValue(text, out source) ? source : text;
        }
        /// <summary>
        /// The Message is stored in Tag so that a later Apply can re-render it in another language.
        /// </summary>
        public static void Caption(Control control, string source, params object[] values) {
            Message message = new Message(source, values);
            control.Tag = message;
            control.Text = message.Render();
        }
        /// <summary>
        /// This uses SubItems[1], so the row must already have at least two subitems.
        /// </summary>
        public static void Row(ListViewItem row, string source, params object[] values) {
            Message message = new Message(source, values);
            row.SubItems[1].Tag = message;
            row.SubItems[1].Text = message.Render();
        }
        /// <summary>
        /// Apply recurses through all child controls. A Label or Button with text but no Message
        /// gets one built from its current text, which Original maps back to the Czech source.
        /// Other controls without a Message are left unchanged.
        /// </summary>
        public static void Apply(Control control) {
            Message message = control.Tag as Message;
            if (message == null && (control is Label || control is Button) && !string.IsNullOrEmpty(control.Text))
                control.Tag = message = new Message(control.Text);
            if (message != null) control.Text = message.Render();
            foreach (Control child in control.Controls) Apply(child);
        }
        /// <summary>
        /// State is reset on every call. The --lang switch is matched case-insensitively, but its
        /// value must be exactly "cs" or "en", and a second --lang throws. For example,
        /// ["--LANG","en","a.svg"] sets "en" and returns ["a.svg"].
        /// </summary>
        public static string[] Configure(string[] args) {
            RequestedLanguage = null;
            Language = "cs";
            var remaining = new List<string>();
            for (int i = 0; i < args.Length; i++) {
                if (args[i].Equals("--lang", StringComparison.OrdinalIgnoreCase)) {
                    if (RequestedLanguage != null || ++i >= args.Length || (args[i] != "cs" && args[i] != "en")) throw new ArgumentException("--lang: cs | en");
                    RequestedLanguage = Language = args[i];
                } else remaining.Add(args[i]);
            }
            return remaining.ToArray();
        }

        internal sealed class Message {
            private readonly string source;
            private readonly object[] values;
            /// <summary>
            /// The source is normalized through Original, so a Message built from English text
            /// still renders in either language.
            /// </summary>
            public Message(string source, params object[] values) { this.source = Original(source); this.values = values; }
            public string Render() {
                // With no values, the text is only translated. With values, it is formatted in the
                // current language's culture, so cs-CZ prints 1.5 as "1,5".
                return values.Length == 0 ? T(source) : string.Format(English ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("cs-CZ"), T(source), values);
            }
            public override string ToString() { return Render(); }
        }
    }
}
