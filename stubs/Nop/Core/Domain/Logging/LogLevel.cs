// Stand-in for nopCommerce: Nop.Core.Domain.Logging.LogLevel.
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Information = 20,
    Warning = 30,
    Error = 40
}
