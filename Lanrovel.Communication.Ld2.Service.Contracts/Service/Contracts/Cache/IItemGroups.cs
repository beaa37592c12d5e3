using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// Item groups read their items cyclically, from a start time on, and push the changed values to
/// their client while enabled.
/// </summary>
public interface IItemGroups
{
    ItemGroupHandle Create(ClientHandle client, DateTime firstStart, TimeSpan interval, bool isEnabled);

    void Enable(ItemGroupHandle handle, bool isEnabled);

    void SetTime(ItemGroupHandle handle, TimeSpan interval);

    /// <summary>
    /// Restarts the cycle at <paramref name="restart"/> (UTC).
    /// </summary>
    void Rebase(ItemGroupHandle handle, DateTime restart);

    void Assign(ItemGroupHandle handle, ItemHandle[] items);

    void UnAssign(ItemGroupHandle handle, ItemHandle[] items);

    int CountItems(ItemGroupHandle handle);

    void Close(ItemGroupHandle handle);
}
