// Stand-in for the outside Privobex.Extensibility.Operations library: the base class of operations
// that the stand-in OtterScript executer (Privobex.ExecutionEngine.Executer.ExecuterThread) runs, and
// their descriptions. See README.md "Stand-ins".
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Extensibility.Operations
{
    public abstract class Operation
    {
        /// <summary>
        /// Runs the operation. Log an error through context.Log, or throw
        /// <see cref="ExecutionFailureException"/>, to fail it.
        /// </summary>
        public abstract Task ExecuteAsync(OperationExecutionContext context);

        /// <summary>
        /// Progress while running, shown in the execution's status; null when there is none.
        /// </summary>
        public virtual OperationProgress GetProgress() => null;

        /// <summary>
        /// Describes a call of this operation; by default its name, first positional argument and
        /// named arguments.
        /// </summary>
        protected virtual ExtendedRichDescription GetDescription(ActionStatement action)
        {
            var name = this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? action.ActionName.Name;
            return DescribeCall(name, action);
        }

        /// <summary>
        /// Describes a call of the operation type (as ExtensionsManager.TryGetOperation returns it); with
        /// no type, or one that can't be made, the statement itself is described.
        /// </summary>
        public static ExtendedRichDescription GetDescription(Type operationType, ActionStatement action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (operationType != null && typeof(Operation).IsAssignableFrom(operationType) && !operationType.IsAbstract && operationType.GetConstructor(Type.EmptyTypes) != null)
                return ((Operation)Activator.CreateInstance(operationType)).GetDescription(action);

            return DescribeCall(action.ActionName.Name, action);
        }

        private static ExtendedRichDescription DescribeCall(string name, ActionStatement action)
        {
            var shortDescription = action.PositionalArguments.Count > 0
                ? new RichDescription(name, " ", new Hilite(action.PositionalArguments[0]))
                : new RichDescription(name);

            if (action.Arguments.Count == 0)
                return new ExtendedRichDescription(shortDescription);

            var parts = action.Arguments.SelectMany((a, i) => new object[] { i > 0 ? ", " : null, a.Key + ": ", new Hilite(a.Value) }).ToArray();
            return new ExtendedRichDescription(shortDescription, new RichDescription(parts));
        }
    }
}
