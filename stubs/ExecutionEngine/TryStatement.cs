// Stand-in for the OtterScript execution engine (outside library), see Statements.cs: try { } catch { }
// (the plan editor names the statement type; this engine's parser does not make it).
namespace Privobex.ExecutionEngine
{
    public sealed class TryStatement : Statement
    {
        public TryStatement(ScopedStatementBlock tryBlock, ScopedStatementBlock catchBlock = null)
        {
            this.TryBlock = tryBlock ?? new ScopedStatementBlock();
            this.CatchBlock = catchBlock ?? new ScopedStatementBlock();
        }

        public ScopedStatementBlock TryBlock { get; }
        public ScopedStatementBlock CatchBlock { get; }
    }
}
