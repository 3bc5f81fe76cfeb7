// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Models.Common.SystemWarningModel (one admin system warning).
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

public partial record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    public bool DontEncode { get; set; }
}
