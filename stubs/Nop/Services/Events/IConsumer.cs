// Stand-in for nopCommerce: Nop.Services.Events.IConsumer<T> (event consumer, registered in the service collection).
namespace Nop.Services.Events;

public partial interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
