namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

/// <summary>
/// Plugin identity: system name, release, folder and name.
/// </summary>
public static class PluginLog
{
    public static string SystemName => "Payments.PostFinanceCheckout";
    public static string ReleaseVersion => "1.0.0";
    public static string Folder => "~/Plugins/Payments.PostFinanceCheckout";
    public static string Name => "PostFinanceCheckout";
}
