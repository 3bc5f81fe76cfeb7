// Stand-in for nopCommerce: Nop.Services.Events.IEventPublisher (publishes an event to its consumers).
namespace Nop.Services.Events;

public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}
