/*
 * Generic CRUD client for one admin API path, used as the base of each resource class. Get,
 * GetAll, Search, Add, Update and Delete build a relative path from resourceUrl and send it
 * through Execute. Execute attaches the bearer token from ApiClient.Token and sends the request on
 * ApiClient.RestClient. Responses are parsed into BaseSingleResponse or BaseArrayResponse, and a
 * non-empty errors list is turned into an exception whose message lists each error. Each method
 * logs a warning with its own name before rethrowing, so a failure in Execute is logged by Execute
 * and again by the calling method.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware;
using brideTor;

namespace ShopwareConnector.ShopwareApi.v6.Resources
{
	public abstract class BaseResource<TModel>
	{
        /// <summary>
        /// Relative path set by each subclass constructor, for example "category". It is resolved
        /// against the base address of ApiClient.RestClient, so it must not begin with the api
        /// root.
        /// </summary>
        protected string resourceUrl;
        protected ApiClient Client
        {
            get; set;
        }

        public BaseResource(ApiClient client)
        {
            Client = client;
        }

        /// <summary>
        /// A blank id requests the bare collection path. Otherwise the id is appended, for example
        /// "category" and "42" give "category/42". A non-null jsonBody is sent even with GET. The
        /// result is the data member of the single-entity envelope.
        /// </summary>
        public TModel Get(string id, string jsonBody = null)
        {
            try
            {
                string resourceUrl = this.resourceUrl;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    resourceUrl += "/" + id;
                }
                var result = Execute(resourceUrl, Method.GET, jsonBody);
                var obj = ConvertResponseStringToObject<BaseSingleResponse<TModel>>(result);
                if (obj != null)
                {
                    // Every error in the list is appended with code, status, title and detail. The
                    // exception thrown here is caught by this method's own catch, logged, and
                    // rethrown to the caller.
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        string fehlerMessage = "Beim Versuch, einen Get API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail;
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
                return obj.data;
            }
            catch (Exception ex)
            {
                // Logs with a "Get():" prefix and rethrows. Errors from Execute are therefore
                // logged twice and errors from the envelope once.
                SimpleLog.Warning("Get(): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// alternativeUrl replaces resourceUrl entirely instead of being appended. The list is read
        /// from the array envelope's data.
        /// </summary>
        public List<TModel> GetAll(string jsonBody = null, string alternativeUrl = null)
        {
            try
            {
                string resourceUrl = alternativeUrl != null ? alternativeUrl : this.resourceUrl;
                var result = Execute(resourceUrl, Method.GET, jsonBody);

                var obj = ConvertResponseStringToObject<BaseArrayResponse<TModel>>(result);
                if (obj != null)
                {
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        string fehlerMessage = "Beim Versuch, einen GetAll API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail;
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
                return obj.data;
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("GetAll(): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// Posts jsonBody to "search/" + resourceUrl, for example "search/category". It returns
        /// null rather than an empty list when the search matches nothing, so callers must check
        /// for null.
        /// </summary>
        public List<TModel> Search(string jsonBody = null)
        {
            try
            {
                var result = Execute("search/" + resourceUrl, Method.POST, jsonBody);
                var obj = ConvertResponseStringToObject<BaseArrayResponse<TModel>>(result);
                if (obj != null)
                {
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        string fehlerMessage = "Beim Versuch, einen Search API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail;
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
                // An empty result list is mapped to null here.
                if (obj.data.Count > 0)
                {
                    return obj.data;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Search(): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// Serializes the entity with null members left out, so only set fields are sent. The
        /// response is read as a BaseWithId envelope and only its id is returned; null is returned
        /// when the response carries no id.
        /// </summary>
        public string Add(TModel data)
        {
            try
            {
                var json = JsonConvert.SerializeObject(data, new JsonSerializerSettings() { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore });
                var result = Execute(resourceUrl + "?_response=detail", Method.POST, json);
                var obj = ConvertResponseStringToObject<BaseSingleResponse<BaseWithId>>(result);
                if (obj != null)
                {
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        string fehlerMessage = "Beim Versuch, einen Add API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail + "\n";

                            // Error entries here and in Update and Delete add the source pointer
                            // when it is non-empty, naming the field the server rejected.
                            if (!string.IsNullOrEmpty(error.source.pointer))
                            {
                                fehlerMessage += "Source/Pointer: " + error.source.pointer + "\n";
                            }
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
                if (obj.data != null && obj.data.id != null)
                {
                    return obj.data.id;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Add(): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// PATCHes resourceUrl + "/" + id with the non-null members of data. A member set to null
        /// is therefore not sent and cannot be cleared through this method. The response is
        /// inspected only for errors.
        /// </summary>
        public void Update(string id, TModel data)
        {
            try
            {
                var json = JsonConvert.SerializeObject(data, new JsonSerializerSettings() { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore });
                var result = Execute(resourceUrl + "/" + id, Method.PATCH, json);
                var obj = ConvertResponseStringToObject<BaseArrayResponse<TModel>>(result);
                if (obj != null)
                {
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        string fehlerMessage = "Beim Versuch, einen Update API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail + "\n";

                            if (!string.IsNullOrEmpty(error.source.pointer))
                            {
                                fehlerMessage += "Source/Pointer: " + error.source.pointer + "\n";
                            }
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Update(): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes at resourceUrl, or at alternativeUrl when one is given, followed by "/" + id. A
        /// 404 is treated as already deleted, and every other error is thrown.
        /// </summary>
        public void Delete(string id, string alternativeUrl = null)
        {
            try
            {
                string resourceUrl = alternativeUrl != null ? alternativeUrl : this.resourceUrl;
                var result = Execute(resourceUrl + "/" + id, Method.DELETE, null);
                var obj = ConvertResponseStringToObject<BaseArrayResponse<TModel>>(result);
                if (obj != null)
                {
                    if (obj.errors != null && obj.errors.Count > 0)
                    {
                        // Only the first error's status is checked. If the first error is a 404,
                        // the method returns without an exception even when later errors exist.
                        if (obj.errors[0].status == "404")
                        {
                            return;
                        }

                        string fehlerMessage = "Beim Versuch, einen Delete API-Call abzusetzten trat folgender Fehler auf: \n";
                        foreach (var error in obj.errors)
                        {
                            fehlerMessage += "Code: " + error.code + "\n" +
                                "Status: " + error.status + "\n" +
                                "Bezeichnung: " + error.title + "\n" +
                                "Detail: " + error.detail + "\n";

                            if (!string.IsNullOrEmpty(error.source.pointer))
                            {
                                fehlerMessage += "Source/Pointer: " + error.source.pointer + "\n";
                            }
                        }

                        throw new Exception(fehlerMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Delete(): " + ex.Message, true);
                throw ex;
            }
        }
        /// <summary>
        /// Sends one request with bearer token and JSON headers and returns the raw response text.
        /// It throws on a transport error, on an empty body for GET, or on a body starting with
        /// "&lt;", such as an HTML error page. An HTTP error status with a JSON body does not throw
        /// here; callers find it in the parsed errors list.
        /// </summary>
        protected string Execute(string resourceUrl, Method method, string jsonBody = null)
        {
            try
            {
                var request = new RestRequest(resourceUrl, method)
                {
                    RequestFormat = DataFormat.Json
                };

                // Reading Client.Token may first fetch or renew the token, and an empty token
                // still produces the header "Bearer ".
                request.AddHeader("Authorization", "Bearer " + Client.Token);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("Content-Type", "application/json");

                if (jsonBody != null)
                {
                    // The string is sent unchanged as the request body. Callers pass already
                    // serialized JSON.
                    request.AddParameter("application/json; charset=utf-8", jsonBody, ParameterType.RequestBody);
                }

                var response = Client.RestClient.Execute(request);
                var jsonPayload = response.Content.Trim();
                // Example: a DELETE answered with an empty body passes and returns "". The same
                // empty body on GET throws.
                if ((response.ErrorException != null) || ((string.IsNullOrWhiteSpace(jsonPayload) && method == Method.GET)) || jsonPayload.StartsWith("<"))
                {
                    throw new Exception("Fehler in der Shopware API aufgetreten:\n" + response.ErrorMessage + "\n\n----- Ausgabe des Servers -----\n" + response.Content + "\n-----\n");
                }

                return response.Content;
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Execute(string resource, Method method, List<KeyValuePair<string, string>> parameters, string body): " + ex.Message, true);
                throw ex;
            }
        }

        /// <summary>
        /// Uploads a local file as the raw request body, with extension and fileName sent as query
        /// parameters. Failures are detected, logged and rethrown exactly as in Execute.
        /// </summary>
        protected string ExecuteUpload(string resourceUrl, string uploadFilename, string uploadExtension, Method method, string filePath)
        {
        	try
            {
                // Wie immer das doofe 'Accept', 'Cache' und auch:
				// Reine Binaries erwartet die API als Content-Type explizit (grr!!!) nicht als JSON, daher ist hier
				// NICHT das Feature 'Content-Type' zu verwenden! Beim Baseresource-Call wird es aber noch benötigt!
                var request = new RestRequest(resourceUrl, method)
                {
                    RequestFormat = DataFormat.None
                };

                request.AddHeader("Authorization", "Bearer " + Client.Token);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("cache-control", "no-cache");

				var contentType = "";
				// Only "jpg" and "png" are mapped, case-insensitively. Any other extension leaves
				// contentType as an empty string.
				switch (uploadExtension.ToLower())
				{
					case "jpg":
						contentType = "image/jpeg";
						break;
					case "png":
						contentType = "image/png";
						break;
				}

				request.AddParameter("extension", uploadExtension, ParameterType.QueryString);
				request.AddParameter("fileName", uploadFilename, ParameterType.QueryString);

				// The whole file is read into memory. A missing or unreadable path throws here and
				// goes through the catch below.
				request.AddParameter(contentType, System.IO.File.ReadAllBytes(filePath), ParameterType.RequestBody);

                var response = Client.RestClient.Execute(request);
                var jsonPayload = response.Content.Trim();
                if ((response.ErrorException != null) || ((string.IsNullOrWhiteSpace(jsonPayload) && method == Method.GET)) || jsonPayload.StartsWith("<"))
                {
                    throw new Exception("Fehler in der Shopware API aufgetreten:\n" + response.ErrorMessage + "\n\n----- Ausgabe des Servers -----\n" + response.Content + "\n-----\n");
                }

                return response.Content;
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("Execute(string resource, Method method, List<KeyValuePair<string, string>> parameters, string body): " + ex.Message, true);
                throw ex;
            }
        }

		/// <summary>
		/// JSON nulls are skipped, so those members keep their defaults.
		/// </summary>
		protected T ConvertResponseStringToObject<T>(string responseString)
		{
            try
            {
                // One resolver instance is shared by the settings and the converter, so CanConvert
                // judges types with the same contracts the serializer uses. Both are built fresh
                // on every call.
                var resolver = new DefaultContractResolver();
                var jsonSetting = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = resolver,
                    Converters = { new IgnoreUnexpectedArraysConverter(resolver) }
                };

                return JsonConvert.DeserializeObject<T>(responseString, jsonSetting);
            }
            catch (Exception ex)
            {
                SimpleLog.Warning("ConvertResponseStringToObject<A>(string responseString): " + ex.Message, true);
                throw ex;
            }
        }
    }
}
