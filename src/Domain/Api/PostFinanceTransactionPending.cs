using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents the data used to update a PostFinance Checkout transaction (<c>TransactionPending</c> entity).
/// </summary>
public class PostFinanceTransactionPending
{
    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("merchantReference", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantReference { get; set; }
}
