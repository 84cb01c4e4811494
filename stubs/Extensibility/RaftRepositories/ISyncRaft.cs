// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using System.Threading.Tasks;

namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// A raft that mirrors an outside source and is brought up to date on demand.
    /// </summary>
    public interface ISyncRaft
    {
        Task SynchronizeAsync(object context);
    }
}
