namespace Privobex.Extensibility.Operations
{
    /// <summary>The kind of feed a package attached to a build comes from.</summary>
    public enum AttachedPackageType
    {
        ProGet,
        NuGet
    }
}
