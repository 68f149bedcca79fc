/*
 * Address stored with an order: recipient names, salutation, company, phone, street, zip code,
 * city and two extra lines, plus the ids of country and country state, which have to be resolved
 * separately.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderAddress
{
    public class OrderAddress : BaseWithId
    {
        public string countryId { get; set; }
        public string countryStateId { get; set; }
        public string salutationId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string street { get; set; }
        public string zipcode { get; set; }
        public string city { get; set; }
        public string company { get; set; }
        public string phoneNumber { get; set; }
        public string additionalAddressLine1 { get; set; }
        public string additionalAddressLine2 { get; set; }

    }
}
