/*
 * Holds the interface text for one language at a time, loaded from an embedded resource that the
 * Language setter picks. The private constructor assigns an empty language, so the shared Instance
 * starts on the system UI culture. Each later assignment reloads the whole table and raises change
 * notices for Language and for the indexer, so every [Key] binding refreshes. Lookups through the
 * indexer or Get return the key itself when the table has no entry for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Bootstrapper.Localization
{
    /// <summary>
    /// 界面文字表：内嵌的 Strings.zh-CN.txt / Strings.en.txt（每行 Key=Value，\n 表示换行，# 开头为注释）。
    /// XAML 用 {Binding [Key], Source={x:Static loc:I18n.Instance}}，代码用 I18n.Get。
    /// </summary>
    public sealed class I18n : INotifyPropertyChanged
    {
        public static I18n Instance { get; } = new I18n();

        private Dictionary<string, string> _table = new Dictionary<string, string>();
        private string _language = "";

        public event PropertyChangedEventHandler PropertyChanged;

        private I18n()
        {
            Language = "";
        }

        /// <summary>zh-CN 或 en；空值跟随系统界面语言。</summary>
        public string Language
        {
            get => _language;
            set
            {
                string lang = string.IsNullOrWhiteSpace(value) ? CultureInfo.CurrentUICulture.Name : value;
                // Any name starting with "zh" maps to zh-CN and every other culture maps to en, so
                // "zh-TW" loads the Chinese table and "fr-FR" loads the English one.
                _language = lang.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en";
                _table = Load(_language);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
                // WPF listens on "Item[]" for indexer bindings. Without this notice, texts bound
                // through [Key] would keep showing the old language.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        /// <summary>缺失的键原样返回。</summary>
        public string this[string key] => key != null && _table.TryGetValue(key, out var v) ? v : key;

        public static string Get(string key, params object[] args)
        {
            string text = Instance[key];
            // Without arguments the text is returned as is, so braces in it need no escaping. With
            // arguments it goes through string.Format, which throws on a malformed placeholder.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        private static Dictionary<string, string> Load(string lang)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            using var s = typeof(I18n).Assembly.GetManifestResourceStream($"Bootstrapper.Localization.Strings.{lang}.txt");
            // A missing resource gives an empty table, so every lookup returns its key.
            if (s == null) return table;
            using var reader = new StreamReader(s);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // eq <= 0 skips lines that have no '=' and lines that start with '='. Only the key
                // is trimmed; the value keeps its spaces. A repeated key keeps its last value.
                if (eq <= 0) continue;
                table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
            }
            return table;
        }
    }
}
