// Stand-in for nopCommerce: Nop.Core.Domain.Messages.MessageTemplate (message template entity; the plugin imports this namespace).
namespace Nop.Core.Domain.Messages;

public partial class MessageTemplate : BaseEntity
{
    public string Name { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsActive { get; set; }
}
