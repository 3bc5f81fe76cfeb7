// Stand-in for nopCommerce: Nop.Services.Messages.NotifyData / NotifyType / NopMessageDefaults (stored notifications).
namespace Nop.Services.Messages;

public partial class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    /// <summary>Whether the message must be HTML-encoded when shown.</summary>
    public bool Encode { get; set; } = true;
}

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public static partial class NopMessageDefaults
{
    /// <summary>TempData key of the notification list (JSON).</summary>
    public static string NotificationListKey => "NotificationList";
}
