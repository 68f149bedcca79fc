/*
 * Holds the connection to one shop. The constructor probes the shop once to choose between the
 * '/api' and '/api/v3' roots, then builds RestClient on that root. An OAuth access token is
 * fetched lazily from 'api/oauth/token' on the bare shop URL and cached together with an expiry
 * time. Resource objects such as Product or Order are created on first access, cached, and handed
 * this instance. BaseResource reads RestClient and Token through it for every request. Token
 * renews itself once expired, and TesteAuth is the path that forces a fetch and reports whether it
 * worked.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Auth;
using ShopwareConnector.ShopwareApi.v6.Resources.Plugin;
using ShopwareConnector.ShopwareApi.v6.Resources.Shopware;

namespace ShopwareConnector.ShopwareApi.v6
{
    public class ApiClient
    {
        /// <summary>
        /// Shop base address with any trailing '/' removed, so appending api_root or a path gives
        /// no double slash. It serves as the base for the probe and token requests and, with
        /// api_root appended, for RestClient.
        /// </summary>
        private string Url { get; set; }
        private string ClientId { get; set; }
        private string ClientSecret { get; set; }
        /// <summary>
        /// Starts at construction time, so the first Token read after the constructor returns finds
        /// it in the past and fetches a token. DateTime.MinValue marks a failed or empty fetch,
        /// which makes the next Token read try again.
        /// </summary>
        private DateTime token_valid_until = DateTime.UtcNow;
        /// <summary>
        /// Empty string means no usable token. HoleAuthToken sets it to empty on every failure
        /// path, and TesteAuth judges success by it.
        /// </summary>
        private string token_token = "";
        /// <summary>
        /// Each read compares the current UTC time with token_valid_until and calls HoleAuthToken
        /// first if the time is past. Because Execute and ExecuteUpload read this for every
        /// request, a token is fetched at most once per validity window. A failed fetch leaves the
        /// value empty, and the next read retries.
        /// </summary>
        public string Token
        {
            get
            {
                if (DateTime.UtcNow > token_valid_until)
                {
                    HoleAuthToken();
                }
                return token_token;
            }
        }

        /// <summary>
        /// Base address is Url plus the api_root chosen in the constructor. BaseResource.Execute
        /// and ExecuteUpload send every resource request through this client, and their relative
        /// paths are resolved against that base.
        /// </summary>
        public RestClient RestClient {  get;  private set; }

        /// <summary>
        /// Each resource field stays null until its matching property is first read. After that the
        /// same object is reused for the lifetime of this ApiClient.
        /// </summary>
        private Ping pingResource;
        private Pong pongResource;
        private Verbinde verbindeResource;

        private Product productResource;
        private ProduktVisibility productVisibilityResource;
        private ProductMedia productMediaResource;
        private ProductCategory productCategoryResource;
        private SalesChannel salesChannelResource;
        private Category categoryResource;
        private Tax taxResource;
        private Currency currencyResource;
        private ProductManufacturer productManufacturerResource;
        private Unit unitResource;
        private MediaDefaultFolder mediaDefaultFolderResource;
        private Media mediaResource;
        private Tag tagResource;
        private Order orderResource;
        private OrderTransaction orderTransactionResource;
        private OrderAddress orderAddressResource;
        private OrderDelivery orderDeliveryResource;
        private StateMachineState stateMachineStateResource;
        private PaymentMethod paymentMethodResource;
        private Salutation salutationResource;
        private Customer customerResource;
        private Country countryResource;
        private OrderLineItem orderLineItemResource;

        /// <summary>
        /// The url argument must not be null, because TrimEnd is called on it directly.
        /// Construction makes a real network call, so creating an ApiClient already contacts the
        /// shop even before any credentials are used.
        /// </summary>
        public ApiClient(string url, string clientId, string clientSecret)
        {
            Url = url.TrimEnd('/');

			// api_root belongs to this instance, so every ApiClient probes its own shop URL.
            var pruefClient = new RestClient(Url)
            {
                UserAgent = "zaltetix" // Ja, das muss sein, Shopware lässt sonst alle Stecknadeln ziehen!
            };
			// Sent without an Authorization header, so a shop that serves '/api/currency' only to
			// authenticated callers answers 401.
			var request1 = new RestRequest("/api/currency", Method.GET);
			// Example: a 401 reply gives api_root "/api" and RestClient base Url + "/api". Any
			// other outcome, including 404, 200 or a failed connection, selects "/api/v3".
			if (pruefClient.Execute(request1).StatusCode == System.Net.HttpStatusCode.Unauthorized) // Authentication bestimmt api root
			{
				api_root = "/api";
			}
			else
			{
				api_root = "/api/v3";
			}

            // Must come after the probe, because the base address depends on api_root. Replacing
            // the client later would drop the probed root.
            RestClient = new RestClient(Url + api_root)
            {
                UserAgent = "zaltetix" // Ja, das muss sein, Shopware lässt sonst alle Stecknadeln ziehen!
            };

            // Credentials are only stored here. No token is requested until Token or TesteAuth is
            // used, so wrong credentials do not make the constructor fail.
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        /// <summary>
        /// Forces a fresh token fetch even if a cached token is still valid. It returns true only
        /// when the server sent a non-blank access_token. The fetched token and its expiry replace
        /// the cached ones.
        /// </summary>
        public bool TesteAuth()
        {
            HoleAuthToken();
            return !string.IsNullOrWhiteSpace(token_token);
        }

        /// <summary>
        /// Posts the credentials as JSON and stores access_token and an expiry derived from
        /// expires_in. Every failure, whether a network error, unreadable JSON or a missing token,
        /// ends with an empty token and token_valid_until at DateTime.MinValue; no exception
        /// escapes this method.
        /// </summary>
        private void HoleAuthToken()
        {
            try
            {
                var login = new Login()
                {
                    client_id = ClientId,
                    client_secret = ClientSecret
                };

                // Separate client on the bare shop URL rather than RestClient, so the token path
                // 'api/oauth/token' is not prefixed by the probed api_root.
                var authClient = new RestClient(Url)
                {
                    UserAgent = "zaltetix" // Ja, das muss sein, Shopware lässt sonst alle Stecknadeln ziehen!
                };
                var request = new RestRequest("api/oauth/token", Method.POST);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("Content-Type", "application/json");
                request.RequestFormat = DataFormat.Json;
                // The Login object is serialized as JSON with only client_id and client_secret
                // set.
                request.AddJsonBody(login);

                var response = authClient.Execute(request);
                // If the response has no usable content, deserialization fails or yields null. The
                // resulting exception is handled by the catch below like any other failure.
                var data = JsonConvert.DeserializeObject<Auth>(response.Content);

                token_token = string.IsNullOrWhiteSpace(data.access_token) ? "" : data.access_token;
                // Worked example: expires_in 600 gives token_valid_until = now + 590 seconds, so
                // Token renews 10 seconds early.
                if (!string.IsNullOrWhiteSpace(token_token))
                {
                    // Wir nehmen 10 Sekunden weniger als eigentlich richtig, um Netzwerk- und Auslesedelays aufzufangen
                    token_valid_until = DateTime.UtcNow.AddSeconds(data.expires_in - 10);
                }
                else
                {
                    // Ohne einen Token wird das hier nix, das Ding ist also sofort abgelaufen
                    token_valid_until = DateTime.MinValue;
                }
            }
            catch
            {
                // Bei einer lausigen Verbindung, falschen ClientIds, whatever
                token_token = "";
                // With MinValue, any later Token read is past the expiry and triggers another
                // fetch attempt.
                token_valid_until = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Lazy accessor: the first read creates the resource with this ApiClient, and later reads
        /// return the cached object. Every resource property below follows the same pattern, so
        /// each resource type exists at most once per ApiClient.
        /// </summary>
        public Ping PingResource
        {
            get
            {
                if (pingResource == null)
                {
                    pingResource = new Ping(this);
                }
                return pingResource;
            }
        }

        public Pong PongResource
        {
            get
            {
                if (pongResource == null)
                {
                    pongResource = new Pong(this);
                }
                return pongResource;
            }
        }
        public Verbinde VerbindeResource
        {
            get
            {
                if (verbindeResource == null)
                {
                    verbindeResource = new Verbinde(this);
                }
                return verbindeResource;
            }
        }

        /// <summary>
        /// Product resource, created on first use like the other resources and sharing this
        /// client's token and base URL.
        /// </summary>
        public Product ProductResource
        {
            get
            {
                if (productResource == null)
                {
                    productResource = new Product(this);
                }
                return productResource;
            }
        }

        public ProduktVisibility ProductVisibilityResource
        {
            get
            {
                if (productVisibilityResource == null)
                {
                    productVisibilityResource = new ProduktVisibility(this);
                }
                return productVisibilityResource;
            }
        }

        public ProductMedia ProductMediaResource
        {
            get
            {
                if (productMediaResource == null)
                {
                    productMediaResource = new ProductMedia(this);
                }
                return productMediaResource;
            }
        }
        public ProductCategory ProductCategoryResource
        {
            get
            {
                if (productCategoryResource == null)
                {
                    productCategoryResource = new ProductCategory(this);
                }
                return productCategoryResource;
            }
        }

        public SalesChannel SalesChannelResource
        {
            get
            {
                if (salesChannelResource == null)
                {
                    salesChannelResource = new SalesChannel(this);
                }
                return salesChannelResource;
            }
        }

        public Category CategoryResource
        {
            get
            {
                if (categoryResource == null)
                {
                    categoryResource = new Category(this);
                }
                return categoryResource;
            }
        }

        public Tax TaxResource
        {
            get
            {
                if (taxResource == null)
                {
                    taxResource = new Tax(this);
                }
                return taxResource;
            }
        }

        public Currency CurrencyResource
        {
            get
            {
                if (currencyResource == null)
                {
                    currencyResource = new Currency(this);
                }
                return currencyResource;
            }
        }

        public ProductManufacturer ProductManufacturerResource
        {
            get
            {
                if (productManufacturerResource == null)
                {
                    productManufacturerResource = new ProductManufacturer(this);
                }
                return productManufacturerResource;
            }
        }
        public Unit UnitResource
        {
            get
            {
                if (unitResource == null)
                {
                    unitResource = new Unit(this);
                }
                return unitResource;
            }
        }
        public MediaDefaultFolder MediaDefaultFolderResource
        {
            get
            {
                if (mediaDefaultFolderResource == null)
                {
                    mediaDefaultFolderResource = new MediaDefaultFolder(this);
                }
                return mediaDefaultFolderResource;
            }
        }
        public Media MediaResource
        {
            get
            {
                if (mediaResource == null)
                {
                    mediaResource = new Media(this);
                }
                return mediaResource;
            }
        }
        public Tag TagResource
        {
            get
            {
                if (tagResource == null)
                {
                    tagResource = new Tag(this);
                }
                return tagResource;
            }
        }
        public Order OrderResource
        {
            get
            {
                if (orderResource == null)
                {
                    orderResource = new Order(this);
                }
                return orderResource;
            }
        }

        public OrderTransaction OrderTransactionResource
        {
            get
            {
                if (orderTransactionResource == null)
                {
                    orderTransactionResource = new OrderTransaction(this);
                }
                return orderTransactionResource;
            }
        }

        public OrderAddress OrderAddressResource
        {
            get
            {
                if (orderAddressResource == null)
                {
                    orderAddressResource = new OrderAddress(this);
                }
                return orderAddressResource;
            }
        }

        public OrderDelivery OrderDeliveryResource
        {
            get
            {
                if (orderDeliveryResource == null)
                {
                    orderDeliveryResource = new OrderDelivery(this);
                }
                return orderDeliveryResource;
            }
        }

        public StateMachineState StateMachineStateResource
        {
            get
            {
                if (stateMachineStateResource == null)
                {
                    stateMachineStateResource = new StateMachineState(this);
                }
                return stateMachineStateResource;
            }
        }
        public PaymentMethod PaymentMethodResource
        {
            get
            {
                if (paymentMethodResource == null)
                {
                    paymentMethodResource = new PaymentMethod(this);
                }
                return paymentMethodResource;
            }
        }
        public Salutation SalutationResource
        {
            get
            {
                if (salutationResource == null)
                {
                    salutationResource = new Salutation(this);
                }
                return salutationResource;
            }
        }
        public Customer CustomerResource
        {
            get
            {
                if (customerResource == null)
                {
                    customerResource = new Customer(this);
                }
                return customerResource;
            }
        }
        public Country CountryResource
        {
            get
            {
                if (countryResource == null)
                {
                    countryResource = new Country(this);
                }
                return countryResource;
            }
        }

        /// <summary>
        /// Last lazily created resource; same create-once, reuse-afterwards pattern as the
        /// properties above.
        /// </summary>
        public OrderLineItem OrderLineItemResource
        {
            get
            {
                if (orderLineItemResource == null)
                {
                    orderLineItemResource = new OrderLineItem(this);
                }
                return orderLineItemResource;
            }
        }

        /// <summary>
        /// Den API-Bezeichner für die App-API ermitteln, Parameter für den Konstruktor
        /// </summary>
        private string api_root = "";
    }
}
