using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.PlanEditor
{
    /// <summary>
    /// A plan statement as the plan editor's script sends and receives it (JSON). The visual editor
    /// edits operation calls, so an operation call (<see cref="ActionStatement"/>) is the
    /// statement it turns into a plan statement and back (type name as in TsStatementType).
    /// </summary>
    public sealed class TsStatement
    {
        public string Type { get; set; } = nameof(ActionStatement);
        public string ActionName { get; set; }
        public Dictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> PositionalArguments { get; set; } = new List<string>();

        /// <exception cref="NotSupportedException">The statement is not an operation call.</exception>
        public Statement ToStatement()
        {
            if (this.Type != nameof(ActionStatement))
                throw new NotSupportedException("Only operation calls can be edited in visual mode; this statement is a " + this.Type + ".");
            return new ActionStatement(this.ActionName, this.Arguments, this.PositionalArguments);
        }

        /// <exception cref="NotSupportedException">The statement is not an operation call.</exception>
        public static TsStatement FromStatement(Statement statement)
        {
            if (!(statement is ActionStatement action))
                throw new NotSupportedException("Only operation calls can be edited in visual mode.");
            return new TsStatement
            {
                Type = nameof(ActionStatement),
                ActionName = action.ActionName.ToString(),
                Arguments = action.Arguments.ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase),
                PositionalArguments = action.PositionalArguments.ToList()
            };
        }
    }
}
