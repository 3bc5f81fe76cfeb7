// Stand-in for nopCommerce: Nop.Services.Logging.DefaultLogger (records go to the application's console log).
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;

namespace Nop.Services.Logging;

public partial class DefaultLogger : ILogger
{
    private readonly Microsoft.Extensions.Logging.ILogger _consoleLogger;

    public DefaultLogger(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _consoleLogger = loggerFactory.CreateLogger("Nop.Services.Logging");
    }

    /// <summary>
    /// Writes only to a Microsoft.Extensions.Logging logger and drops the customer argument,
    /// whereas nopCommerce's DefaultLogger stores a log record with the customer, IP address and
    /// page URL.
    /// </summary>
    protected virtual Task InsertLogAsync(LogLevel logLevel, string shortMessage, Exception exception)
    {
        var level = logLevel switch
        {
            LogLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
            LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            _ => Microsoft.Extensions.Logging.LogLevel.Error
        };
        Microsoft.Extensions.Logging.LoggerExtensions.Log(_consoleLogger, level, exception, "{ShortMessage}", shortMessage);
        return Task.CompletedTask;
    }

    public virtual Task InformationAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Information, message, exception);
    }

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Warning, message, exception);
    }

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception);
    }
}
