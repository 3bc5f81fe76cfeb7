/*
 * Carries the payment plugin's admin configuration form between the code that builds it and the
 * view, as a mutable record derived from BaseNopModel. Each setting that can differ per store is
 * paired with a bool _OverrideForStore flag, read together with ActiveStoreScopeConfiguration to
 * tell which values the chosen store scope overrides. Integer mode ids are paired with SelectList
 * properties that hold their dropdown options. The nested PaymentMethodListModel rows hold the
 * payment method list, and the ConfigurationLocalizedModel entries hold per-language
 * RedirectionTip text. Being a record, equality compares property values, but the list properties
 * compare by reference.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        /// <summary>
        /// Only the three collections are created here, so callers can add to them without null
        /// checks; the SelectList and string properties stay null until the code building the model
        /// assigns them.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = new List<ConfigurationLocalizedModel>();
            AvailableMethods = new List<PaymentMethodListModel>();
            SelectedMethodIds = new List<string>();
        }

        /// <summary>
        /// Store id of the configuration scope being edited; in nopCommerce 0 stands for all
        /// stores, where the per-store override flags do not apply.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SpaceId")]
        public long SpaceId { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag belongs to the setting just above it and is a separate bool,
        /// so a setting whose own value is false or zero can still be told apart from one that is
        /// not overridden for the store.
        /// </summary>
        public bool SpaceId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.ApplicationUserId")]
        public long ApplicationUserId { get; set; }
        public bool ApplicationUserId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AuthenticationKey")]
        public string AuthenticationKey { get; set; }
        public bool AuthenticationKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.EnvironmentMode")]
        public int EnvironmentModeId { get; set; }
        public bool EnvironmentModeId_OverrideForStore { get; set; }
        public SelectList EnvironmentModeValues { get; set; }

        /// <summary>
        /// HasCredentials and the webhook fields below have no _OverrideForStore partner, so store
        /// scoping does not reach them through this model.
        /// </summary>
        public bool HasCredentials { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.WebhookUrl")]
        public string WebhookUrl { get; set; }
        public string WebhookUrlWarning { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.WebhookStatus")]
        public string WebhookStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.Methods")]
        public IList<string> SelectedMethodIds { get; set; }

        public string AllowedPaymentMethodConfigurationIds { get; set; }
        public bool AllowedPaymentMethodConfigurationIds_OverrideForStore { get; set; }

        /// <summary>
        /// Starts empty from the constructor, so an empty list alone does not show whether loading
        /// was attempted; MethodListLoaded and MethodListError are kept separately for that.
        /// </summary>
        public IList<PaymentMethodListModel> AvailableMethods { get; set; }
        public bool MethodListLoaded { get; set; }
        public string MethodListError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RefundWhenOrderFails")]
        public bool RefundWhenOrderFails { get; set; }
        public bool RefundWhenOrderFails_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.IntegrationMode")]
        public int IntegrationModeId { get; set; }
        public bool IntegrationModeId_OverrideForStore { get; set; }
        public SelectList IntegrationModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SendOrderLines")]
        public bool SendOrderLines { get; set; }
        public bool SendOrderLines_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SendAddresses")]
        public bool SendAddresses { get; set; }
        public bool SendAddresses_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.DisableProviderEmails")]
        public bool DisableProviderEmails { get; set; }
        public bool DisableProviderEmails_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RequireSignedWebhooks")]
        public bool RequireSignedWebhooks { get; set; }
        public bool RequireSignedWebhooks_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.Description")]
        public string Description { get; set; }
        public bool Description_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RedirectionTip")]
        public string RedirectionTip { get; set; }
        public bool RedirectionTip_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// One entry per language through ILocalizedModel, sitting alongside the store-level
        /// RedirectionTip above, so the tip text can be kept per language.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        /// <summary>
        /// One row of the payment method list; Selected and IsActive are independent bools, so the
        /// row keeps whether it is chosen in the form apart from its active state.
        /// </summary>
        public class PaymentMethodListModel
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public string State { get; set; }
            public string PaymentMethodName { get; set; }
            public string ImageUrl { get; set; }
            public bool IsActive { get; set; }
            public bool Selected { get; set; }
        }

        /// <summary>
        /// LanguageId ties each entry to one language, and RedirectionTip reuses the parent's
        /// resource key so the localized field shows the same label as the store-level one.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }
    }
}
