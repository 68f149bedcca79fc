/*
 * Order API resource that reads the most recent orders page by page and changes an order's state.
 * GetLastOrders sends up to four searches of 500 orders each, sorted newest first by orderDateTime
 * and trimmed to id, number and timestamps, and appends the results in page order. Both public
 * state setters go through SetzeStatus, which posts to the order's state action with no documents
 * and no mail, turns response errors into an exception and returns the new state.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Customer;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Error;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Order;
using System;
using System.Collections.Generic;
using brideTor;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Order : BaseResource<Models.Shopware.Order.Order> {
        public Order(ApiClient client) : base(client) {
            this.resourceUrl = "order";
        }


        public List<Models.Shopware.Order.Order> GetLastOrders() {
            List<Models.Shopware.Order.Order> lo = new List<Models.Shopware.Order.Order>();
            // Pages 1 to 4 at 500 each cap the result at 2000 orders; the loop ends early only
            // when Search returns null.
            for(int seite = 1; seite <= 4; seite++) {
                string q = @"
                {
                    ""page"": " + seite.ToString() + @",
                    ""limit"": 500,
                    ""total-count-mode"": 1,
                    ""includes"": {
                        ""order"": [""id"", ""orderNumber"", ""createdAt"", ""updatedAt""]
                    },
                    ""sort"": [
                        { ""field"": ""orderDateTime"", ""order"": ""DESC""}
                    ]  
                }";

                List<Models.Shopware.Order.Order> l = Search(q);
                if (l == null) {
                    break;
                }
                lo.AddRange(l); 
            }
            return lo;
        }


        /// <summary>
        /// Moves the order to the state reached through the process transition.
        /// </summary>
        public Models.Shopware.StateMachineState.StateMachineState SetzeStatusAufInBearbeitung(string orderId) {
            return SetzeStatus(orderId, "process");
        }

        public Models.Shopware.StateMachineState.StateMachineState SetzeStatusAufAbgeschlossen(string orderId) {
            return SetzeStatus(orderId, "complete");
        }

        /// <summary>
        /// Returns null for a blank order id without calling the API.
        /// </summary>
        private Models.Shopware.StateMachineState.StateMachineState SetzeStatus(string orderId, string status) {
            if (string.IsNullOrWhiteSpace(orderId)) {
                return null;
            }

            try {
                string url = "_action/order/" + orderId + "/state/" + status;

                // Empty documentIds and sendMail set to false mean the transition attaches no
                // documents and sends no mail.
                string requestJsonString = @"
                {
                    ""documentIds"":[],
                    ""sendMail"":false
                }";

                string resultString = Execute(url, RestSharp.Method.POST, requestJsonString);

                // This first parse only checks for errors; the same string is parsed again below
                // as the state itself.
                BaseSingleResponse<Models.Shopware.StateMachineState.StateMachineState> bse = ConvertResponseStringToObject<BaseSingleResponse<Models.Shopware.StateMachineState.StateMachineState>>(resultString);
                if (bse != null && bse.errors != null && bse.errors.Count > 0) {
                    // For status complete, the header reads SetzeStatusAufXXX (complete).
                    string fehlertext = "Beim Versuch, einen SetzeStatusAufXXX (" + status + ") API-Call abzusetzten trat folgender Fehler auf: \n";
                    foreach (Error fehler in bse.errors) {
                        fehlertext += "Code: " + fehler.code + "\nStatus: " + fehler.status + "\nBezeichnung: " + fehler.title + "\nDetail: " + fehler.detail;
                    }
                    throw new Exception(fehlertext);
                }

                return ConvertResponseStringToObject<Models.Shopware.StateMachineState.StateMachineState>(resultString);

            } catch (Exception ex) {
                // Logs the message and then rethrows, so callers still see the exception.
                SimpleLog.Warning("Get(): " + ex.Message, true);
                throw ex;
            }
        }
    }
}
