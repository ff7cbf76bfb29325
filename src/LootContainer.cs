using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

[System.Serializable]
public class LootEntry
{
    public ItemData item;
    public int amount;
    public int storedAmount;
    public string attachments;
    public string skinId;
}

/// <summary>
/// Something a player can search (car, corpse, delivery crate): its name and the drops it holds.
/// </summary>
public class LootContainer : NetworkBehaviour
{
    [Header("--- КОНТЕЙНЕР ---")]
    public string containerName = "CONTAINER";
    public List<LootEntry> guaranteedDrops = new List<LootEntry>();

    public NetworkVariable<bool> isSearchable = new NetworkVariable<bool>(false);

    public void AddGuaranteedDrop(ItemData item, int amount, int storedAmount = -1, string attachments = "", string skinId = "weapon_default")
    {
        guaranteedDrops.Add(new LootEntry { item = item, amount = amount, storedAmount = storedAmount, attachments = attachments, skinId = skinId });
    }
}
