namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>What an import does when an application of the package's name already exists.</summary>
    public enum OverwriteBehavior
    {
        /// <summary>Stop: the existing application is not touched.</summary>
        Default,
        /// <summary>Import under a new, unused name.</summary>
        Rename,
        /// <summary>Add the package's configuration to the existing application.</summary>
        Merge,
        /// <summary>Replace the existing application.</summary>
        Overwrite,

        DoNotOverwrite = Default
    }
}
