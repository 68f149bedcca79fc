/*
 * Plain description of one API call, consumed by ApiRequestExecutor: a relative path, an HTTP
 * method, named path parameters and a raw body.
 */
using RestSharp;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v5
{
    public class ApiRequest
    {
        public string Url { get; }

        public Method Method { get; }

        public List<KeyValuePair<string, string>> Parameters { get; } = new List<KeyValuePair<string, string>>();

        public string Body { get; set; }

        public ApiRequest(string url, Method method)
        {
            Url = url;
            Method = method;
        }

        /// <summary>
        /// Parameters are appended in call order and duplicates are kept; the executor turns each
        /// one into a URL segment that fills {key} in Url.
        /// </summary>
        public void AddParameter(string key, string value)
        {
            var parameter = new KeyValuePair<string, string>(key, value);
            Parameters.Add(parameter);
        }

        public void SetBody(string body)
        {
            Body = body;
        }
    }
}
