/*
 * Product entity and its helper types. Product nests its categories, prices, purchase prices,
 * visibilities, media links and a CustomFields block, and refers to tax, unit, manufacturer and
 * cover by id. Price is recursive, since its listPrice holds another Price. CustomFields gathers
 * twenty string info slots along with flags, counts, a date and a price, all named with the
 * muv_y42 prefix.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Category;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductMedia;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductVisibility;
using System;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product
{

    /// <summary>
    /// Custom field block of a product; OrderLineItem.Payload reuses this same type.
    /// </summary>
    public class CustomFields
    {
        public string muv_y42_artikel_info_1 { get; set; }
        public string muv_y42_artikel_info_2 { get; set; }
        public string muv_y42_artikel_info_3 { get; set; }
        public string muv_y42_artikel_info_4 { get; set; }
        public string muv_y42_artikel_info_5 { get; set; }
        public string muv_y42_artikel_info_6 { get; set; }
        public string muv_y42_artikel_info_7 { get; set; }
        public string muv_y42_artikel_info_8 { get; set; }
        public string muv_y42_artikel_info_9 { get; set; }
        public string muv_y42_artikel_info_10 { get; set; }
        public string muv_y42_artikel_info_11 { get; set; }
        public string muv_y42_artikel_info_12 { get; set; }
        public string muv_y42_artikel_info_13 { get; set; }
        public string muv_y42_artikel_info_14 { get; set; }
        public string muv_y42_artikel_info_15 { get; set; }
        public string muv_y42_artikel_info_16 { get; set; }
        public string muv_y42_artikel_info_17 { get; set; }
        public string muv_y42_artikel_info_18 { get; set; }
        public string muv_y42_artikel_info_19 { get; set; }
        public string muv_y42_artikel_info_20 { get; set; }
        /// <summary>
        /// Unlike the nullable date and price below, these int and bool fields cannot hold null, so
        /// they cannot tell a missing value from 0 or false.
        /// </summary>
        public int muv_y42_artikel_bestand_lieferanten { get; set; }
        public int muv_y42_artikel_zaltetix_id { get; set; }
        public System.DateTime? muv_y42_artikel_erste_lagerbuchung { get; set; }
        public string muv_y42_artikel_warnhinweis { get; set; }
        public bool muv_y42_artikel_vorbestellbar { get; set; }
        public decimal? muv_y42_artikel_vorbestellbar_preis { get; set; }
        public bool muv_y42_artikel_vorbestellung_aktiv { get; set; }
    }

    /// <summary>
    /// Price entry tied to a currencyId; net and gross are nullable, so either one can be left
    /// unset.
    /// </summary>
    public class Price
    {
        public string currencyId { get; set; }
        public decimal? net { get; set; }
        public decimal? gross { get; set; }
        public bool linked { get; set; }
        /// <summary>
        /// The same Price type is nested again, so a list price carries its own net, gross, linked
        /// flag and even another listPrice.
        /// </summary>
        public Price listPrice { get; set; }
    }

    public class Product : BaseWithId
    {
        public string type { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public bool active { get; set; }
        public string ean { get; set; }
        public string taxId { get; set; }
        public string productNumber { get; set; }
        public string manufacturerNumber { get; set; }
        public string manufacturerId { get; set; }
        /// <summary>
        /// Plain int, so stock is never unset; isCloseout is likewise a bool that cannot be null.
        /// </summary>
        public int stock { get; set; }
        public bool isCloseout { get; set; }
        public List<Category.Category> categories { get; set; }
        /// <summary>
        /// Each entry is tagged with a currencyId; purchasePrices uses the same shape.
        /// </summary>
        public List<Price> price { get; set; }
        public List<Price> purchasePrices { get; set; }
        public string unitId { get; set; }
        /// <summary>
        /// Nullable decimals, so these measures can stay unset; the same holds for weight and the
        /// dimensions below.
        /// </summary>
        public decimal? purchaseUnit { get; set; }
        public decimal? referenceUnit { get; set; }
        public List<ProductVisibility.ProductVisibility> visibilities { get; set; }
        /// <summary>
        /// Join entries linking the product to media with a position; coverId is kept apart as a
        /// plain id.
        /// </summary>
        public List<ProductMedia.ProductMedia> media { get; set; }
        public string coverId { get; set; }
        public decimal? weight { get; set; }
        public decimal? width { get; set; }
        public decimal? height { get; set; }
        public decimal? length { get; set; }
        public string metaDescription { get; set; }
        public string metaTitle { get; set; }
        public CustomFields customFields { get; set; }
        public List<string> customSearchKeywords { get; set; }
    }

}
