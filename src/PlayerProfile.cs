using System.Collections.Generic;

[System.Serializable]
public class EquippedWeaponSkin
{
    public string weaponName;
    public string skinId;
}

/// <summary>
/// What persists between runs: money, sound volumes, unlocked skins and the skin equipped per weapon.
/// </summary>
[System.Serializable]
public class PlayerProfile
{
    public int totalMoney = 0;
    public float worldEnvVol = 1f;
    public float enemyMoveVol = 1f;
    public float enemyHitVol = 1f;
    public float enemyWpnVol = 1f;
    public List<string> unlockedSkins = new List<string>();
    public List<EquippedWeaponSkin> equippedWeaponSkins = new List<EquippedWeaponSkin>();

    public string GetEquippedWeaponSkinId(string weaponName)
    {
        EquippedWeaponSkin equipped = equippedWeaponSkins.Find(s => s.weaponName == weaponName);
        return equipped != null && !string.IsNullOrEmpty(equipped.skinId) ? equipped.skinId : "weapon_default";
    }
}
