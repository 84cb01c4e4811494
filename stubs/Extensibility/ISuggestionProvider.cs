// Replacement for the outside Privobex.Extensibility library: a source of suggested values for a
// property or variable, given the component's configuration.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.Extensibility
{
    public interface ISuggestionProvider
    {
        Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config);
    }
}
