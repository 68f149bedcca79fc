/*
 * Customer, shipping-address and billing-address shapes whose field names match the API's JSON
 * keys, so Json.NET maps them without attributes. The int and bool fields are non-nullable: a
 * missing key reads as 0 or false, and on serialization these fields are still written because
 * null-ignoring only drops nulls. For example, a Shipping object with countryId left unset goes
 * out as countryId 0.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Customer
{
	public class Customer : BaseWithId
	{
		public string number;
		public string groupKey;
		public int paymentId;

		/// <summary>
		/// shopId is held as a string, unlike the int id fields around it.
		/// </summary>
		public string shopId;

		public int priceGroupId;
		public string encoderName;
		public string hashPassword;
		public bool active;
		public string email;
		/// <summary>
		/// firstLogin, lastLogin, lockedUntil and birthday stay as the raw strings the API sends,
		/// with no date parsing.
		/// </summary>
		public string firstLogin;
		public string lastLogin;
		public int accountMode;
		public string confirmationKey;
		public string sessionId;
		public bool newsletter;
		public string validation;
		public bool affiliate;
		public int paymentPreset;
		public int languageId;
		public string referer;
		public string internalComment;
		public int failedLogins;
		public string lockedUntil;
		public string salutation;
		public string title;
		public string firstname;
		public string lastname;
		public string birthday;
		public int defaultBillingAddress;
		public int defaultShippingAddress;
	}

	public class Shipping : BaseWithId
	{
		public int customerId;
		/// <summary>
		/// Full country object, kept alongside the plain countryId.
		/// </summary>
		public Models.Shopware.Country.Country country;
		public int countryId;
		public int stateId;
		public string company;
		public string department;
		public string salutation;
		public string number;
		public string firstName;
		public string lastName;
		public string street;
		public string zipCode;
		public string city;
	}

	public class Billing : BaseWithId
	{
		public int customerId;
		public Models.Shopware.Country.Country country;
		public int countryId;
		public int stateId;
		public string company;
		public string department;
		public string salutation;
		public string number;
		public string firstName;
		public string lastName;
		public string street;
		public string zipCode;
		public string city;
		public string phone;
		public string fax;
		public string vatId;
		public string birthday;
	}
}
