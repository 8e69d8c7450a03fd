using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Bootstrapper.Localization
{
    /// <summary>
    /// 界面文案：每种语言一张内嵌表 Strings.&lt;lang&gt;.txt（Key=Value，# 开头为注释，\n 为换行）。
    /// 缺少的键原样返回键名。
    /// </summary>
    public sealed class I18n : INotifyPropertyChanged
    {
        public static I18n Instance { get; } = new I18n();

        private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        private string _language = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Language
        {
            get => _language;
            set
            {
                _language = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public string this[string key] => Table(_language).TryGetValue(key, out var v) ? v : key;

        public static string Get(string key, params object[] args)
        {
            string text = Instance[key];
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        private Dictionary<string, string> Table(string lang)
        {
            if (_tables.TryGetValue(lang, out var table)) return table;
            table = new Dictionary<string, string>();
            using (var s = typeof(I18n).Assembly.GetManifestResourceStream("Bootstrapper.Localization.Strings." + lang + ".txt"))
            {
                if (s != null)
                {
                    var reader = new StreamReader(s, Encoding.UTF8);
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("#") || eq <= 0) continue;
                        table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
                    }
                }
            }
            return _tables[lang] = table;
        }
    }
}
