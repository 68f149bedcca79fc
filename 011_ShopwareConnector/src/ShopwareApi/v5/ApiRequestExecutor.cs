using Newtonsoft.Json;
using RestSharp;

namespace ShopwareConnector.ShopwareApi.v5
{
    public class ApiRequestExecutor
    {
        /// <summary>
        /// Returns null when the transport fails, that is, when ErrorException is set, or when the
        /// content that arrived cannot be read as JSON. Otherwise it deserializes that content, so
        /// callers must check both for null and for success.
        /// </summary>
        public ApiResponse<TResponse> Execute<TResponse>(IRestClient client, ApiRequest apiRequest)
        {
            var request = new RestRequest(apiRequest.Url, apiRequest.Method)
            {
                RequestFormat = DataFormat.Json
            };

            if (apiRequest.Parameters != null)
            {
                foreach (var item in apiRequest.Parameters)
                {
                    // Pairs only replace {key} placeholders in the path. They are never sent as
                    // query parameters here.
                    request.AddUrlSegment(item.Key, item.Value);
                }
            }
            // The body is attached even when it is null.
            request.AddParameter("application/json; charset=utf-8", apiRequest.Body, ParameterType.RequestBody);

            var response = client.Execute(request);
            if (response.ErrorException == null)
            {
                string responseString = response.Content;
                try
                {
                    return ConvertResponseStringToObject<TResponse>(responseString);
                }
                catch (JsonException)
                {
                    return null;
                }
            }

            return null;
        }

        private ApiResponse<A> ConvertResponseStringToObject<A>(string responseString)
        {
            return JsonConvert.DeserializeObject<ApiResponse<A>>(responseString, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }
}
