/*
 * Armor item asset: the number of hits it takes to break, and the slot it fills.
 */
using UnityEngine;

public class ArmorData : ItemData
{
    [Header("--- ЗАЩИТА ---")]
    public int hitsToBreak = 3;
    public EquipSlot equipSlot = EquipSlot.None;
}
