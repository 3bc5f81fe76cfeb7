// Stand-in for nopCommerce: Nop.Services.Events.EventPublisher
// (calls every IConsumer<TEvent> registered in the service collection; a failing consumer is logged and skipped).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public partial class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                // An exception thrown by the logger is not caught here, so it ends PublishAsync
                // before the remaining consumers run. nopCommerce ignores errors raised while
                // logging.
                var logger = _serviceProvider.GetService<ILogger>();
                if (logger != null)
                    await logger.ErrorAsync(exception.Message, exception);
            }
        }
    }
}
