/*
 * Generic CRUD base for the REST resources. A subclass sets resourceUrl in its constructor. Get,
 * GetAll, Add, Update and Delete then build a path, serialize a body and funnel into the private
 * four-argument Execute. That Execute turns key/value parameters into URL segments or query
 * strings, sends the request on the shared client and rejects transport errors, empty replies and
 * HTML. Replies are read into the ApiResponse envelope, and success false becomes an exception
 * carrying the server's message. Most methods log failures through SimpleLog.Warning and rethrow,
 * so one failure is logged once at each level it passes through.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using brideTor;

namespace ShopwareConnector.ShopwareApi.v5.Resources
{
	public abstract class BaseResource<TResponse>
	{
		/// <summary>
		/// Path relative to the client root, set by each subclass constructor; every request
		/// builder below reads it, so it must be set before any call.
		/// </summary>
		protected string resourceUrl;

		protected IRestClient Client
		{
			get; set;
		}

		/// <summary>
		/// Second view of a reply that reads only data.id; Add needs it because TResponse is
		/// unconstrained and exposes no id.
		/// </summary>
		class BaseResponseData
		{
			public Models.Shopware.BaseWithId data;
		}

		public BaseResource(IRestClient client)
		{
			this.Client = client;
		}

		public TResponse Get(int id)
		{
			try
			{
				return Get(id.ToString());
			} catch (Exception ex)
			{
				SimpleLog.Warning("Get(int id): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// An empty or whitespace id fetches resourceUrl itself instead of resourceUrl/{id}; Pong
		/// and Version rely on this by calling Get(""). An id may carry a ?useNumberAsId=true
		/// marker, which Execute turns into a query parameter.
		/// </summary>
		public TResponse Get(string id)
		{
			try
			{
				var response = ExecuteGet(id);
				var apiResponse = ConvertResponseStringToObject<TResponse>(response);
				// A reply with success false becomes an exception carrying the server's message,
				// so callers never receive the failed payload.
				if (!apiResponse.success)
				{
					throw new Exception(apiResponse.message);
				}
				return apiResponse.data;
			} catch (Exception ex)
			{
				SimpleLog.Warning("Get(string id): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// Same flow as Get(string), but reads data as a list; Category declares its own GetAll
		/// that takes a different path.
		/// </summary>
		public List<TResponse> GetAll()
		{
			try
			{
				var response = ExecuteGetAll();
				var apiResponse = ConvertResponseStringToObject<List<TResponse>>(response);
				if (!apiResponse.success)
				{
					throw new Exception(apiResponse.message);
				}
				return apiResponse.data;
			} catch (Exception ex)
			{
				SimpleLog.Warning("GetAll(): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// POSTs the entity and returns the new id from data.id, or null when the reply has no id.
		/// Example: {"success":true,"data":{"id":42}} yields 42, while {"success":true} yields
		/// null.
		/// </summary>
		public int? Add(TResponse data)
		{
			try
			{
				var response = ExecuteAdd(data);
				if (response == "")
				{
					throw new Exception("Allgemeiner Fehler aufgetreten. Ist das Upload-Limit zu niedrig?");
				}

				var apiResponse = ConvertResponseStringToObject<TResponse>(response);
				if (!apiResponse.success)
				{
					throw new Exception(apiResponse.message);
				}

				// The reply is parsed twice: once as ApiResponse<TResponse> for success and
				// message, and once as BaseResponseData to reach the id.
				var deserialized = JsonConvert.DeserializeObject<BaseResponseData>(response);
				if (deserialized == null || deserialized.data == null || deserialized.data.id == null)
				{
				} else
				{
					return deserialized.data.id;
				}

			} catch (Exception ex)
			{
				SimpleLog.Warning("Add(TResponse data): " + ex.Message, true);
				throw ex;
			}
			return null;
		}

		/// <summary>
		/// Null fields are left out of the indented JSON body, so nullable fields left unset are
		/// not sent to the server.
		/// </summary>
		protected string ExecuteAdd(TResponse data)
		{
			try
			{
				var body = JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				});
				return Execute(resourceUrl, Method.POST, null, body);
			} catch (Exception ex)
			{
				SimpleLog.Warning("ExecuteAdd(TResponse data): " + ex.Message, true);
				throw ex;
			}
		}

		public void Update(TResponse data)
		{
			try
			{
				ExecuteUpdate(data, "");
			} catch (Exception ex)
			{
				SimpleLog.Warning("Update(TResponse data): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// PUTs to resourceUrl/{id}, where Execute fills the {id} segment from the parameter list.
		/// </summary>
		protected string ExecuteUpdate(TResponse data, string id)
		{
			try
			{
				var body = JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				});

				List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
				parameters.Add(new KeyValuePair<string, string>("id", id));

				return Execute(resourceUrl + "/{id}", Method.PUT, parameters, body);
			} catch (Exception ex)
			{
				SimpleLog.Warning("ExecuteUpdate(TResponse data, string id): " + ex.Message, true);
				throw ex;
			}
		}

		public void Delete(string id)
		{
			try
			{
				ExecuteDelete(id);
			} catch (Exception ex)
			{
				SimpleLog.Warning("Delete(string id): " + ex.Message, true);
				throw ex;
			}
		}

		protected string ExecuteDelete(string id)
		{
			try
			{
				List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
				parameters.Add(new KeyValuePair<string, string>("id", id));

				return Execute(resourceUrl + "/{id}", Method.DELETE, parameters);
			} catch (Exception ex)
			{
				SimpleLog.Warning("ExecuteDelete(string id): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// Deserializes into the ApiResponse envelope; Json.NET errors are logged and rethrown to
		/// the caller.
		/// </summary>
		protected ApiResponse<A> ConvertResponseStringToObject<A>(string responseString)
		{
			try
			{
				return JsonConvert.DeserializeObject<ApiResponse<A>>(responseString, new JsonSerializerSettings()
				{
					NullValueHandling = NullValueHandling.Ignore
				});
			} catch (Exception ex)
			{
				SimpleLog.Warning("ConvertResponseStringToObject<A>(string responseString): " + ex.Message, true);
				throw ex;
			}
		}

		protected string ExecuteGet(string id)
		{
			try
			{
				List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

				string getResult = "";

				if (string.IsNullOrWhiteSpace(id))
				{
					getResult = Execute(resourceUrl, Method.GET, parameters);
				} else
				{
					parameters.Add(new KeyValuePair<string, string>("id", id));
					getResult = Execute(resourceUrl + "/{id}", Method.GET, parameters);
				}

				return getResult;
			} catch (Exception ex)
			{
				SimpleLog.Warning("ExecuteGet(string id): " + ex.Message, true);
				throw ex;
			}


		}

		protected string ExecuteGetAll()
		{
			try
			{

				List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
				return Execute(resourceUrl, Method.GET, parameters);
			} catch (Exception ex)
			{
				SimpleLog.Warning("ExecuteGetAll(): " + ex.Message, true);
				throw ex;
			}
		}

		/// <summary>
		/// Overload that sends an empty body; the GET and DELETE paths use it.
		/// </summary>
		protected string Execute(string ressource, Method method, List<KeyValuePair<string, string>> parameters)
		{
			try
			{
				return Execute(ressource, method, parameters, "");
			} catch (Exception ex)
			{
				SimpleLog.Warning("Execute(string ressource, Method method, List<KeyValuePair<string, string>> parameters): " + ex.Message, true);
				throw ex;
			}
		}

		private string Execute(ApiRequest request)
		{
			return "";
		}

		/// <summary>
		/// Single point where requests are built and sent. Each parameter is matched in this order:
		/// a value carrying ?useNumberAsId=true, then a value carrying the orderTime filter marker,
		/// then a key containing limit. Anything else fills {key} in the path.
		/// </summary>
		private string Execute(string resource, Method method, List<KeyValuePair<string, string>> parameters, string body)
		{
			try
			{
				var request = new RestRequest(resource, method)
				{
					RequestFormat = DataFormat.Json
				};

				if (parameters != null)
				{
					foreach (var item in parameters)
					{
						// Example: id "AB-12?useNumberAsId=true" becomes the path segment AB-12
						// plus the query parameter useNumberAsId=true.
						if (item.Value.Contains("?useNumberAsId=true"))
						{
							request.AddUrlSegment(item.Key, item.Value.Replace("?useNumberAsId=true", ""));
							request.AddParameter("useNumberAsId", "true", ParameterType.QueryString);
						}
						else if (item.Value.Contains("?filter[0][property]=orderTime&filter[0][expression]=%3E%3D&filter[0][value]="))
						{
							// For this marker the key carries the date. The value, with the marker
							// removed, goes to the segment named by the date. The date itself
							// becomes filter[0][value], next to the fixed orderTime property and
							// the >= expression.
							request.AddUrlSegment(item.Key, item.Value.Replace("?filter[0][property]=orderTime&filter[0][expression]=%3E%3D&filter[0][value]=", ""));
							request.AddParameter("filter[0][property]", "orderTime", ParameterType.QueryString);
							request.AddParameter("filter[0][expression]", ">=", ParameterType.QueryString);
							request.AddParameter("filter[0][value]", item.Key, ParameterType.QueryString);
						}
						else if (item.Key.Contains("limit"))
						{
							// Keys containing limit go to the query string, for example limit=9000
							// from Order.
							request.AddParameter(item.Key, item.Value, ParameterType.QueryString);
						}
						else
						{
							request.AddUrlSegment(item.Key, item.Value);
						}
					}
				}

				request.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);

				var response = Client.Execute(request);

				// The trimmed copy is used only for the checks below; the untrimmed content is
				// what gets returned.
				string responseString = response.Content.Trim();

				// Transport errors, blank replies and replies beginning with < (such as an HTML
				// error page) all raise one exception that holds the error message and the raw
				// server output.
				if (response.ErrorException != null ||
					string.IsNullOrWhiteSpace(responseString) ||
					responseString.StartsWith("<"))
				{
					throw new Exception("Fehler in der Shopware API aufgetreten:\n" + response.ErrorMessage + "\n\n----- Ausgabe des Servers -----\n" + response.Content + "\n-----\n");
				}

				return response.Content;
			} catch (Exception ex)
			{
				SimpleLog.Warning("Execute(string resource, Method method, List<KeyValuePair<string, string>> parameters, string body): " + ex.Message, true);
				throw ex;
			}
		}
	}
}
