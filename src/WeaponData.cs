using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class WeaponSkin
{
    public string skinId = "weapon_default";
}

public class WeaponData : ItemData
{
    [Header("--- КЛАСС ОРУЖИЯ ---")]
    public WeaponTier weaponTier = WeaponTier.Tier1;
    public WeaponCategory category = WeaponCategory.Pistol;

    [Header("--- БАЛЛИСТИКА ---")]
    public float damage = 20f;
    [Tooltip("Секунды между выстрелами")]
    public float fireRate = 0.2f;
    public int armorPenetration = 1;
    public float range = 40f;
    public float reloadTime = 2f;
    public float adsSpread = 0.01f;
    public float hipSpread = 0.04f;
    public bool isShotgun = false;
    public int pelletsCount = 1;

    [Header("--- БОЕПРИПАСЫ ---")]
    public ItemData defaultMagazine;
    public ItemData ammoBoxTemplate;
    public List<WeaponSkin> skins = new List<WeaponSkin>();

    [Header("--- ПУЛЯ И ЭФФЕКТЫ ---")]
    public AudioClip fireSound;
    public GameObject bulletPrefab;
    public float bulletSpeed = 250f;
    public float bulletDrop = 0f;
    public float bulletScale = 1f;
    public GameObject decalPrefab;
    public float decalScale = 1f;
    public GameObject bloodPrefab;
    public float bloodScale = 1f;
    public AudioClip bulletHitFlesh;
    public AudioClip bulletHitEnv;
}
