/*
 * Two JsonConverter variants that share IgnoreUnexpectedArraysConverterBase for the reading work
 * and differ only in which target types they claim through CanConvert. The generic one applies to
 * T and anything assignable to it. The non-generic one applies to every type its resolver treats
 * as a JSON object; ConvertResponseStringToObject registers it for all response parsing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;

namespace ShopwareConnector.ShopwareApi.v6
{
    public class IgnoreUnexpectedArraysConverter<T> : IgnoreUnexpectedArraysConverterBase
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }
    }

    public class IgnoreUnexpectedArraysConverter : IgnoreUnexpectedArraysConverterBase
    {
        private readonly IContractResolver resolver;

        public IgnoreUnexpectedArraysConverter(IContractResolver resolver)
        {
            this.resolver = resolver ?? throw new ArgumentNullException();
        }

        public override bool CanConvert(Type objectType)
        {
            // Primitives and strings are excluded before contract resolution, so plain values
            // never go through the converter.
            if (objectType.IsPrimitive || objectType == typeof(string))
                return false;
            return resolver.ResolveContract(objectType) is JsonObjectContract;
        }
    }
}
