// Stand-in for nopCommerce: Nop.Core.Configuration.ISettings (marker of settings classes).
namespace Nop.Core.Configuration;

public partial interface ISettings
{
}
