/*
 * Models an address as a JSON body for the PostFinance Checkout API, serialized with
 * Newtonsoft.Json. Every property is an optional string that is dropped from the output when null,
 * so a caller fills only what it has: an address with just Country and City set serializes to an
 * object holding only "country" and "city".
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents a billing or shipping address (<c>AddressCreate</c> entity).
/// </summary>
public class PostFinanceAddressCreate
{
    /// <summary>
    /// Null properties are left out rather than sent as null, but an empty string is not null and
    /// is still written.
    /// </summary>
    [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
    public string Country { get; set; }

    [JsonProperty("givenName", NullValueHandling = NullValueHandling.Ignore)]
    public string GivenName { get; set; }

    [JsonProperty("familyName", NullValueHandling = NullValueHandling.Ignore)]
    public string FamilyName { get; set; }

    [JsonProperty("organizationName", NullValueHandling = NullValueHandling.Ignore)]
    public string OrganizationName { get; set; }

    [JsonProperty("street", NullValueHandling = NullValueHandling.Ignore)]
    public string Street { get; set; }

    [JsonProperty("postcode", NullValueHandling = NullValueHandling.Ignore)]
    public string Postcode { get; set; }

    [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
    public string City { get; set; }

    [JsonProperty("postalState", NullValueHandling = NullValueHandling.Ignore)]
    public string PostalState { get; set; }

    [JsonProperty("emailAddress", NullValueHandling = NullValueHandling.Ignore)]
    public string EmailAddress { get; set; }

    [JsonProperty("phoneNumber", NullValueHandling = NullValueHandling.Ignore)]
    public string PhoneNumber { get; set; }

    [JsonProperty("mobilePhoneNumber", NullValueHandling = NullValueHandling.Ignore)]
    public string MobilePhoneNumber { get; set; }
}
