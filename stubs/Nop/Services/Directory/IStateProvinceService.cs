// Stand-in for nopCommerce: Nop.Services.Directory.IStateProvinceService (states and provinces, kept in memory).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public partial interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
}
