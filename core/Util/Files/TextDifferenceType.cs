namespace Privobex.BuildMaster.Util.Files
{
    public enum TextDifferenceType
    {
        Unchanged,
        /// <summary>Text only the first (old) text has.</summary>
        Delete,
        Removed = Delete,
        /// <summary>Text only the second (new) text has.</summary>
        Insert,
        Added = Insert
    }
}
