using UnityEngine;
using Unity.Netcode;
using System.IO;

/// <summary>
/// The local player's money and settings, kept in a profile saved as JSON in the persistent data
/// folder. Rewards for the whole team arrive through AddMoneyToAllClientRpc.
/// </summary>
public class EconomyManager : NetworkBehaviour
{
    public static EconomyManager Instance;
    public static PlayerProfile Profile;

    private static string ProfilePath => Path.Combine(Application.persistentDataPath, "profile.json");

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }

        Profile = File.Exists(ProfilePath) ? JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(ProfilePath)) : new PlayerProfile();
    }

    public static void SaveProfile()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(ProfilePath, JsonUtility.ToJson(Profile, true));
    }

    public void AddMoneyLocal(int amount)
    {
        Profile.totalMoney += amount;
        SaveProfile();
    }

    public void RemoveMoneyLocal(int amount)
    {
        Profile.totalMoney -= amount;
        SaveProfile();
    }

    [Rpc(SendTo.ClientsAndHost)]
    public void AddMoneyToAllClientRpc(int amount)
    {
        AddMoneyLocal(amount);
    }
}
