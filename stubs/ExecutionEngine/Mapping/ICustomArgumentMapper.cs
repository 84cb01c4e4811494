// Stand-in for the OtterScript execution engine (outside library): an operation that maps its
// arguments itself instead of by property. See README.md "Stand-ins".
namespace Privobex.ExecutionEngine.Mapping
{
    public interface ICustomArgumentMapper
    {
    }
}
