/*
 * Parses launcher options into AppOptions with the CommandLine parser and checks how they are
 * passed on to a ProcessStarter as one quoted argument string. It also checks that unknown
 * options, missing values and --help fail the parse.
 */
using CommandLine;
using java_launcher_wpf;
using Xunit;

namespace tests
{
    public class OptionsTests
    {
        [Fact]
        public void PbargsTokensAndArgumentsAreParsedAndHandedToTheStarter()
        {
            var options = new AppOptions();
            // Split(' ') yields empty tokens and a trailing "\r\n", which the parser drops after
            // trimming. Both calls fill the same options object.
            Assert.True(Parser.Default.ParseArguments("--jre win64  --skipUpdate\r\n".Split(' '), options));
            Assert.True(Parser.Default.ParseArguments(new[] { "--jreDir", @"C:\My JREs\", "--debug" }, options));

            var starter = new ProcessStarter("launcher.exe");
            options.PassArgumentsToStarter(starter);
            starter.AddArgument("--sourceExe", "say \"hi\".exe");

            var startInfo = starter.Build();
            Assert.Equal("launcher.exe", startInfo.FileName);
            // The order is jreDir, jre, debug, skipUpdate and then sourceExe. A trailing backslash
            // is doubled before its closing quote, and inner quotes become \".
            Assert.Equal(@"--jreDir ""C:\My JREs\\"" --jre win64 --debug --skipUpdate --sourceExe ""say \""hi\"".exe""", startInfo.Arguments);
        }

        [Fact]
        public void UnknownOptionMissingValueAndHelpFailTheParse()
        {
            var options = new AppOptions();
            Assert.False(Parser.Default.ParseArguments(new[] { "--jreDirectory", "x" }, options));
            // Two errors: the unknown --jreDirectory, and then "x", which is not an option either.
            Assert.Equal(2, options.LastParserState.Errors.Count);

            Assert.False(Parser.Default.ParseArguments(new[] { "--jre" }, options));
            Assert.Null(options.Jre);
            // The usage text carries the errors of the last parse.
            Assert.Contains("missing value: --jre", options.GetUsage());

            Assert.False(Parser.Default.ParseArguments(new[] { "--help" }, options));
        }
    }
}
