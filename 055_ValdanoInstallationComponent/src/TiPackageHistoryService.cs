/*
 * Contract that receives inventory change events and returns history entries for an inventory item
 * or for an item id.
 */
using System.Collections.Generic;

namespace Valdano.Installation.Component
{
    public interface TiPackageHistoryService
    {
        void InventoryItemChangedEvent(object sender, InventoryItemChangedEventArgs e);
        List<TsHistoryEntry> GetHistoryItems(Interfaces.Services.Inventory.TcInventoryItem item);
        List<TsHistoryEntry> GetHistoryItems(string id);
    }
}
