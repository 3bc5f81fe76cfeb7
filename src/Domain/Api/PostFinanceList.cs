/*
 * Generic page of results: the items in Data, whether HasMore further pages exist, and the Limit
 * that was applied.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Collection envelope, shared by every collection endpoint.
/// </summary>
public class PostFinanceList<T>
{
    [JsonProperty("data")]
    public List<T> Data { get; set; }

    [JsonProperty("hasMore")]
    public bool HasMore { get; set; }

    [JsonProperty("limit")]
    public int Limit { get; set; }
}
