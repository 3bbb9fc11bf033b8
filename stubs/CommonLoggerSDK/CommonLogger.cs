// Stand-in for CommonLoggerSDK, the ETW common logger (EtwManagerW10Sdk / EtwLogger): writes the log lines to the file that its configuration file names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using CommonLoggerSDK.Core;

namespace CommonLoggerSDK.Core
{
    public interface ICommonLogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface ILoggerManager
    {
        /// <summary>Reads the configuration file</summary>
        void Initialize();

        ICommonLogger GetCommonLogger(string name);
    }
}

namespace CommonLoggerSDK
{
    /// <summary>
    /// Reads a configuration file in the common logger's JSON format: EnableLog, Variables (Name, Value),
    /// Targets (Name, FileName, Layout) and Rules (Name, MinLevel, MaxLevel, Final, WriteTo), and hands out
    /// loggers that write to the targets' files, as text lines, whatever the target's "$type".
    /// </summary>
    public class EtwManagerW10Sdk : ILoggerManager
    {
        private readonly string configFilePath;

        public EtwManagerW10Sdk(string configFilePath)
        {
            this.configFilePath = configFilePath;
        }

        internal bool EnableLog { get; private set; }
        internal Dictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal List<Target> Targets { get; } = new List<Target>();
        internal List<Rule> Rules { get; } = new List<Rule>();
        internal bool IsInitialized { get; private set; }

        public void Initialize()
        {
            XElement root;
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(configFilePath), XmlDictionaryReaderQuotas.Max))
            {
                root = XElement.Load(reader);
            }

            EnableLog = !string.Equals(Value(root, "EnableLog"), "false", StringComparison.OrdinalIgnoreCase);
            foreach (XElement item in Items(root, "Variables"))
            {
                Variables[Value(item, "Name")] = Value(item, "Value");
            }

            foreach (XElement item in Items(root, "Targets"))
            {
                Targets.Add(new Target(Value(item, "Name"), ExpandVariables(Value(item, "FileName")), Value(item, "Layout")));
            }

            foreach (XElement item in Items(root, "Rules"))
            {
                Rules.Add(new Rule(Value(item, "Name"), Level(Value(item, "MinLevel"), 0), Level(Value(item, "MaxLevel"), Level("Fatal", 5)),
                    string.Equals(Value(item, "Final"), "true", StringComparison.OrdinalIgnoreCase), Value(item, "WriteTo")));
            }

            IsInitialized = true;
        }

        public ICommonLogger GetCommonLogger(string name)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("The logger manager is not initialized.");
            }

            return new EtwLogger(name, this);
        }

        internal static readonly string[] LevelNames = { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" };

        internal static int Level(string name, int defaultLevel)
        {
            int index = Array.FindIndex(LevelNames, level => string.Equals(level, name, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? defaultLevel : index;
        }

        internal string ExpandVariables(string text)
        {
            return Regex.Replace(text ?? string.Empty, @"\$\{(?:var:)?([A-Za-z_][\w]*)\}",
                match => Variables.TryGetValue(match.Groups[1].Value, out string value) ? value : match.Value);
        }

        private static IEnumerable<XElement> Items(XElement element, string name)
        {
            return element.Element(name)?.Elements() ?? Enumerable.Empty<XElement>();
        }

        private static string Value(XElement element, string name)
        {
            return element.Element(name)?.Value ?? string.Empty;
        }

        internal class Target
        {
            internal Target(string name, string fileName, string layout)
            {
                Name = name;
                FileName = fileName;
                Layout = string.IsNullOrEmpty(layout) ? "${longdate}|${level:uppercase=true}|${message}" : layout;
            }

            internal string Name { get; }
            internal string FileName { get; }
            internal string Layout { get; }
        }

        internal class Rule
        {
            internal Rule(string name, int minLevel, int maxLevel, bool final, string writeTo)
            {
                NamePattern = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(name) ? "*" : name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                MinLevel = minLevel;
                MaxLevel = maxLevel;
                Final = final;
                WriteTo = (writeTo ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(target => target.Trim()).ToArray();
            }

            internal Regex NamePattern { get; }
            internal int MinLevel { get; }
            internal int MaxLevel { get; }
            internal bool Final { get; }
            internal string[] WriteTo { get; }
        }
    }

    /// <summary>
    /// A named logger: each line goes, rendered by the target's layout, to the files of the targets whose
    /// rules match the logger's name and the line's level. Several processes may write to the same file.
    /// </summary>
    public class EtwLogger : ICommonLogger
    {
        private static readonly object fileLock = new object();
        private readonly string name;
        private readonly EtwManagerW10Sdk manager;
        private volatile bool finished;

        internal EtwLogger(string name, EtwManagerW10Sdk manager)
        {
            this.name = name;
            this.manager = manager;
        }

        public void Debug(string message) => Write(1, message);
        public void Info(string message) => Write(2, message);
        public void Warn(string message) => Write(3, message);
        public void Error(string message) => Write(4, message);

        /// <summary>Ends the logging: nothing more is written</summary>
        public void Finish()
        {
            finished = true;
        }

        private void Write(int level, string message)
        {
            if (finished || !manager.EnableLog)
            {
                return;
            }

            var written = new HashSet<string>();
            foreach (EtwManagerW10Sdk.Rule rule in manager.Rules.Where(rule => rule.NamePattern.IsMatch(name ?? string.Empty)))
            {
                if (level < rule.MinLevel || level > rule.MaxLevel)
                {
                    continue;
                }

                foreach (EtwManagerW10Sdk.Target target in manager.Targets.Where(target => rule.WriteTo.Contains(target.Name) && written.Add(target.Name)))
                {
                    Append(target.FileName, Render(target.Layout, level, message));
                }

                if (rule.Final)
                {
                    break;
                }
            }
        }

        private string Render(string layout, int level, string message)
        {
            return Regex.Replace(manager.ExpandVariables(layout), @"\$\{([A-Za-z]+)((?::(?:\\.|[^:}\\])*)*)\}", match =>
            {
                string[] options = Regex.Matches(match.Groups[2].Value, @":((?:\\.|[^:\\])*)").Cast<Match>()
                    .Select(option => Regex.Replace(option.Groups[1].Value, @"\\(.)", "$1")).ToArray();
                string Option(string key) => options.Where(option => option.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    .Select(option => option.Substring(key.Length + 1)).FirstOrDefault();

                switch (match.Groups[1].Value.ToLowerInvariant())
                {
                    case "date":
                        return DateTime.Now.ToString(Option("format") ?? "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    case "longdate":
                        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff", CultureInfo.InvariantCulture);
                    case "level":
                        string levelName = EtwManagerW10Sdk.LevelNames[level];
                        return string.Equals(Option("uppercase"), "true", StringComparison.OrdinalIgnoreCase) ? levelName.ToUpperInvariant() : levelName;
                    case "threadid":
                        return Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
                    case "processid":
                        return System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                    case "logger":
                        return name;
                    case "message":
                        return message;
                    case "newline":
                        return Environment.NewLine;
                    default:
                        return string.Empty;
                }
            });
        }

        // Opens the file for each line, so that other processes writing to it are not locked out
        private static void Append(string fileName, string line)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
            lock (fileLock)
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                        using (var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        return;
                    }
                    catch (IOException) when (attempt < 10)
                    {
                        Thread.Sleep(5);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }
    }
}
