/*
 * Models the JSON logger configuration: a top-level object with an enable flag, an application
 * name, and lists of variables, processes, targets and rules. The constructor seeds one appBaseDir
 * variable with an empty value, one ETW target and one ETW rule. The rule and target are linked by
 * name: the rule's WriteTo value "logETW" matches the target's Name. The rule's own name
 * "EtwLogger" is the logger name Logger later requests from its manager. JsonPropertyName makes
 * Target.Type serialize under the key "$type".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.IO;

namespace McfSdkLib.Logging
{
    internal class CommonLoggerConfigurationFile
    {
        public bool EnableLog { get; set; }
        public string ApplicationName { get; set; }
        public List<Variable> Variables { get; set; } = new List<Variable>();
        public List<Process> Processes { get; set; } = new List<Process>();
        public List<Target> Targets { get; set; } = new List<Target>();
        public List<Rule> Rules { get; set; } = new List<Rule>();

        public CommonLoggerConfigurationFile(string applicationName)
        {
            EnableLog = true;
            ApplicationName = applicationName;

            // Default values
            Variables.Add(new Variable("appBaseDir", ""));

            // Default loggers
            Targets.Add(Target.GetEtwLoggerTarget());
            Rules.Add(Rule.GetEtwLoggerRule("Warn"));
        }

        internal class Rule
        {
            /// <summary>
            /// minLevel is stored as plain text; the constructor passes "Warn" for the default
            /// rule.
            /// </summary>
            public static Rule GetEtwLoggerRule(string minLevel)

            {
                return new()
                {
                    Name = "EtwLogger",
                    MinLevel = minLevel,
                    MaxLevel = null,
                    Final = true,
                    WriteTo = "logETW"
                };
            }

            public string Name { get; set; }
            public string MinLevel { get; set; }
            /// <summary>
            /// Typed as object; the default rule leaves it null.
            /// </summary>
            public object MaxLevel { get; set; }
            public bool Final { get; set; }
            public string WriteTo { get; set; }
        }

        internal class Target
        {
            public static Target GetEtwLoggerTarget()
            {
                // The .etl path is built from LoggerConfiguration.ConfigFilePath when this method
                // runs, so that value has to be set before the constructor runs.
                return new()
                {
                    Type = "Etw",
                    FileName = Path.Combine(LoggerConfiguration.ConfigFilePath, "MCFSDK_file.etl"),
                    SessionName = "MCFSDKLogSession",
                    ChannelName = "MCFSDK_Channel",
                    Name = "logETW",
                    Layout = @"${date:format=yyyy-MM-dd HH\:mm\:ss.ffff zzz}|MINLEVEL|${level:uppercase=true}|[thrid]${threadid}|${message}"
                };
            }

            [JsonPropertyName("$type")]
            public string Type { get; set; }
            public string FileName { get; set; }
            public string SessionName { get; set; }
            public string ChannelName { get; set; }
            public string Name { get; set; }
            public string Layout { get; set; }
        }

        internal class Variable
        {
            public Variable(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; set; }
            public string Value { get; set; }
        }

        internal class Process
        {
            public string Name { get; set; }
            public bool CollectMemoryDump { get; set; }
        }
    }
}
