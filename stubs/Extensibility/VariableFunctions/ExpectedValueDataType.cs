namespace Privobex.Extensibility.VariableFunctions
{
    /// <summary>The kind of value a variable is expected to hold.</summary>
    public enum ExpectedValueDataType
    {
        Any,
        Integer,
        Boolean,
        Byte
    }
}
