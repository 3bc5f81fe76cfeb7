// Stand-in for nopCommerce: Nop.Services.Messages.INotificationService (messages shown on the next page).
namespace Nop.Services.Messages;

public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}
