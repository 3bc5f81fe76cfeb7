/*
 * Builds internal order notes from a PostFinance transaction and keeps the order's payment method
 * custom value in step with the transaction's method and connector names. AddOrderNoteAsync writes
 * one line per field that carries data, skipping blank strings, amounts of zero or below and unset
 * timestamps, then saves the note hidden from the customer.
 * SynchronizePaymentMethodCustomValueAsync builds a label from the method and connector names,
 * reloads the order, and rewrites the order's custom values XML only when the stored label differs
 * from the new one.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
    using MelveVo.Plugin.Payments.PostFinanceCheckout.Infrastructure;
    using Nop.Core;
    using Nop.Core.Domain.Orders;
    using Nop.Services.Orders;

    /// <inheritdoc cref="IPostFinancePaymentManager"/>
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        /// <inheritdoc />
        public async Task AddOrderNoteAsync(Order order, PostFinanceTransaction transaction)
        {
            var stringBuilder = new StringBuilder();

            _ = stringBuilder.AppendLine("# attempt made via PostFinance Plugin #");

            // The order's current payment status is written as the wanted status, next to the
            // state PostFinance reports a few lines below.
            _ = stringBuilder.AppendLine($"Wanted statuses: {order.PaymentStatus}");
            _ = stringBuilder.AppendLine($"Transaction Id: {transaction.Id}");

            _ = stringBuilder.AppendLine($"State: {transaction.State}");
            if (!string.IsNullOrWhiteSpace(transaction.Environment))
                _ = stringBuilder.AppendLine($"Environment: {transaction.Environment}");
            if (!string.IsNullOrWhiteSpace(transaction.CompletionBehavior))
                _ = stringBuilder.AppendLine($"Completion Behavior: {transaction.CompletionBehavior}");
            _ = stringBuilder.AppendLine($"Version: {transaction.Version}");

            // Amounts are listed only when above zero, formatted with the transaction's currency
            // code.
            if (transaction.CompletedAmount > decimal.Zero)
                _ = stringBuilder.AppendLine($"Completed Amount: {FormatAmount(transaction.CompletedAmount, transaction.Currency)}");

            if (transaction.RefundedAmount > decimal.Zero)
                _ = stringBuilder.AppendLine($"Refunded Amount: {FormatAmount(transaction.RefundedAmount, transaction.Currency)}");

            // Each timestamp gets its own line only when it is set, so an unset value leaves no
            // line at all.
            if (transaction.CreatedOn.HasValue)
                _ = stringBuilder.AppendLine($"Created On: {FormatUtcTimestamp(transaction.CreatedOn)}");

            if (transaction.AuthorizedOn.HasValue)
                _ = stringBuilder.AppendLine($"Authorized On: {FormatUtcTimestamp(transaction.AuthorizedOn)}");

            if (transaction.CompletedOn.HasValue)
                _ = stringBuilder.AppendLine($"Completed On: {FormatUtcTimestamp(transaction.CompletedOn)}");

            if (transaction.FailedOn.HasValue)
                _ = stringBuilder.AppendLine($"Failed On: {FormatUtcTimestamp(transaction.FailedOn)}");

            if (transaction.AuthorizationTimeoutOn.HasValue)
                _ = stringBuilder.AppendLine($"Authorization Timeout On: {FormatUtcTimestamp(transaction.AuthorizationTimeoutOn)}");

            if (transaction.CompletionTimeoutOn.HasValue)
                _ = stringBuilder.AppendLine($"Completion Timeout On: {FormatUtcTimestamp(transaction.CompletionTimeoutOn)}");

            if (!string.IsNullOrWhiteSpace(transaction.MerchantReference))
                _ = stringBuilder.AppendLine($"Merchant Reference: {transaction.MerchantReference}");

            // The order GUID from the transaction metadata is the same value
            // GetNopOrderForTransactionAsync uses to find the order, and it is listed only when
            // present.
            string orderGuid = transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataOrderGuid);
            if (!string.IsNullOrWhiteSpace(orderGuid))
                _ = stringBuilder.AppendLine($"Metadata {PostFinanceCheckoutDefaults.MetadataOrderGuid}: {orderGuid}");

            long paymentConnectorId = PostFinanceLocalizedText.GetId(transaction.PaymentConnectorConfiguration);
            string connectorName = transaction.GetConnectorName();
            // The connector line appears when there is either an id above zero or a non-blank
            // name; a null name prints as unknown.
            if (paymentConnectorId > 0 || !string.IsNullOrWhiteSpace(connectorName))
                _ = stringBuilder.AppendLine($"Payment Connector: {connectorName ?? "unknown"} (id: {paymentConnectorId})");

            string paymentMethodName = transaction.GetPaymentMethodName();
            if (!string.IsNullOrWhiteSpace(paymentMethodName))
                _ = stringBuilder.AppendLine($"Payment Method: {paymentMethodName}");

            // The failure text comes from DescribeFailureReason, and a blank result adds no line.
            string failureReason = PostFinanceLocalizedText.DescribeFailureReason(transaction.FailureReason);
            if (!string.IsNullOrWhiteSpace(failureReason))
                _ = stringBuilder.AppendLine($"Failure Reason: {failureReason}");

            if (!string.IsNullOrWhiteSpace(transaction.UserFailureMessage))
                _ = stringBuilder.AppendLine($"User Failure Message: {transaction.UserFailureMessage}");

            // The note is saved with displayToCustomer set to false, so the customer does not see
            // it.
            await SaveOrderNoteAsync(order, stringBuilder.ToString(), displayToCustomer: false);
        }

        /// <summary>
        /// The label is the PayByPrefix value followed by the names in parentheses, for example
        /// method Visa and connector Acquirer give the prefix plus " (Visa, Acquirer)".
        /// </summary>
        private async Task SynchronizePaymentMethodCustomValueAsync(Order order, PostFinanceTransaction transaction)
        {
            var candidates = new List<string>();
            string paymentMethodName = transaction.GetPaymentMethodName();
            string connectorName = transaction.GetConnectorName();

            if (!string.IsNullOrWhiteSpace(paymentMethodName))
                candidates.Add(paymentMethodName.Trim());

            // The connector is added only when it differs from the method name after trimming and
            // ignoring case, so "Visa" and " visa " give a single entry.
            if (!string.IsNullOrWhiteSpace(connectorName) &&
                !string.Equals(connectorName.Trim(), paymentMethodName?.Trim(), StringComparison.OrdinalIgnoreCase))
                candidates.Add(connectorName.Trim());

            // When neither name is found, the label is the prefix alone.
            string methodLabel = PostFinanceCheckoutDefaults.PayByPrefix
                + (candidates.Any() ? " (" + string.Join(", ", candidates) + ")" : "");

            // The order is reloaded by id, so the custom values read and written below come from
            // the stored record and not from the object passed in.
            order = await this._orderService.GetOrderByIdAsync(order.Id);

            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml, false);

            string methodCustomValueName = await this._localizationService.GetResourceAsync(
                "Plugins.Payments.PostFinanceCheckout.PaymentMethod");

            // A blank localized resource falls back to the fixed key "Payment Method".
            if (string.IsNullOrWhiteSpace(methodCustomValueName))
                methodCustomValueName = "Payment Method";

            // Nothing is written when the stored value already matches exactly, or when no names
            // were found and some value is already stored; in the second case an earlier label is
            // kept rather than replaced by the bare prefix.
            if (customValues.TryGetValue(methodCustomValueName, out var existingValue)
                && (string.Equals(existingValue.Value, methodLabel, StringComparison.Ordinal) || !candidates.Any()))
                return;

            customValues[methodCustomValueName] = methodLabel;

            // The whole custom value set is serialized back to XML and saved on the order.
            order.CustomValuesXml = customValues.SerializeToXml();
            await this._orderService.UpdateOrderAsync(order);
        }
    }
}
