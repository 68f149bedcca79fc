/*
 * Payment method API resource; inherited BaseResource calls target the payment-method endpoint.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.PaymentMethod;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class PaymentMethod : BaseResource<Models.Shopware.PaymentMethod.PaymentMethod> {
        public PaymentMethod(ApiClient client) : base(client) {
            this.resourceUrl = "payment-method";
        }
    }
}
