/*
 * The item enums and the base item asset that weapons, magazines, medkits, armor and explosives
 * extend; modifiers of 1 and bonuses of 0 leave a weapon unchanged.
 */
using UnityEngine;

public enum ItemType { Weapon, AmmoBox, Magazine, Medkit, Armor, Attachment, Explosive, Food, Drink, Other }
public enum WeaponTier { Tier1, Tier2, Tier3 }
public enum WeaponCategory { Pistol, SMG, Shotgun, Assault, LMG, Marksman, Sniper }
/// <summary>
/// The enum's name text is used in ammo box names, such as "Caliber_9x19 AMMO".
/// </summary>
public enum Caliber { None, Caliber_9x19, Caliber_45ACP, Caliber_5_45x39, Caliber_5_56x45, Caliber_7_62x39, Caliber_7_62x51, Caliber_338LM, Shell_12x70 }
public enum AttachmentArchetype { None, Sight, Laser, Grip, Muzzle }
public enum EquipSlot { None, Vest, Helmet }

/// <summary>
/// Base item asset: name, icon, kind, caliber, capacity and the attachment modifiers (1 = no change).
/// </summary>
public class ItemData : ScriptableObject
{
    [Header("--- ОСНОВНОЕ ---")]
    public string itemName = "Item";
    public Texture2D icon;
    public ItemType type = ItemType.Other;
    public Caliber caliber = Caliber.None;
    public int maxCapacity = 1;

    [Header("--- МОДИФИКАТОРЫ АТТАЧМЕНТОВ ---")]
    public AttachmentArchetype attachmentArchetype = AttachmentArchetype.None;
    public float damageBonus = 0f;
    /// <summary>
    /// These multipliers default to 1, so an attachment that does not set one has no effect on that
    /// stat.
    /// </summary>
    public float fireRateModifier = 1f;
    public float verticalRecoilModifier = 1f;
    public float horizontalRecoilModifier = 1f;
    public float spreadModifier = 1f;
    public float adsSpeedModifier = 1f;
    public float adsZoomMultiplier = 1f;
    public bool isFlashlight = false;
    public float lightRange = 0f;
}
