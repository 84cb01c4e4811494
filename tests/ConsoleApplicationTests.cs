/*
 * Tests ConsoleApplication.Run against the nested Commands class. The tests cover dispatch by
 * command name, binding of positional, aliased and flag arguments, and the messages and exit codes
 * for unknown commands, bad values and missing required values. Run swaps Console.Out and
 * Console.Error for string writers, restores them in a finally block, and hands back the captured
 * text through out parameters.
 */
using System;
using System.ComponentModel;
using System.IO;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public class ConsoleApplicationTests
    {
        public enum Color { Red, Blue }

        public static class Commands
        {
            /// <summary>
            /// Go stores its bound arguments in these static fields so that tests can inspect them
            /// afterwards. Being static, they are shared by every test in the class.
            /// </summary>
            public static Color LastColor;
            public static int LastCount;
            public static bool LastVerbose;

            [ConsoleCommand("go")]
            [Description("Goes somewhere.")]
            public static int Go([PositionalArgument] Color color = Color.Red, [ConsoleAlias("n")] int count = 1, [ConsoleAlias("v")] bool verbose = false)
            {
                LastColor = color;
                LastCount = count;
                LastVerbose = verbose;
                // The value 7 becomes the exit code, which shows that the command itself ran.
                return 7;
            }

            [ConsoleCommand("need")]
            public static void Need([RequiredValue] string name)
            {
            }
        }

        private static int Run(out string output, out string error, params string[] args)
        {
            var oldOut = Console.Out;
            var oldError = Console.Error;
            var outWriter = new StringWriter();
            var errorWriter = new StringWriter();
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                // Commands is the type passed in, so only its two commands are known and usage
                // lists them.
                return ConsoleApplication.Run(typeof(Commands), args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                // The text is read inside finally, so the output is captured and the console
                // restored even when Run throws.
                output = outWriter.ToString();
                error = errorWriter.ToString();
            }
        }

        [Fact]
        public void UnknownCommandPrintsUsageAndFails()
        {
            var exitCode = Run(out var output, out var error, "nosuch");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Unknown command: nosuch", error);
            // Usage goes to standard output and lists each command with its description and
            // options, such as --count, -n.
            Assert.Contains("go", output);
            Assert.Contains("Goes somewhere.", output);
            Assert.Contains("--count, -n", output);
        }

        [Fact]
        public void BadEnumValueFailsWithArgumentMessage()
        {
            var exitCode = Run(out _, out var error, "go", "purple");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Invalid value for color: Could not convert \"purple\" to a valid Color", error);
        }

        [Fact]
        public void PositionalAliasAndFlagAreBound()
        {
            // Both GO and --N=3 are bound despite their case, with count set through its alias n.
            // The bare -v sets the flag, and blue binds positionally to color.
            var exitCode = Run(out _, out var error, "GO", "blue", "--N=3", "-v");

            Assert.Equal(7, exitCode);
            Assert.Equal("", error);
            Assert.Equal(Color.Blue, Commands.LastColor);
            Assert.Equal(3, Commands.LastCount);
            Assert.True(Commands.LastVerbose);
        }

        [Fact]
        public void MissingRequiredValueFails()
        {
            var exitCode = Run(out _, out var error, "need");

            Assert.NotEqual(0, exitCode);
            // The command has no parameter defaults, so leaving out name must fail with this
            // message.
            Assert.Contains("Missing required value for name.", error);
        }
    }
}
