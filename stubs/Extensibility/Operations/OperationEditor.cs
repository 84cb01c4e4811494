// Replacement for the outside Privobex.Extensibility library: the visual editor of an operation call
// in a plan. Its form has one text input for each argument the operation takes (its public
// read/write properties, by [ScriptAlias] or name); the model posted back is those inputs' values
// by argument name, and becomes the operation's statement again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Extensibility.Operations
{
    public sealed class OperationEditor
    {
        private OperationEditor(Type operationType, IOperationEditorContext context)
        {
            this.OperationType = operationType;
            this.Context = context;
            this.ArgumentNames = operationType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Select(p => p.GetCustomAttribute<ScriptAliasAttribute>()?.Alias ?? p.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
        }

        public Type OperationType { get; }
        public IOperationEditorContext Context { get; }
        public IReadOnlyList<string> ArgumentNames { get; }
        /// <summary>The type of the model posted back: the arguments' values by name.</summary>
        public Type ModelType => typeof(Dictionary<string, string>);

        public static OperationEditor FromOperationType(Type operationType, IOperationEditorContext context)
        {
            if (operationType == null)
                throw new ArgumentNullException(nameof(operationType), "The operation could not be loaded.");
            return new OperationEditor(operationType, context);
        }

        /// <summary>The form, filled with the statement's argument values.</summary>
        public ISimpleControl CreateView(ActionStatement statement)
        {
            var form = new Div { Class = "operation-editor" };
            foreach (var name in this.ArgumentNames)
            {
                string value = null;
                statement?.Arguments.TryGetValue(name, out value);
                form.Controls.Add(new SlimFormField(name + ":", new AhTextInput { ID = "arg-" + name, Value = value }));
            }
            return form;
        }

        /// <summary>What the page's script needs to post the form back: the argument names and values.</summary>
        public DpContextInvocation CreateDpContextInvocation(ActionStatement statement)
        {
            var values = this.ArgumentNames.ToDictionary(n => n, n => statement != null && statement.Arguments.TryGetValue(n, out var v) ? v : null, StringComparer.OrdinalIgnoreCase);
            return new DpContextInvocation("operationEditor", new { inputIdPrefix = "arg-", arguments = values });
        }

        /// <summary>The statement that calls the operation with the posted arguments (empty ones left out).</summary>
        public ActionStatement CreateActionStatement(QualifiedName actionName, object model)
        {
            var values = model as IDictionary<string, string> ?? new Dictionary<string, string>();
            var arguments = values.Where(a => !string.IsNullOrEmpty(a.Value) && this.ArgumentNames.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);
            return new ActionStatement(actionName, arguments);
        }
    }
}
