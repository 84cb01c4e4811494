namespace Privobex.BuildMaster.Applications
{
    /// <summary>Where an application's build artifacts are kept.</summary>
    public enum ArtifactStorageMode
    {
        FileSystem,
        AssetDirectory,
        Disabled,

        None = Disabled,
        /// <summary>The names the administration pages use.</summary>
        File = FileSystem,
        ProGetAssetDirectory = AssetDirectory
    }
}
