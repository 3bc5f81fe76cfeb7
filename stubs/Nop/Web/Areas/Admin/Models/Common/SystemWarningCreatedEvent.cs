// Stand-in for nopCommerce: SystemWarningCreatedEvent (published by the admin system warnings page; consumers add warnings).
namespace Nop.Web.Areas.Admin.Models.Common;

public partial class SystemWarningCreatedEvent
{
    public SystemWarningCreatedEvent()
    {
        SystemWarnings = new List<SystemWarningModel>();
    }

    public IList<SystemWarningModel> SystemWarnings { get; }
}
