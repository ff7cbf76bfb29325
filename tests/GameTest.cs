using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty stand-in scene and the game's scene built by the example's
/// GameScene; the game's static state is put back as a fresh start of play would have it.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected GameScene Scene;

    protected GameTest()
    {
        Host.DataPath = Path.Combine(Path.GetTempPath(), "highway-test-" + Guid.NewGuid().ToString("N"));
        NewStart();
    }

    /// <summary>A new start of play on the same data folder: empty scene, static flags cleared, the scene built.</summary>
    protected void NewStart()
    {
        Host.Reset();
        NetworkMenu.IsGameActive = false;
        NetworkMenu.IsGateKeeperMode = false;
        NetworkMenu.ChallengeNoCivilianCasualties = false;
        NetworkMenu.MutatorIncreasedSpeed = false;
        TacticalShopUI.IsLocalOpen = false;
        TacticalInventoryUI.IsLocalOpen = false;
        PlayerCombat.IsMatchLost.Value = false;
        Scene = GameScene.Build();
    }

    /// <summary>Draws the menu, then clicks HOST on it.</summary>
    protected void StartHost()
    {
        Host.Step();
        Host.Click("HOST");
    }

    protected GameObject Player => Scene.LocalPlayer;
    protected PlayerCombat Combat => Player.GetComponent<PlayerCombat>();

    protected static void Walk(GameObject player, float metresPerSecond, float seconds)
    {
        CharacterController cc = player.GetComponent<CharacterController>();
        for (float t = 0f; t < seconds; t += Host.FrameTime)
        {
            cc.Move(Vector3.forward * (metresPerSecond * Host.FrameTime));
            Host.Step();
        }
    }

    public void Dispose()
    {
        if (Directory.Exists(Host.DataPath)) Directory.Delete(Host.DataPath, true);
        Assert.Empty(Host.Exceptions);
    }
}
