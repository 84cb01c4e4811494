/*
 * Names the statement kinds that the plan editor passes around as strings, and answers which
 * statements open a nested block. One IsBlock overload tests runtime statement classes and the
 * other tests these editor names.
 */
using System;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.PlanEditor
{
    public static class TsStatementType
    {
        /// <summary>
        /// Each value comes from nameof, so it equals its own field name; for example,
        /// ActionStatement holds "ActionStatement".
        /// </summary>
        public const string ActionStatement = nameof(ActionStatement);
        public const string AssignVariableStatement = nameof(AssignVariableStatement);
        public const string AwaitStatement = nameof(AwaitStatement);
        public const string CallTemplateStatement = nameof(CallTemplateStatement);
        public const string ErrorStatement = nameof(ErrorStatement);
        public const string FailStatement = nameof(FailStatement);
        public const string ConflatedIterationStatement = nameof(ConflatedIterationStatement);
        public const string PredicateStatement = nameof(PredicateStatement);
        public const string ThrowStatement = nameof(ThrowStatement);
        public const string TryStatement = nameof(TryStatement);
        public const string WarnStatement = nameof(WarnStatement);
        public const string NormalStatement = nameof(NormalStatement);
        public const string LogStatement = nameof(LogStatement);
        public const string ConflatedBlockStatement = nameof(ConflatedBlockStatement);
        public const string NamedTemplate = nameof(NamedTemplate);

        /// <summary>
        /// A null statement gives a null type, which matches none of the block classes, so the
        /// result is false.
        /// </summary>
        public static bool IsTsBlock(this Statement statement)
        {
            return IsBlock(statement?.GetType());
        }
        /// <summary>
        /// Uses exact type equality, so a subclass of a listed statement class is not counted as a
        /// block.
        /// </summary>
        public static bool IsBlock(Type type)
        {
            return
                type == typeof(SetContextStatement)
                || type == typeof(ExecutionDirectiveStatement)
                || type == typeof(AnonymousBlockStatement)
                || type == typeof(PredicateStatement)
                || type == typeof(TryStatement)
                || type == typeof(IterationBlockStatement)
                || type == typeof(ContextIterationStatement);
        }

        /// <summary>
        /// Only four of the names count as blocks, and they are matched by case-sensitive string
        /// equality.
        /// </summary>
        public static bool IsBlock(string tsTypeName)
        {
            return
                tsTypeName == ConflatedIterationStatement
                || tsTypeName == PredicateStatement
                || tsTypeName == TryStatement
                || tsTypeName == ConflatedBlockStatement;
        }
    }
}
