/*
 * Feeds script text to Compiler.Compile and checks the ScriptProcessorOutput it returns. Text with
 * an unclosed quote must give exactly one Error-level entry and a null Script. A for server block
 * must parse into one ContextIterationStatement whose body keeps its log and action statements in
 * order.
 */
using System.IO;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// The parsing rules of the OtterScript stand-in that executions rely on: a plan that does not
    /// compile gives errors and no script; a server list runs the block once per server.
    /// </summary>
    public sealed class ExecutionEngineTests
    {
        /// <summary>
        /// The text is encoded as UTF-8 into a MemoryStream because Compile takes a stream, not a
        /// string.
        /// </summary>
        private static ScriptProcessorOutput Compile(string text) => Compiler.Compile(new MemoryStream(Encoding.UTF8.GetBytes(text)));

        [Fact]
        public void SyntaxErrorGivesErrorsAndNoScript()
        {
            // The first line is valid and the second opens a quote it never closes, so exactly one
            // error is expected and its text must mention the quote.
            var output = Compile("Log-Information \"hello\";\nLog-Information \"unterminated;\n");

            Assert.Null(output.Script);
            var error = Assert.Single(output.Errors);
            Assert.Equal(ScriptErrorLevel.Error, error.Level);
            Assert.Contains("quote", error.ToString());
        }

        [Fact]
        public void ForServerListParsesToContextIteration()
        {
            var output = Compile("for server @(web1, web2)\n{\n    Log-Information \"on $ServerName\";\n    Deploy-Files From: a, To: b;\n}\n");

            Assert.Empty(output.Errors);
            var loop = Assert.IsType<ContextIterationStatement>(Assert.Single(output.Script.Statements));
            Assert.Equal("server", loop.ContextType);
            // Source keeps the server list exactly as written, with the @, parentheses and
            // spacing, rather than as separate names.
            Assert.Equal("@(web1, web2)", loop.Source);
            Assert.IsType<LogStatement>(loop.Body.Statements[0]);
            var action = Assert.IsType<ActionStatement>(loop.Body.Statements[1]);
            Assert.Equal("Deploy-Files", action.ActionName.Name);
            // The keys are sorted so the check holds whatever order Arguments enumerates them in.
            Assert.Equal(new[] { "From", "To" }, action.Arguments.Keys.OrderBy(k => k).ToArray());
        }
    }
}
