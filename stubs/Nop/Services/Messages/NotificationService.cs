// Stand-in for nopCommerce: Nop.Services.Messages.NotificationService.
// As nopCommerce: the list is kept as JSON in TempData under NopMessageDefaults.NotificationListKey, so it survives one
// redirect; the page that shows it deserializes IList<NotifyData> from that TempData entry.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public partial class NotificationService : INotificationService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode = true)
    {
        var context = _httpContextAccessor.HttpContext;
        // Without an HTTP context this stub drops the message, unlike nopCommerce, which passes
        // the context straight to GetTempData, and that throws on null.
        if (context == null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData.TryGetValue(NopMessageDefaults.NotificationListKey, out var value) && value != null
            ? JsonConvert.DeserializeObject<IList<NotifyData>>(value.ToString())
            : new List<NotifyData>();

        messages.Add(new NotifyData { Message = message, Type = type, Encode = encode });
        tempData[NopMessageDefaults.NotificationListKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Success, message, encode);
    }

    public virtual void WarningNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Warning, message, encode);
    }

    public virtual void ErrorNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Error, message, encode);
    }
}
