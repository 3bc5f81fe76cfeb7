// Stand-in for nopCommerce: Nop.Services.Common.GenericAttributeService, over the in-memory IRepository<GenericAttribute>
// (key group = entity class name). Values are strings, converted as SettingService converts setting values.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Common;

public partial class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    protected virtual GenericAttribute FindAttribute(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;

        // Queries the repository table on each lookup, whereas nopCommerce reads an entity's
        // attributes through its static cache.
        return _genericAttributeRepository.Table.FirstOrDefault(attribute => attribute.EntityId == entity.Id
            && attribute.KeyGroup == keyGroup
            && attribute.StoreId == storeId
            && attribute.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var attribute = FindAttribute(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return Task.FromResult(defaultValue);

        return Task.FromResult((TPropType)SettingService.FromStoredValue(attribute.Value, typeof(TPropType)));
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(key);

        var valueStr = SettingService.ToStoredValue(value, typeof(TPropType));

        var attribute = FindAttribute(entity, key, storeId);
        if (attribute != null)
        {
            if (string.IsNullOrWhiteSpace(valueStr))
            {
                await _genericAttributeRepository.DeleteAsync(attribute);
                return;
            }

            attribute.Value = valueStr;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
            return;
        }

        if (string.IsNullOrWhiteSpace(valueStr))
            return;

        await _genericAttributeRepository.InsertAsync(new GenericAttribute
        {
            EntityId = entity.Id,
            KeyGroup = entity.GetType().Name,
            Key = key,
            Value = valueStr,
            StoreId = storeId,
            CreatedOrUpdatedDateUTC = DateTime.UtcNow
        });
    }
}
