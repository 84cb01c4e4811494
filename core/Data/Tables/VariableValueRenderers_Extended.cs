namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>How the values of a variable name are shown, for the application or group if one is set.</summary>
    public sealed class VariableValueRenderers_Extended
    {
        public int VariableValueRenderer_Id { get; set; }
        public string Variable_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Render_Text { get; set; }
    }
}
