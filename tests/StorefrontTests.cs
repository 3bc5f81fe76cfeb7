/*
 * Drives the shopper's side of the plugin through the example host as a browser does: the checkout
 * page, starting a payment from the cart, paying or cancelling on the stub's hosted page,
 * returning, webhooks, and the redirect handler. Two flows are covered: in the first, StartPayment
 * creates a transaction from the cart before any order exists, and in the second, the order is
 * placed before payment and confirming it leads through the redirect handler. Each test reads the
 * transaction from the stub API's store and the order from the host's services. Settings changes
 * sit in "await using" blocks so they are restored when the test or block ends. The collection
 * fixture runs the tests one at a time against one shared host.
 */
using System.Net;
using System.Reflection;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace PostFinanceCheckout.Tests;

/// <summary>The shopper's jobs run through the example host and the API stand-in, as a browser runs them.</summary>
[Collection(ShopCollection.Name)]
public class StorefrontTests(ShopFixture shop)
{
    /// <summary>
    /// The plugin endpoint that starts a cart payment: a plain GET is redirected, while an AJAX
    /// POST gets JSON with redirectUrl or error.
    /// </summary>
    const string StartPayment = "/Plugins/PostFinanceCheckout/StartPayment";

    static long TransactionId(Uri paymentPage) => ShopFixture.TransactionId(paymentPage);

    [Fact]
    public async Task Checkout_page_shows_the_payment_info_with_the_start_link_or_the_warnings()
    {
        using var shopper = await shop.NewShopperAsync();
        var checkout = await shopper.GetAsync("/checkout");

        // A shopper with a billing address and a cart gets the payment info tip, the start link
        // and no warnings.
        Assert.Equal(HttpStatusCode.OK, checkout.Status);
        Assert.Contains("postfinance-checkout-tip", checkout.Html);
        // The link is absolute, built from the host address without its trailing slash.
        Assert.Contains($"href=\"{shop.Address.ToString().TrimEnd('/')}{StartPayment}\"", checkout.Html);
        Assert.DoesNotContain("postfinance-checkout-warnings", checkout.Html);

        //no billing address, and the plugin without credentials
        using var stranger = await shop.NewShopperAsync(billingAddress: false);
        // An empty AuthenticationKey is enough to count as missing credentials, and the block
        // restores the key for later tests.
        await using (await shop.ChangeSettingsAsync(s => s.AuthenticationKey = ""))
        {
            // The page is HTML-decoded so that resource texts with encoded characters compare
            // equal.
            var warned = WebUtility.HtmlDecode((await stranger.GetAsync("/checkout")).Html);
            Assert.Contains("postfinance-checkout-warnings", warned);
            Assert.Contains(await shop.ResourceAsync("Plugins.Payments.PostFinanceCheckout.Warning.MissingCredentials"), warned);
            Assert.Contains(await shop.ResourceAsync("Plugins.Payments.PostFinanceCheckout.Warning.MissingBillingAddress"), warned);
            //the cart check finds no billing e-mail
            Assert.Contains(await shop.ResourceAsync("Common.WrongEmail"), warned);
        }
    }

    [Fact]
    public async Task Start_payment_creates_the_cart_transaction_and_sends_the_shopper_to_the_payment_page()
    {
        using var shopper = await shop.NewShopperAsync();

        // A plain GET is answered with a redirect straight to the payment page.
        var start = await shopper.GetAsync(StartPayment);

        Assert.Equal(HttpStatusCode.Redirect, start.Status);
        // The stub serves its payment pages over https.
        Assert.Equal(Uri.UriSchemeHttps, start.Location.Scheme);
        var transaction = shop.Transaction(TransactionId(start.Location));
        // The transaction was only created, so it is still PENDING.
        Assert.Equal("PENDING", (string)transaction["state"]);
        Assert.Equal("CHF", (string)transaction["currency"]);
        // The two product lines plus 9.00 shipping make 258.00, so the products come to 249.00.
        Assert.Equal(258.00m, (decimal)transaction["authorizationAmount"]);
        var lines = transaction["lineItems"]!.AsArray();
        // Product lines keep the cart's order: BOOTS-01 with quantity 1, then VOUCHER-50 with
        // quantity 2.
        Assert.Equal(["BOOTS-01", "VOUCHER-50"], lines.Where(l => (string)l["type"] == "PRODUCT").Select(l => (string)l["sku"]));
        Assert.Equal([1m, 2m], lines.Where(l => (string)l["type"] == "PRODUCT").Select(l => (decimal)l["quantity"]));
        Assert.Equal(9.00m, lines.Where(l => (string)l["type"] == "SHIPPING").Sum(l => (decimal)l["amountIncludingTax"]));
        // The line items must add up to the authorization amount, or the API would refuse the
        // transaction.
        Assert.Equal(258.00m, lines.Sum(l => (decimal)l["amountIncludingTax"]));
        Assert.Equal("Keller", (string)transaction["billingAddress"]!["familyName"]);
        Assert.Equal("8001", (string)transaction["billingAddress"]!["postcode"]);
        Assert.Equal("CH", (string)transaction["shippingAddress"]!["country"]);
        Assert.Equal(shopper.Customer.Email, (string)transaction["customerEmailAddress"]);
        // With no order yet, the transaction is tied to the shopper by the customer GUID in its
        // metadata.
        Assert.Equal(shopper.Customer.CustomerGuid.ToString(), (string)transaction["metaData"]!["CustomerGuid"]);
        // The shop address ends with "/", so the success URL is the plugin's Return handler on
        // this host, followed by its query.
        Assert.StartsWith($"{shop.Address}Plugins/PostFinanceCheckout/Return?", (string)transaction["successUrl"]);

        //the payment info's button posts by AJAX and follows the answer
        var checkout = await shopper.GetAsync("/checkout");
        // The AJAX POST needs the checkout page's antiforgery token and returns JSON rather than a
        // redirect.
        var ajax = await shopper.PostAsync(StartPayment, [new("__RequestVerificationToken", HtmlForm.Hidden(checkout.Html, "__RequestVerificationToken"))], ajax: true);
        Assert.Equal(HttpStatusCode.OK, ajax.Status);
        var redirect = new Uri((string)ajax.Json["redirectUrl"]);
        // The AJAX path also creates a transaction, and it is pending at the API.
        Assert.Equal("PENDING", (string)shop.Transaction(TransactionId(redirect))["state"]);
    }

    [Fact]
    public async Task Additional_fee_is_in_the_checkout_totals_and_the_cart_transaction()
    {
        // The fee is restored when the test ends.
        await using var _ = await shop.ChangeSettingsAsync(s => s.AdditionalFee = 1.50m);
        using var shopper = await shop.NewShopperAsync();

        var checkout = (await shopper.GetAsync("/checkout")).Html;
        Assert.Contains("<td class=\"payment-fee\">CHF 1.50</td>", checkout);
        // 258.00 + 1.50 gives the 259.50 total shown on the checkout page.
        Assert.Contains("<td class=\"order-total\">CHF 259.50</td>", checkout);

        var transaction = shop.Transaction(TransactionId((await shopper.GetAsync(StartPayment)).Location));
        Assert.Equal(259.50m, (decimal)transaction["authorizationAmount"]);
        // The fee goes to the API as a separate line found by its HANDLING unique id, so the line
        // items still add up to 259.50.
        Assert.Equal(1.50m, (decimal)transaction["lineItems"]!.AsArray().Single(l => (string)l["uniqueId"] == PostFinanceHelper.HANDLING)["amountIncludingTax"]);
    }

    [Fact]
    public async Task Start_payment_without_a_cart_or_a_billing_address_ends_at_the_cart_or_with_the_plugin_message()
    {
        //an empty cart goes back to the cart page
        using var empty = await shop.NewShopperAsync(cart: false);
        // A plain GET with an empty cart is redirected to /cart, while AJAX returns the same
        // target as redirectUrl.
        Assert.Equal("/cart", (await empty.GetAsync(StartPayment)).Location.AbsolutePath);
        Assert.EndsWith("/cart", (string)(await empty.PostAsync(StartPayment, [], ajax: true)).Json["redirectUrl"]);

        //no billing address: the plugin's message, on its page or in the AJAX answer
        using var homeless = await shop.NewShopperAsync(billingAddress: false);
        // The message text comes from the host's Checkout.BillingAddress resource.
        var message = await shop.ResourceAsync("Checkout.BillingAddress");
        var page = await homeless.GetAsync(StartPayment);
        // This case answers 200 with a page, not a redirect.
        Assert.Equal(HttpStatusCode.OK, page.Status);
        Assert.Contains(message, WebUtility.HtmlDecode(page.Html));
        // For AJAX the message comes back as the exact error text in the JSON.
        Assert.Equal(message, (string)(await homeless.PostAsync(StartPayment, [], ajax: true)).Json["error"]);
    }

    [Fact]
    public async Task Lightbox_mode_opens_the_payment_page_by_the_api_script()
    {
        using var shopper = await shop.NewShopperAsync();
        await using (await shop.ChangeSettingsAsync(s => s.IntegrationMode = IntegrationMode.Lightbox))
        {
            var start = await shopper.GetAsync(StartPayment);

            // In lightbox mode the start goes to the plugin's Lightbox page instead of the payment
            // page.
            Assert.Equal("/Plugins/PostFinanceCheckout/Lightbox", start.Location.AbsolutePath);
            //Known limitation: the cart's lightbox page reads the pending checkout back under the hidden
            //key group (PostFinancePaymentManager.GetPendingCheckoutAttributesAsync, a.bzj = ""), never finds it and shows its "page not found"
            //message instead of the script; the test stops at what the program does.
            var lightbox = await shopper.GetAsync(start.Location.ToString());
            Assert.Contains(await shop.ResourceAsync("MelveVo.PostFinanceCheckout.Lightbox.PageNotFound"), WebUtility.HtmlDecode(lightbox.Html));
        }

        //an order placed before payment gets the lightbox page from the redirect handler: the script opens the payment page
        await using (await shop.ChangeSettingsAsync(s => { s.IntegrationMode = IntegrationMode.Lightbox; s.CreateOrderMode = CreateOrderMode.BeforePayment; }))
        {
            var checkout = await shopper.GetAsync("/checkout");
            var confirmed = await shopper.SubmitAsync(checkout, HtmlForm.Find(checkout.Html, "confirm-order"));
            // The redirect handler answers 200 with a page that loads the API's script, rather
            // than redirecting.
            var page = await shopper.GetAsync(confirmed.Location.ToString());
            Assert.Equal(HttpStatusCode.OK, page.Status);
            // The first https script source is the API's script, and its &amp; entities are turned
            // back into & before the request.
            var script = await shopper.GetAsync(System.Text.RegularExpressions.Regex.Match(page.Html, "<script src=\"(https://[^\"]+)\"").Groups[1].Value.Replace("&amp;", "&"));
            // The script assigns pageUrl as a JSON string literal, so deserializing it undoes any
            // escaping in the URL.
            var paymentPage = new Uri(System.Text.Json.JsonSerializer.Deserialize<string>(
                System.Text.RegularExpressions.Regex.Match(script.Html, "var pageUrl = (\"[^\"]+\");").Groups[1].Value)!);

            // Paying and following the redirects ends where the return handler sends the shopper.
            var completed = await shopper.FollowAsync(await shopper.PayAsync(paymentPage));

            var orderId = int.Parse(System.Web.HttpUtility.ParseQueryString(confirmed.Location.Query)["orderId"]!);
            Assert.Equal($"/checkout/completed/{orderId}", completed.Url.AbsolutePath);
            // The order was paid on the page that the script opened.
            Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(orderId)).PaymentStatus);
        }
    }

    [Fact]
    public async Task Return_after_payment_reaches_the_plugin_with_the_paid_transaction()
    {
        using var shopper = await shop.NewShopperAsync();
        var start = await shopper.GetAsync(StartPayment);

        // PayAsync's answer is not followed yet, so its Location can be checked first.
        var paid = await shopper.PayAsync(start.Location);

        // After payment the transaction is FULFILL at the API.
        Assert.Equal("FULFILL", (string)shop.Transaction(TransactionId(start.Location))["state"]);
        Assert.Equal("/Plugins/PostFinanceCheckout/Return", paid.Location.AbsolutePath);
        //Known limitation: the order is created from the pending checkout, which is never read back
        //(hidden key group in PostFinancePaymentManager.GetPendingCheckoutAttributesAsync, a.bzj = ""), so the return finds neither pending
        //checkout nor order and shows the plugin's "not paid" page instead of checkout completed.
        var landed = await shopper.FollowAsync(paid);
        // The return URL carries the order GUID that the message is formatted with.
        var orderGuid = System.Web.HttpUtility.ParseQueryString(paid.Location.Query)["orderGuid"];
        Assert.Equal(HttpStatusCode.OK, landed.Status);
        Assert.Contains(string.Format(await shop.ResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.WarningNoPaid"), orderGuid), WebUtility.HtmlDecode(landed.Html));

        //the order can't be created from the paid transaction: the money is kept (Failed), or given back (Reversed)
        Task<PostFinanceCreateOrderStatus> CreateOrderAsync() => shop.ServiceAsync<IPostFinancePaymentManager, PostFinanceCreateOrderStatus>(async manager =>
            (await manager.CreateOrderAsync(new Store { Id = 1 }, await manager.GetTransactionAsync(TransactionId(start.Location), 1), false, false, Guid.Parse(orderGuid!), shopper.Customer)).Status);
        // By default the manager reports Failed for the paid transaction.
        Assert.Equal(PostFinanceCreateOrderStatus.Failed, await CreateOrderAsync());
        // With RefundWhenOrderFails the same call reports Reversed instead, and the setting is
        // restored right after it.
        await using (await shop.ChangeSettingsAsync(s => s.RefundWhenOrderFails = true))
            Assert.Equal(PostFinanceCreateOrderStatus.Reversed, await CreateOrderAsync());
        // The reversal refunds the whole 258.00 that was paid.
        Assert.Equal(258.00m, (decimal)shop.Transaction(TransactionId(start.Location))["refundedAmount"]);
    }

    [Fact]
    public async Task Cancel_on_the_payment_page_fails_the_transaction_and_leads_back_to_the_cart()
    {
        using var shopper = await shop.NewShopperAsync();
        var start = await shopper.GetAsync(StartPayment);

        // The "cancel" action on the stub's page stands for the shopper cancelling.
        var cancelled = await shopper.PayAsync(start.Location, "cancel");

        // A cancelled payment leaves the transaction FAILED.
        Assert.Equal("FAILED", (string)shop.Transaction(TransactionId(start.Location))["state"]);
        Assert.Equal("/Plugins/PostFinanceCheckout/Cancel", cancelled.Location.AbsolutePath);
        //Known limitation: the cancel handler looks for the pending checkout, which is never read back
        //(PostFinancePaymentManager.GetPendingCheckoutAttributesAsync), so it shows its "order not found" page with the link to the cart instead
        //of clearing the pending checkout with the cancel notice.
        var landed = await shopper.FollowAsync(cancelled);
        // The cancel URL carries the order GUID that the message is formatted with.
        var orderGuid = System.Web.HttpUtility.ParseQueryString(cancelled.Location.Query)["orderGuid"];
        Assert.Equal(HttpStatusCode.OK, landed.Status);
        Assert.Contains(string.Format(await shop.ResourceAsync("Payment.PostFinanceCheckout.ReturnHandler.Errors.OrderNotFound"), orderGuid), WebUtility.HtmlDecode(landed.Html));
        // The page links back to the cart.
        Assert.Contains("href=\"/cart\"", landed.Html);
    }

    [Fact]
    public async Task Order_before_payment_goes_from_confirm_through_the_redirect_handler_to_checkout_completed()
    {
        using var shopper = await shop.NewShopperAsync();
        // The mode is restored when the test ends.
        await using var _ = await shop.ChangeSettingsAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);

        var (orderId, paymentPage, completed) = await shop.PlaceOrderAsync(shopper);

        Assert.Equal($"/checkout/completed/{orderId}", completed.Url.AbsolutePath);
        var order = await shop.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // In this mode the transaction id is stored as the order's authorization transaction id.
        Assert.Equal(TransactionId(paymentPage).ToString(), order.AuthorizationTransactionId);
        var transaction = shop.Transaction(TransactionId(paymentPage));
        Assert.Equal(order.OrderTotal, (decimal)transaction["authorizationAmount"]);
        Assert.Equal("CHF", (string)transaction["currency"]);
        Assert.Equal(["BOOTS-01", "VOUCHER-50"], transaction["lineItems"]!.AsArray().Where(l => (string)l["type"] == "PRODUCT").Select(l => (string)l["sku"]));
        // The line items add up to the order total, including shipping.
        Assert.Equal(order.OrderTotal, transaction["lineItems"]!.AsArray().Sum(l => (decimal)l["amountIncludingTax"]));
        Assert.Equal("Zürich", (string)transaction["billingAddress"]!["city"]);
        Assert.Equal("Keller", (string)transaction["shippingAddress"]!["familyName"]);
        // The order GUID in the metadata links the transaction to the order.
        Assert.Equal(order.OrderGuid.ToString(), (string)transaction["metaData"]!["OrderGuid"]);
    }

    [Fact]
    public async Task Signed_webhook_applies_the_paid_state_to_the_order_before_the_shopper_returns()
    {
        using var shopper = await shop.NewShopperAsync();
        await using var _ = await shop.ChangeSettingsAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        // Without payment the order stays Pending, which shows that the change below comes from
        // the webhook.
        var (orderId, paymentPage, _) = await shop.PlaceOrderAsync(shopper, pay: false);
        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(orderId)).PaymentStatus);

        // The shopper does not follow the return redirect, so only a webhook can mark the order
        // paid.
        await shopper.PayAsync(paymentPage);
        await shop.Webhooks.WhenIdleAsync();

        var id = TransactionId(paymentPage);
        // The comma after the id stops it matching a longer id that starts with the same digits.
        var deliveries = shop.Webhooks.Deliveries.Where(d => d.Body.Contains($"\"entityId\":{id},")).ToList();
        Assert.NotEmpty(deliveries);
        // Each delivery for this transaction answered 200, so the host accepted its signature.
        Assert.All(deliveries, d => Assert.Equal(200, d.Status));
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(orderId)).PaymentStatus);
    }

    [Fact]
    public async Task Webhook_without_a_valid_signature_is_refused()
    {
        using var browser = shop.Admin();
        // A notification body for space 1001 of the kind the webhook endpoint receives.
        const string body = "{\"entityId\":100001,\"listenerEntityId\":1472041829003,\"spaceId\":1001}";
        const string webhook = "/Plugins/PostFinanceCheckout/WebHook?storeId=1";

        var forged = new HttpRequestMessage(HttpMethod.Post, webhook) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        forged.Headers.TryAddWithoutValidation("x-signature", "algorithm=SHA256withECDSA, keyId=1001, signature=" + Convert.ToBase64String(new byte[70]));
        // A header shaped like the signature header, but carrying a signature the API did not
        // make, is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.SendAsync(forged)).Status);

        var unsigned = new HttpRequestMessage(HttpMethod.Post, webhook) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        // A request with no signature header is also refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.SendAsync(unsigned)).Status);
    }

    /// <summary>The controller's rule that a transaction is the cart transaction of that order GUID (private, so through reflection).</summary>
    static bool IsCreateModeTransaction(PostFinanceTransaction transaction, Guid orderGuid) =>
        (bool)typeof(PostFinanceCheckoutController).GetMethod("IsCreateModeTransaction", BindingFlags.NonPublic | BindingFlags.Static,
            [typeof(PostFinanceTransaction), typeof(Guid)])!.Invoke(null, [transaction, orderGuid])!;

    [Fact]
    public async Task Redirect_handler_reuses_an_open_transaction_replaces_a_failed_one_and_matches_them_to_the_order()
    {
        using var shopper = await shop.NewShopperAsync();
        // The cart transaction is created while the default settings still apply, before the mode
        // changes below.
        var cartPage = (await shopper.GetAsync(StartPayment)).Location;
        await using var _ = await shop.ChangeSettingsAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        var (orderId, firstPage, _) = await shop.PlaceOrderAsync(shopper, pay: false);
        var redirect = $"/Plugins/PostFinanceCheckout/Redirect?orderId={orderId}";

        //open: the same transaction again
        Assert.Equal(TransactionId(firstPage), TransactionId((await shopper.GetAsync(redirect)).Location));

        //failed: the shopper is offered a retry, which gets a new transaction
        var declined = await shopper.FollowAsync(await shopper.PayAsync(firstPage, "decline"));
        Assert.Contains($"href=\"{redirect}\"", declined.Html);
        var secondPage = (await shopper.GetAsync(redirect)).Location;
        // The retry gets a new transaction instead of the failed one.
        Assert.NotEqual(TransactionId(firstPage), TransactionId(secondPage));

        //paid: the order is completed and no further payment is offered
        Assert.EndsWith($"/checkout/completed/{orderId}", (await shopper.FollowAsync(await shopper.PayAsync(secondPage))).Url.AbsolutePath);
        var order = await shop.OrderAsync(orderId);
        var refused = await shopper.GetAsync(redirect);
        // For a paid order, the redirect handler shows a message with the order number and payment
        // status instead of a payment page.
        Assert.Contains(string.Format(await shop.ResourceAsync("MelveVo.PostFinanceCheckout.PaymentNotPossible"), order.CustomOrderNumber, order.PaymentStatus),
            WebUtility.HtmlDecode(refused.Html));

        //both attempts belong to the order, a transaction that merely names it does not; only the cart transaction is in create mode
        await shop.WithServicesAsync(async services =>
        {
            var manager = services.GetRequiredService<IPostFinancePaymentManager>();
            var first = await manager.GetTransactionAsync(TransactionId(firstPage), order.StoreId);
            var second = await manager.GetTransactionAsync(TransactionId(secondPage), order.StoreId);
            Assert.Equal(orderId, (await manager.GetNopOrderForTransactionAsync(first))?.Id);
            Assert.Equal(orderId, (await manager.GetNopOrderForTransactionAsync(second))?.Id);
            // This transaction has the order's GUID in its metadata, but its id belongs to no
            // attempt of the order.
            var foreign = new PostFinanceTransaction { Id = 1, MetaData = new() { ["OrderGuid"] = order.OrderGuid.ToString() } };
            // Null here shows that the order GUID in metadata is not enough to match a transaction
            // to an order.
            Assert.Null(await manager.GetNopOrderForTransactionAsync(foreign));

            var cart = await manager.GetTransactionAsync(TransactionId(cartPage), order.StoreId);
            var cartGuid = Guid.Parse(cart.MetaData["OrderGuid"]);
            // The cart transaction counts as create mode only for the GUID it was created with,
            // not for the order's GUID, and the order's own transaction never does.
            Assert.True(IsCreateModeTransaction(cart, cartGuid));
            Assert.False(IsCreateModeTransaction(cart, order.OrderGuid));
            Assert.False(IsCreateModeTransaction(second, order.OrderGuid));
            return true;
        });
    }
}
