/*
 * Tests the plugin's payment manager on orders placed before payment, each paid through the hosted
 * page. Capture, void, full refund and partial refund are run by pressing the admin order page's
 * buttons, while the refund test calls the manager directly. Each test then reads the transaction
 * back from the stub API's store and the order from the host. Every press waits for the webhook
 * dispatcher to go idle, so notifications sent back by the stub API have already changed the order
 * before the asserts run. The last tests check the refundable-amount rules and how raw API state
 * strings resolve to plugin states.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace PostFinanceCheckout.Tests;

/// <summary>
/// The payment manager's jobs as the host's admin order page runs them: capture, refund, partial refund and
/// void change the transaction at the API stand-in and the order's payment status; then the rules they rest on.
/// The cart and order transactions and the webhook path are in <see cref="StorefrontTests"/>.
/// </summary>
[Collection(ShopCollection.Name)]
public class PaymentManagerTests(ShopFixture shop)
{
    /// <summary>An order placed before payment and paid on the hosted page (authorized only with <paramref name="authorizeOnly"/>).</summary>
    async Task<(int OrderId, long TransactionId)> PaidOrderAsync(bool authorizeOnly)
    {
        // The changed settings are restored when this helper returns, after the order is paid, so
        // the buttons pressed later run with the restored settings.
        await using var _ = await shop.ChangeSettingsAsync(s =>
        {
            s.CreateOrderMode = CreateOrderMode.BeforePayment;
            // Authorize-only leaves money to capture or void, and AuthorizeAndCapture leaves money
            // to refund.
            s.TransactMode = authorizeOnly ? TransactMode.Authorize : TransactMode.AuthorizeAndCapture;
        });
        using var shopper = await shop.NewShopperAsync();
        var (orderId, paymentPage, _) = await shop.PlaceOrderAsync(shopper);
        // Paying sends webhooks back to the host, and the order's payment status is only correct
        // once they have all been delivered.
        await shop.Webhooks.WhenIdleAsync();
        // This guards every test that uses the helper: an order that was not paid as asked fails
        // here and not in a later, less clear assert.
        Assert.Equal(authorizeOnly ? PaymentStatus.Authorized : PaymentStatus.Paid, (await shop.OrderAsync(orderId)).PaymentStatus);
        // The payment page URL carries the transaction id in its "id" query parameter.
        return (orderId, ShopFixture.TransactionId(paymentPage));
    }

    /// <summary>Presses a button of the host's admin order page and returns the errors it shows.</summary>
    async Task<List<string>> PressAsync(int orderId, string button, decimal? amount = null)
    {
        using var admin = shop.Admin();
        var page = await admin.GetAsync($"/Admin/Order/Edit/{orderId}");
        // The form is found by its button's name, so the pressed button is the one that gets
        // submitted.
        var form = HtmlForm.Find(page.Html, $"name=\"{button}\"");
        if (amount != null)
            form.Set("amountToRefund", amount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var result = await admin.SubmitAsync(page, form, button);
        Assert.Equal(System.Net.HttpStatusCode.OK, result.Status);
        // Capture, void and refund change the transaction at the stub API, which answers with
        // webhooks, so the order is read only after they are delivered.
        await shop.Webhooks.WhenIdleAsync();
        // Each error paragraph's inner text becomes one entry, and an empty list means the action
        // succeeded.
        return System.Text.RegularExpressions.Regex.Matches(result.Html, "<p class=\"error\">(.*?)</p>").Select(m => m.Groups[1].Value).ToList();
    }

    [Fact]
    public async Task Capture_completes_the_authorized_transaction_and_the_order_is_paid()
    {
        var (orderId, transactionId) = await PaidOrderAsync(authorizeOnly: true);
        // Checking the state first shows that the capture below is what moves the transaction on.
        Assert.Equal("AUTHORIZED", (string)shop.Transaction(transactionId)["state"]);

        Assert.Empty(await PressAsync(orderId, "captureorder"));

        var transaction = shop.Transaction(transactionId);
        // After capture the stub API reports FULFILL and not COMPLETED.
        Assert.Equal("FULFILL", (string)transaction["state"]);
        var order = await shop.OrderAsync(orderId);
        Assert.Equal(order.OrderTotal, (decimal)transaction["completedAmount"]);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The transaction id also serves as the capture reference on the order.
        Assert.Equal(transactionId.ToString(), order.CaptureTransactionId);
    }

    [Fact]
    public async Task Void_cancels_the_authorized_transaction_and_the_order_is_voided()
    {
        var (orderId, transactionId) = await PaidOrderAsync(authorizeOnly: true);

        Assert.Empty(await PressAsync(orderId, "voidorder"));

        Assert.Equal("VOIDED", (string)shop.Transaction(transactionId)["state"]);
        Assert.Equal(PaymentStatus.Voided, (await shop.OrderAsync(orderId)).PaymentStatus);
    }

    [Fact]
    public async Task Refunds_in_full_or_in_parts_are_made_at_the_api_and_recorded_on_the_order()
    {
        var (fullId, fullTransaction) = await PaidOrderAsync(authorizeOnly: false);
        Assert.Empty(await PressAsync(fullId, "refundorder"));
        var full = await shop.OrderAsync(fullId);
        // The refunded amount at the API must equal the whole order total.
        Assert.Equal(full.OrderTotal, (decimal)shop.Transaction(fullTransaction)["refundedAmount"]);
        Assert.Equal(PaymentStatus.Refunded, full.PaymentStatus);

        var (partId, partTransaction) = await PaidOrderAsync(authorizeOnly: false);
        // The amount goes into the page's amountToRefund field.
        Assert.Empty(await PressAsync(partId, "partialrefundorder", 50.00m));
        var part = await shop.OrderAsync(partId);
        Assert.Equal(50.00m, (decimal)shop.Transaction(partTransaction)["refundedAmount"]);
        Assert.Equal(PaymentStatus.PartiallyRefunded, part.PaymentStatus);
        // RefundedAmount on the order must match the API's refundedAmount.
        Assert.Equal(50.00m, part.RefundedAmount);

        //the rest in a second part refunds the order fully
        Assert.Empty(await PressAsync(partId, "partialrefundorder", part.OrderTotal - 50.00m));
        // For example, with a total of 258.00 the second part is 208.00, and 50.00 + 208.00 brings
        // refundedAmount up to the full total.
        Assert.Equal(part.OrderTotal, (decimal)shop.Transaction(partTransaction)["refundedAmount"]);
        Assert.Equal(PaymentStatus.Refunded, (await shop.OrderAsync(partId)).PaymentStatus);
    }

    [Fact]
    public async Task Refund_made_at_PostFinance_reaches_the_order_by_the_refund_webhook()
    {
        var (orderId, transactionId) = await PaidOrderAsync(authorizeOnly: false);

        //the merchant refunds in PostFinance's back office, not in nopCommerce
        shop.ApiState.CreateRefund(System.Text.Json.Nodes.JsonNode.Parse(
            $"{{\"externalId\":\"back-office-{transactionId}\",\"type\":\"MERCHANT_INITIATED_ONLINE\",\"transaction\":{transactionId},\"amount\":20.00}}").AsObject());
        // The refund exists only at the API, and the order learns of it only through the webhook
        // delivered here.
        await shop.Webhooks.WhenIdleAsync();

        var order = await shop.OrderAsync(orderId);
        // 20.00 is less than the order total, so the order becomes partially refunded, not
        // refunded.
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(20.00m, order.RefundedAmount);
    }

    [Fact]
    public async Task Refundable_amount_is_what_was_completed_and_not_yet_refunded()
    {
        var (authorizedId, authorizedTransaction) = await PaidOrderAsync(authorizeOnly: true);
        var (paidId, paidTransaction) = await PaidOrderAsync(authorizeOnly: false);

        // Calls the manager directly so its errors come back as RefundPaymentResult.Errors; a null
        // amount means a full refund, sent as AmountToRefund 0 with IsPartialRefund false.
        async Task<RefundPaymentResult> RefundAsync(int orderId, decimal? amount) =>
            await shop.WithServicesAsync(async services => await services.GetRequiredService<IPostFinancePaymentManager>().RefundAsync(new RefundPaymentRequest
            {
                Order = await shop.OrderAsync(orderId),
                AmountToRefund = amount ?? 0,
                IsPartialRefund = amount != null
            }));

        //an authorized transaction holds nothing to refund yet
        Assert.Contains($"Transaction {authorizedTransaction} cannot be refunded in state AUTHORIZED", Assert.Single((await RefundAsync(authorizedId, null)).Errors));

        //more than was paid is refused, without a refund at the API
        var total = (await shop.OrderAsync(paidId)).OrderTotal;
        // Assert.Single also requires that the refusal gives exactly one error.
        Assert.Contains("exceeds the refundable amount", Assert.Single((await RefundAsync(paidId, total + 1)).Errors));
        // The refused request must not reach the API, so its refundedAmount stays at zero.
        Assert.Equal(0m, (decimal)shop.Transaction(paidTransaction)["refundedAmount"]);

        //after the full refund nothing is left
        Assert.True((await RefundAsync(paidId, null)).Success);
        // Once the full refund succeeds, a second full refund finds nothing left and fails with
        // one error.
        Assert.Contains("Nothing is left to refund", Assert.Single((await RefundAsync(paidId, null)).Errors));
    }

    [Fact]
    public async Task Transaction_states_map_to_the_plugin_states()
    {
        // Lowercase "confirmed" and " PROCESSING " with spaces resolve like their canonical forms.
        // REFUNDED and a null state both fall to Unknown.
        var expected = new (string State, PostFinanceTransactionState Resolved)[]
        {
            ("CREATE", PostFinanceTransactionState.Open), ("PENDING", PostFinanceTransactionState.Open),
            ("confirmed", PostFinanceTransactionState.Open), (" PROCESSING ", PostFinanceTransactionState.Open),
            ("AUTHORIZED", PostFinanceTransactionState.Authorized), ("COMPLETED", PostFinanceTransactionState.Completed),
            ("FULFILL", PostFinanceTransactionState.Fulfill), ("DECLINE", PostFinanceTransactionState.Decline),
            ("FAILED", PostFinanceTransactionState.Failed), ("VOIDED", PostFinanceTransactionState.Voided),
            ("REFUNDED", PostFinanceTransactionState.Unknown), (null, PostFinanceTransactionState.Unknown)
        };

        // ResolveState runs inside a service scope, and each pair keeps the input string so a
        // failed comparison shows which state was mapped wrongly.
        var resolved = await shop.ServiceAsync<IPostFinancePaymentManager, (string, PostFinanceTransactionState)[]>(manager => Task.FromResult(
            expected.Select(e => (e.State, manager.ResolveState(new PostFinanceTransaction { State = e.State }))).ToArray()));

        // The arrays are compared element by element, so order and count must match the expected
        // table.
        Assert.Equal(expected, resolved);
        // A missing transaction also resolves to Unknown.
        Assert.Equal(PostFinanceTransactionState.Unknown,
            await shop.ServiceAsync<IPostFinancePaymentManager, PostFinanceTransactionState>(m => Task.FromResult(m.ResolveState(null))));
    }
}
