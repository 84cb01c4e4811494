/*
 * Turns a command line into a call of one static method: the first bare word picks a
 * [ConsoleCommand] method of the given type, and the remaining arguments fill its parameters or
 * the type's static [ConsoleOption] properties. Run parses every argument with ProcessArgument,
 * finds the command, then Bind assigns positional words and named options to
 * ParameterConsoleOption and GlobalConsoleOption wrappers. Each parameter wrapper holds its value
 * until the method is invoked with their CurrentValue in parameter order. Usage text goes to
 * standard output and argument errors to standard error, each error ending with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Privobex.Consolation
{
    /// <summary>
    /// Runs the command named on the command line: a static method of the given type marked with
    /// <see cref="ConsoleCommandAttribute"/>, its parameters filled from the remaining arguments.
    /// </summary>
    public static class ConsoleApplication
    {
        /// <summary>
        /// Runs the command named by the first bare word of <paramref name="args"/> and returns the
        /// exit code: the command's int result, 0 for a void command, and -1 for a missing or
        /// unknown command or an argument error.
        /// </summary>
        public static int Run(Type type, string[] args)
        {
            // Commands may be private or internal as long as they are static and marked on the
            // method itself, since IsDefined is asked not to look at inherited attributes.
            var commands = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.IsDefined(typeof(ConsoleCommandAttribute), false))
                .ToList();
            // Static properties marked [ConsoleOption] are options of every command.
            var globalProperties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(p => p.IsDefined(typeof(ConsoleOptionAttribute), false))
                .ToList();

            // A null args array is treated as empty, which leads to the usage text and -1.
            var arguments = (args ?? new string[0]).Select(ProcessArgument).ToList();
            // The command need not come first: in "-v build x" the bare word "build" is the
            // command and "x" stays for a positional parameter.
            var commandArgument = arguments.FirstOrDefault(a => !a.IsOption);
            if (commandArgument == null)
            {
                WriteUsage(type, commands, globalProperties);
                return -1;
            }

            // A command is matched ignoring case, against its attribute's Name or else the method
            // name.
            var command = commands.FirstOrDefault(m => string.Equals(GetCommandName(m), commandArgument.RawValue, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                Console.Error.WriteLine("Unknown command: {0}", commandArgument.RawValue);
                WriteUsage(type, commands, globalProperties);
                return -1;
            }

            // The command word is taken out so Bind does not treat it as a positional value.
            arguments.Remove(commandArgument);
            var options = command.GetParameters().Select(p => new ParameterConsoleOption(p)).ToList();
            try
            {
                // Command parameters and global properties are bound in one pass; any
                // ConsoleArgumentException stops the run before the method is invoked.
                Bind(arguments, options, globalProperties.Select(p => (ConsoleOption)new GlobalConsoleOption(p)).ToList());
            }
            catch (ConsoleArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return -1;
            }

            object result;
            try
            {
                // Unset parameters pass their default, so each parameter has a value in the array
                // even when no argument named it.
                result = command.Invoke(null, options.Select(o => o.CurrentValue).ToArray());
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                if (ex.InnerException is ConsoleArgumentException)
                {
                    Console.Error.WriteLine(ex.InnerException.Message);
                    return -1;
                }

                // The command's own exception is rethrown with its original stack trace instead of
                // the reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Not reached after Throw, but it lets the compiler see that result is assigned on
                // every path.
                throw;
            }

            return result is int exitCode ? exitCode : 0;
        }

        private static ProcessedArgument ProcessArgument(string arg)
        {
            // "-s", "--flag", "--name=value"; anything else is a bare word.
            var name = arg.StartsWith("--") ? arg.Substring(2) : arg.StartsWith("-") ? arg.Substring(1) : null;
            if (string.IsNullOrEmpty(name))
                return new ProcessedArgument { RawValue = arg };

            int equals = name.IndexOf('=');
            if (equals < 0)
                return new ProcessedArgument { Name = name, IsOption = true, EnableDisable = true, RawValue = arg };

            // The value starts after the first '=', so "--name=a=b" gives name "name" and value
            // "a=b"; EnableDisable stays null, which tells Bind that a value was written.
            return new ProcessedArgument { Name = name.Substring(0, equals), IsOption = true, OptionValue = name.Substring(equals + 1), RawValue = arg };
        }

        private static void Bind(List<ProcessedArgument> arguments, List<ParameterConsoleOption> options, List<ConsoleOption> globalOptions)
        {
            // Bare words fill positional parameters in the method's parameter order; a word beyond
            // them is an error.
            var positional = new Queue<ParameterConsoleOption>(options.Where(o => o.IsPositional));
            foreach (var arg in arguments)
            {
                if (!arg.IsOption)
                {
                    if (positional.Count == 0)
                        throw new ConsoleArgumentException($"Unexpected argument: {arg.RawValue}");
                    positional.Dequeue().SetValue(arg.RawValue);
                    continue;
                }

                // Command parameters are searched before global options, so a parameter shadows a
                // global option of the same name; names match ignoring case, and aliases are
                // checked with Aliases.Contains.
                var option = FindOption(options, arg.Name) ?? FindOption(globalOptions, arg.Name);
                if (option == null)
                    throw new ConsoleArgumentException($"Unknown option: {arg.RawValue}");

                // "--flag=false" goes through SetValue and is parsed, while a bare "--flag" always
                // sets the flag to true; a repeated option keeps its last value.
                if (arg.EnableDisable == null)
                    option.SetValue(arg.OptionValue);
                else if (option.IsFlag)
                    option.SetFlag(arg.EnableDisable.Value);
                else
                    throw new ConsoleArgumentException($"Missing value for {option.Name}.");
            }

            // Only command parameters are checked, so a global option is never required here.
            var missing = options.FirstOrDefault(o => o.IsRequired && !o.IsSet);
            if (missing != null)
                throw new ConsoleArgumentException($"Missing required value for {missing.Name}.");
        }

        private static ConsoleOption FindOption(IEnumerable<ConsoleOption> options, string name)
        {
            return options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) || o.Aliases.Contains(name));
        }

        private static string GetCommandName(MethodInfo method)
        {
            // Only methods found through IsDefined reach this, so the attribute is present.
            return method.GetCustomAttribute<ConsoleCommandAttribute>().Name ?? method.Name;
        }

        private static void WriteUsage(Type type, List<MethodInfo> commands, List<PropertyInfo> globalProperties)
        {
            // The assembly name stands for the program name.
            Console.WriteLine("Usage: {0} <command> [options]", type.Assembly.GetName().Name);
            Console.WriteLine();
            Console.WriteLine("Commands:");
            foreach (var command in commands)
            {
                Console.WriteLine();
                Console.WriteLine("  {0}", GetCommandName(command));
                var description = command.GetCustomAttribute<DescriptionAttribute>()?.Description;
                if (!string.IsNullOrEmpty(description))
                    Console.WriteLine("    {0}", description);
                foreach (var parameter in command.GetParameters())
                    WriteOption(parameter, new ParameterConsoleOption(parameter));
            }

            if (globalProperties.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Global options:");
                foreach (var property in globalProperties)
                    WriteOption(property, new GlobalConsoleOption(property));
            }
        }

        private static void WriteOption(ICustomAttributeProvider source, ConsoleOption option)
        {
            // Options marked [Browsable(false)] are accepted but not listed.
            var browsable = source.GetCustomAttributes(typeof(BrowsableAttribute), true).Cast<BrowsableAttribute>().FirstOrDefault();
            if (browsable != null && !browsable.Browsable)
                return;

            // A one-letter name gets "-" and a longer one "--", so option "verbose" with alias "v"
            // is listed as "--verbose, -v".
            var names = new[] { option.Name }.Concat(option.Aliases).Select(n => (n.Length == 1 ? "-" : "--") + n);
            Console.WriteLine("      {0}{1}", string.Join(", ", names), string.IsNullOrEmpty(option.Description) ? "" : "  " + option.Description);
        }
    }
}
