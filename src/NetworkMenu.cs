using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// The start menu: mode toggles, the HOST and CLIENT buttons. The flags are static so every script can read
/// them; while no game is active the menu is drawn and the world scripts stand still.
/// </summary>
public class NetworkMenu : MonoBehaviour
{
    public static bool IsGameActive = false;
    public static bool IsGateKeeperMode = false;
    public static bool ChallengeNoCivilianCasualties = false;
    public static bool MutatorIncreasedSpeed = false;

    [Header("--- ОРУЖИЕ ВРАГОВ ---")]
    public List<WeaponData> availableWeapons = new List<WeaponData>();

    private void OnGUI()
    {
        if (IsGameActive) return;

        GUI.Box(new Rect(20f, 20f, 320f, 258f), "HIGHWAY // NETWORK MENU");
        IsGateKeeperMode = GUI.Toggle(new Rect(35f, 55f, 290f, 24f), IsGateKeeperMode, "GATE KEEPER MODE");
        ChallengeNoCivilianCasualties = GUI.Toggle(new Rect(35f, 83f, 290f, 24f), ChallengeNoCivilianCasualties, "CHALLENGE: NO CIVILIAN CASUALTIES");
        MutatorIncreasedSpeed = GUI.Toggle(new Rect(35f, 111f, 290f, 24f), MutatorIncreasedSpeed, "MUTATOR: INCREASED ENEMY SPEED");

        if (GUI.Button(new Rect(35f, 150f, 290f, 50f), "HOST") && NetworkManager.Singleton.StartHost())
        {
            IsGameActive = true;
            if (FogZoneManager.Instance != null) FogZoneManager.Instance.ResetFogStateServer();
        }

        if (GUI.Button(new Rect(35f, 208f, 290f, 50f), "CLIENT") && NetworkManager.Singleton.StartClient())
        {
            IsGameActive = true;
        }
    }
}
