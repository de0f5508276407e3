using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace java_launcher_wpf
{
    /// <summary>
    /// Builds the ProcessStartInfo of an executable and its arguments, quoted the Windows way.
    /// </summary>
    public class ProcessStarter
    {
        private readonly string executable;
        private readonly List<string> arguments = new List<string>();

        /// <summary>
        /// Starts the process through the "runas" verb.
        /// </summary>
        public bool AsAdmin { get; set; }

        public ProcessStarter(string executable)
        {
            this.executable = executable;
        }

        public void AddArgument(string argument) => arguments.Add(Quote(argument));

        public void AddArgument(string name, string value)
        {
            AddArgument(name);
            AddArgument(value);
        }

        /// <summary>
        /// One argument, name=value.
        /// </summary>
        public void AddJvmArgument(string name, string value) => AddArgument(name + "=" + value);

        /// <summary>
        /// Added as it is, never quoted.
        /// </summary>
        public void AppendPlainArgument(string argument) => arguments.Add(argument);

        public ProcessStartInfo Build()
        {
            var startInfo = new ProcessStartInfo(executable, string.Join(" ", arguments));
            if (AsAdmin)
                startInfo.Verb = "runas";
            return startInfo;
        }

        /// <summary>
        /// Quotes an argument that is empty or holds a space or a quote: backslashes before a quote, or
        /// before the closing quote, are doubled and the quote itself is escaped.
        /// </summary>
        private static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;

            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
