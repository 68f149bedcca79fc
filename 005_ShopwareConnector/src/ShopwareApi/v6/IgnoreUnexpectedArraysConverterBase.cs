using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace ShopwareConnector.ShopwareApi.v6
{
    /// <summary>
    /// Reads JSON objects member by member. Shopware sends an empty array where an empty object
    /// is expected (e.g. "customFields": []); such an array is skipped and read as null.
    /// </summary>
    public abstract class IgnoreUnexpectedArraysConverterBase : JsonConverter
    {
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType == JsonToken.StartArray)
            {
                reader.Skip();
                return null;
            }

            // Populate fills the members without asking the converters for the object itself, so
            // only the nested objects come back here.
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(objectType);
            existingValue = existingValue ?? contract.DefaultCreator();
            serializer.Populate(reader, existingValue);
            return existingValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
