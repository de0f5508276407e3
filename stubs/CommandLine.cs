// Stand-in for the CommandLineParser package, 1.9 API. The registry serves only 2.x, whose API differs, so
// this file carries the members AppStarter and AppOptions call, written from those callers: --name value sets
// a string property, --flag a bool one, --help writes the [HelpOption] text; errors go to the [ParserState]
// property and the help with those errors to standard error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    /// <summary>
    /// Parser and HelpText find the options through the same reflection lookups. ParseArguments
    /// sets a fresh ParserState on the options before it reads any token, so a help method that
    /// calls AutoBuild with DefaultParsingErrorsHandler reads those errors back through the same
    /// [ParserState] property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParserStateAttribute : Attribute { }

    public interface IParserState
    {
        IList<string> Errors { get; }
    }

    internal sealed class ParserState : IParserState
    {
        public IList<string> Errors { get; } = new List<string>();
    }

    public class Parser
    {
        public static Parser Default { get; } = new Parser();

        public bool ParseArguments(string[] args, object options)
        {
            var type = options.GetType();
            var help = type.GetMethods().FirstOrDefault(m => m.IsDefined(typeof(HelpOptionAttribute)));
            var state = new ParserState();
            StateProperty(options)?.SetValue(options, state);

            var tokens = args.Select(arg => arg.Trim()).Where(arg => arg.Length > 0).ToList();
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token == "--help" && help != null)
                {
                    Console.Error.WriteLine(help.Invoke(options, null));
                    return false;
                }

                var option = token.StartsWith("--") ? OptionProperties(options).FirstOrDefault(p => p.Key.LongName == token.Substring(2)).Value : null;
                if (option == null)
                    state.Errors.Add("unknown option: " + token);
                else if (option.PropertyType == typeof(bool))
                    option.SetValue(options, true);
                else if (i + 1 < tokens.Count && !tokens[i + 1].StartsWith("--"))
                    option.SetValue(options, tokens[++i]);
                else
                    state.Errors.Add("missing value: " + token);
            }

            if (state.Errors.Count == 0)
                return true;
            if (help != null)
                Console.Error.WriteLine(help.Invoke(options, null));
            return false;
        }

        internal static PropertyInfo StateProperty(object options)
        {
            return options.GetType().GetProperties().FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)));
        }

        internal static IEnumerable<KeyValuePair<OptionAttribute, PropertyInfo>> OptionProperties(object options)
        {
            return options.GetType().GetProperties()
                .Where(p => p.IsDefined(typeof(OptionAttribute)))
                .Select(p => new KeyValuePair<OptionAttribute, PropertyInfo>(p.GetCustomAttribute<OptionAttribute>(), p));
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly StringBuilder text = new StringBuilder();

        public static HelpText AutoBuild(object options, Action<HelpText> onError, bool verbsIndex)
        {
            var help = new HelpText();
            help.text.AppendLine("Usage:");
            foreach (var option in Parser.OptionProperties(options))
                help.text.AppendLine("  --" + option.Key.LongName + "\t" + option.Key.HelpText);
            onError?.Invoke(help);
            return help;
        }

        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            var state = Parser.StateProperty(options)?.GetValue(options) as IParserState;
            if (state == null || state.Errors.Count == 0)
                return;
            current.text.AppendLine("Errors:");
            foreach (var error in state.Errors)
                current.text.AppendLine("  " + error);
        }

        public override string ToString() => text.ToString();

        public static implicit operator string(HelpText help) => help.ToString();
    }
}
