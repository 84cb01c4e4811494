// Stand-in for the OtterScript execution engine (outside library): a module (named template),
// written module Name<$a, $b = default, out $c> { ... }. See README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    public sealed class NamedTemplate
    {
        public NamedTemplate(string name, IEnumerable<TemplateArgumentInfo> parameters, ScopedStatementBlock body)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            var list = (parameters ?? Enumerable.Empty<TemplateArgumentInfo>()).ToList();
            this.ParameterList = list.AsReadOnly();
            this.Parameters = list.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            this.Body = body ?? new ScopedStatementBlock();
        }

        public string Name { get; }
        /// <summary>The parameters by name (their order is kept in <see cref="ParameterList"/>).</summary>
        public IReadOnlyDictionary<string, TemplateArgumentInfo> Parameters { get; }
        public IReadOnlyList<TemplateArgumentInfo> ParameterList { get; }
        public ScopedStatementBlock Body { get; }

        public void Write(ScriptWriter writer) => writer.WriteTemplate(this);
    }
}
