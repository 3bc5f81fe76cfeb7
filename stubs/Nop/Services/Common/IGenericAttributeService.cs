// Stand-in for nopCommerce: Nop.Services.Common.IGenericAttributeService (key/value pairs attached to entities).
using Nop.Core;

namespace Nop.Services.Common;

public partial interface IGenericAttributeService
{
    /// <summary>Value saved for the entity under the key in the store, converted to TPropType; else the default value.</summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Saves the value for the entity under the key in the store; a null or empty value deletes it.</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}
