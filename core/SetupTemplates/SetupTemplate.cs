using Privobex.Serialization;

namespace Privobex.BuildMaster.SetupTemplates
{
    /// <summary>
    /// A setup template: the quick settings an application can be set up with, stored as persisted
    /// object XML in SetupTemplate_Configuration.
    /// </summary>
    public sealed class SetupTemplate
    {
        public string Title { get; set; }

        /// <summary>The template stored in the row; null when it has none or it can't be read.</summary>
        public static SetupTemplate TryCreate(Data.Tables.SetupTemplates data)
        {
            if (data == null)
                return null;
            return Persistence.TryDeserializeFromPersistedObjectXml(data.SetupTemplate_Configuration, out SetupTemplate template) ? template : null;
        }
    }
}
