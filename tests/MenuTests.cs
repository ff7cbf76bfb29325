/*
 * Drives the start menu by its button labels: each click on a mode toggle flips its static flag,
 * HOST or CLIENT starts the game, and the menu is gone after the next step.
 */
using UnityEngine;
using UnityStandIn;
using Xunit;

public class MenuTests : GameTest
{
    [Fact]
    public void TogglesSetTheModesAndHostOrClientStartsTheGame()
    {
        Host.Step();
        Host.Click("GATE KEEPER MODE");
        Host.Click("CHALLENGE: NO CIVILIAN CASUALTIES");
        Host.Click("MUTATOR: INCREASED ENEMY SPEED");
        Assert.True(NetworkMenu.IsGateKeeperMode && NetworkMenu.ChallengeNoCivilianCasualties && NetworkMenu.MutatorIncreasedSpeed);
        Host.Click("GATE KEEPER MODE");
        Assert.False(NetworkMenu.IsGateKeeperMode);

        Host.Click("HOST");

        Assert.True(NetworkMenu.IsGameActive);
        Assert.True(Scene.network.IsHost);
        Assert.NotNull(Player);
        Assert.True(Player.GetComponent<PlayerCombat>().IsOwner);
        // Before any step the fog waits at -9999; after one step it sits behind the highway's
        // safe-zone front.
        Assert.Equal(-9999f, Scene.fog.transform.position.z);
        Host.Step();
        Assert.Null(Host.Find("HOST"));
        Assert.Equal(Scene.highway.safeZoneFrontZ.Value - 6 * 50f - 5f, Scene.fog.transform.position.z);

        // A second start on a fresh scene checks the client path.
        NewStart();
        Host.Step();
        Host.Click("CLIENT");

        Assert.True(NetworkMenu.IsGameActive);
        Assert.True(Scene.network.IsClient && !Scene.network.IsServer);
        Assert.True(Player.GetComponent<PlayerCombat>().IsOwner);
        Host.Step();
        Assert.Null(Host.Find("CLIENT"));
    }
}
