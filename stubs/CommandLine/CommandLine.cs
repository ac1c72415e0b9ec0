// STAND-IN for the CommandLine parser library (CommandLineParser) version 1.9. NuGet serves that
// library only from 2.x, whose API differs, so this file gives the 1.9-style members that
// CLMonitorDumpFilter calls, written from those callers: verbs chosen by the first argument,
// options "-x value" and "--name value", required options, parsing errors and the help text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    /// <summary>
    /// Marks a property whose type holds the options of the verb LongName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }
        public string HelpText { get; set; }
    }

    /// <summary>
    /// Marks a property filled from "-ShortName value" or "--LongName value".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        public string HelpText { get; set; }
        public bool Required { get; set; }
    }

    /// <summary>
    /// Marks the IParserState property that receives the errors of a failed parse.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParserStateAttribute : Attribute { }

    /// <summary>
    /// Marks the method string GetUsage(string verb) that gives the help text; LongName is the
    /// verb that asks for it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpVerbOptionAttribute : Attribute
    {
        public HelpVerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }
    }

    public class ParsingError
    {
        public ParsingError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public interface IParserState
    {
        IList<ParsingError> Errors { get; }
    }

    internal class ParserState : IParserState
    {
        public IList<ParsingError> Errors { get; } = new List<ParsingError>();
    }

    public sealed class ParserSettings
    {
        public TextWriter HelpWriter { get; set; }
        public bool CaseSensitive { get; set; }
        public bool IgnoreUnknownArguments { get; set; }
    }

    public sealed class Parser : IDisposable
    {
        private readonly ParserSettings _settings = new ParserSettings();

        public Parser(Action<ParserSettings> configuration)
        {
            configuration(_settings);
        }

        /// <summary>
        /// Parses "verb options…" into a new instance of that verb's options and hands it to
        /// onVerbCommand. On errors they go to the [ParserState] property, the help text to
        /// HelpWriter, and onFail is called. The help verb only writes the help text. True when
        /// onVerbCommand was called.
        /// </summary>
        public bool ParseArgumentsStrict(string[] args, object options, Action<string, object> onVerbCommand, Action onFail)
        {
            var comparison = _settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var helpMethod = options.GetType().GetMethods()
                .FirstOrDefault(method => method.GetCustomAttribute<HelpVerbOptionAttribute>() != null);
            var state = new ParserState();

            if (args.Length == 0)
            {
                state.Errors.Add(new ParsingError("No verb selected."));
            }
            else if (helpMethod != null && string.Equals(args[0], helpMethod.GetCustomAttribute<HelpVerbOptionAttribute>().LongName, comparison))
            {
                WriteHelp(options, helpMethod, args.Length > 1 ? args[1] : null);
                return false;
            }
            else
            {
                var verbProperty = Reflect.Verbs(options)
                    .FirstOrDefault(verb => string.Equals(verb.GetCustomAttribute<VerbOptionAttribute>().LongName, args[0], comparison));
                if (verbProperty == null)
                {
                    state.Errors.Add(new ParsingError($"Verb '{args[0]}' is not recognized."));
                }
                else
                {
                    var verbOptions = Activator.CreateInstance(verbProperty.PropertyType);
                    FillOptions(verbOptions, args, comparison, state);
                    if (state.Errors.Count == 0)
                    {
                        verbProperty.SetValue(options, verbOptions);
                        onVerbCommand(verbProperty.GetCustomAttribute<VerbOptionAttribute>().LongName, verbOptions);
                        return true;
                    }
                }
            }

            Reflect.StateProperty(options)?.SetValue(options, state);
            WriteHelp(options, helpMethod, args.Length > 0 ? args[0] : null);
            onFail();
            return false;
        }

        private void FillOptions(object verbOptions, string[] args, StringComparison comparison, ParserState state)
        {
            var properties = Reflect.Options(verbOptions).ToList();
            var given = new HashSet<PropertyInfo>();
            for (var i = 1; i < args.Length; i++)
            {
                var property = properties.FirstOrDefault(option =>
                {
                    var attribute = option.GetCustomAttribute<OptionAttribute>();
                    return string.Equals(args[i], "-" + attribute.ShortName, comparison)
                        || string.Equals(args[i], "--" + attribute.LongName, comparison);
                });
                if (property == null)
                {
                    if (!_settings.IgnoreUnknownArguments)
                        state.Errors.Add(new ParsingError($"Option '{args[i]}' is unknown."));
                    continue;
                }
                if (i + 1 >= args.Length || args[i + 1].StartsWith("-"))
                {
                    state.Errors.Add(new ParsingError($"{Describe(property)} option has no value."));
                    continue;
                }
                property.SetValue(verbOptions, Convert.ChangeType(args[++i], property.PropertyType));
                given.Add(property);
            }
            foreach (var property in properties.Where(option => option.GetCustomAttribute<OptionAttribute>().Required && !given.Contains(option)))
                state.Errors.Add(new ParsingError($"{Describe(property)} required option is missing."));
        }

        private void WriteHelp(object options, MethodInfo helpMethod, string verb)
        {
            if (helpMethod != null && _settings.HelpWriter != null)
                _settings.HelpWriter.WriteLine(helpMethod.Invoke(options, new object[] { verb }));
        }

        internal static string Describe(PropertyInfo property)
        {
            var attribute = property.GetCustomAttribute<OptionAttribute>();
            return $"-{attribute.ShortName}, --{attribute.LongName}";
        }

        public void Dispose()
        {
            _settings.HelpWriter?.Flush();
        }
    }

    internal static class Reflect
    {
        internal static IEnumerable<PropertyInfo> Verbs(object options)
        {
            return options.GetType().GetProperties().Where(property => property.GetCustomAttribute<VerbOptionAttribute>() != null);
        }

        internal static IEnumerable<PropertyInfo> Options(object verbOptions)
        {
            return verbOptions.GetType().GetProperties().Where(property => property.GetCustomAttribute<OptionAttribute>() != null);
        }

        internal static PropertyInfo StateProperty(object options)
        {
            return options.GetType().GetProperties().FirstOrDefault(property => property.GetCustomAttribute<ParserStateAttribute>() != null);
        }
    }
}

namespace CommandLine.Text
{
    /// <summary>
    /// The help text: heading, the lines added before the options, then the verbs or one verb's
    /// options with their help.
    /// </summary>
    public class HelpText
    {
        private readonly List<string> _preOptionsLines = new List<string>();
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        public string Heading { get; set; }

        /// <summary>
        /// Lists every verb when verb is null or unknown, else the verb's options.
        /// </summary>
        public static HelpText AutoBuild(object options, string verb)
        {
            var help = new HelpText();
            var verbProperty = Reflect.Verbs(options)
                .FirstOrDefault(property => property.GetCustomAttribute<VerbOptionAttribute>().LongName == verb);
            if (verbProperty == null)
            {
                foreach (var property in Reflect.Verbs(options))
                {
                    var attribute = property.GetCustomAttribute<VerbOptionAttribute>();
                    help._entries.Add(new KeyValuePair<string, string>(attribute.LongName, attribute.HelpText));
                }
            }
            else
            {
                foreach (var property in Reflect.Options(Activator.CreateInstance(verbProperty.PropertyType)))
                {
                    var attribute = property.GetCustomAttribute<OptionAttribute>();
                    help._entries.Add(new KeyValuePair<string, string>(Parser.Describe(property),
                        (attribute.Required ? "Required. " : string.Empty) + attribute.HelpText));
                }
            }
            return help;
        }

        public void AddPreOptionsLine(string line)
        {
            _preOptionsLines.Add(line);
        }

        /// <summary>
        /// One line per error recorded in the [ParserState] property, indented by indent spaces.
        /// </summary>
        public string RenderParsingErrorsText(object options, int indent)
        {
            var state = Reflect.StateProperty(options)?.GetValue(options) as IParserState;
            if (state == null)
                return string.Empty;
            return string.Join(Environment.NewLine, state.Errors.Select(error => new string(' ', indent) + error.Message));
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(Heading))
                text.AppendLine(Heading);
            foreach (var line in _preOptionsLines)
                text.AppendLine(line);
            text.AppendLine();
            var width = _entries.Count == 0 ? 0 : _entries.Max(entry => entry.Key.Length);
            foreach (var entry in _entries)
                text.AppendLine("  " + entry.Key.PadRight(width) + "    " + entry.Value);
            return text.ToString();
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
