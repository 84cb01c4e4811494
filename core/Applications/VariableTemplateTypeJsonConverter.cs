using System;
using Newtonsoft.Json;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>
    /// Writes a basic variable type as its name ("Text", "List", "Checkbox") and any other type as its
    /// persisted object XML; reads both back (the basic types as their single instances).
    /// </summary>
    public sealed class VariableTemplateTypeJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(VariableTemplateType).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var type = (VariableTemplateType)value;
            if (type == null)
                writer.WriteNull();
            else if (type.IsBasicType)
                writer.WriteValue(type.GetDescription().ToString());
            else
                writer.WriteValue(Persistence.SerializeToPersistedObjectXml(type));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType != JsonToken.String)
                throw new JsonSerializationException("A variable type must be a string.");

            var text = (string)reader.Value;
            return VariableTemplateType.GetBasicType(text)
                ?? (text.TrimStart().StartsWith("<") ? Persistence.DeserializeFromPersistedObjectXml<VariableTemplateType>(text, true) : null)
                ?? throw new JsonSerializationException($"\"{text}\" is not a variable type.");
        }
    }
}
