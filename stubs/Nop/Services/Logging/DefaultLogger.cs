// Stand-in for nopCommerce: Nop.Services.Logging.DefaultLogger
// (records go to the in-memory Log repository and to the application's console log).
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Helpers;

namespace Nop.Services.Logging;

public partial class DefaultLogger : ILogger
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Log> _logRepository;
    private readonly IWebHelper _webHelper;
    private readonly Microsoft.Extensions.Logging.ILogger _consoleLogger;

    public DefaultLogger(IHttpContextAccessor httpContextAccessor,
        IRepository<Log> logRepository,
        IWebHelper webHelper,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _logRepository = logRepository;
        _webHelper = webHelper;
        _consoleLogger = loggerFactory.CreateLogger("Nop.Services.Logging");
    }

    public virtual async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
    {
        var hasRequest = _httpContextAccessor.HttpContext != null;

        await _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = shortMessage,
            FullMessage = fullMessage,
            IpAddress = hasRequest ? _webHelper.GetCurrentIpAddress() : string.Empty,
            CustomerId = customer?.Id,
            PageUrl = hasRequest ? _webHelper.GetThisPageUrl(true) : string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        });

        var level = logLevel switch
        {
            LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            LogLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
            LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            _ => Microsoft.Extensions.Logging.LogLevel.Critical
        };
        Microsoft.Extensions.Logging.LoggerExtensions.Log(_consoleLogger, level, "{ShortMessage}", shortMessage);
    }

    public virtual Task InformationAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);
    }

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);
    }

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}
