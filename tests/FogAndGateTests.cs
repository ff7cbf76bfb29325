/*
 * Exercises the fog wall and the gate keeper barrier in a running host world. Each test sets scene
 * values, starts a host or clicks through the menu, moves players along z, steps the simulation,
 * and then checks positions, activation, hit points and colours. Damage figures in these tests
 * work out to 25 HP per second of exposure. The fog checks cover following the road, hurting and
 * pushing players, sparing downed ones, teleporting stragglers, resetting, and tinting. The
 * barrier checks cover pushing players back, pulsing, and hiding scenery beyond its line.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class FogAndGateTests : WorldTest
{
    /// <summary>
    /// The child object whose activeSelf shows whether the fog wall is up.
    /// </summary>
    private GameObject FogWall => Scene.fog.transform.Find("Fog_Layers_Container").gameObject;
    private float FogZ => Scene.fog.transform.position.z;
    /// <summary>
    /// The true argument also finds a renderer under an inactive child, so the tint can be read
    /// while the wall is hidden.
    /// </summary>
    private Color FogTint => Scene.fog.GetComponentInChildren<SpriteRenderer>(true).color;

    /// <summary>Starts the game with no traffic; the fog is at the road's back edge less 5 m.</summary>
    private void StartCalm()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        Host.Step();
    }

    [Fact]
    public void FogActivatesFollowsTheRoadHurtsAndPushesAndResets()
    {
        StartCalm();
        Assert.False(FogWall.activeSelf);
        Assert.Equal(-5f, FogZ);
        MoveTo(Player, 251f);
        Host.Step();
        Assert.True(FogWall.activeSelf);
        Assert.Equal(45f, FogZ);
        MoveTo(Player, 301f);
        Host.Step();
        Assert.Equal(95f, FogZ);

        PlayerCombat behind = Remote(85f).GetComponent<PlayerCombat>();
        MoveTo(Player, 90f);
        // Over 1 s the player 10 m behind the fog at 95 loses 25 HP, going from 100 to 75. The
        // host player at 90 is pushed to the fog line at 95 after losing only 25/60 HP, which is
        // one step's damage if a step is 1/60 s.
        Host.Run(1f);
        Assert.Equal(75f, behind.currentHP.Value, 1);
        Assert.Equal(95f, Player.transform.position.z);
        Assert.Equal(100f - 25f / 60f, Combat.currentHP.Value, 3);

        // After a reset the wall hides and the fog keeps its z of 95. The player behind it then
        // takes no further damage.
        Scene.fog.ResetFogStateServer();
        Host.Step();
        Assert.False(FogWall.activeSelf);
        Assert.Equal(95f, FogZ);
        float hp = behind.currentHP.Value;
        Host.Run(0.5f);
        Assert.Equal(hp, behind.currentHP.Value);
    }

    [Fact]
    public void FogWaitsUntilTheRoadBackEdgeHasMovedOverFiveMetres()
    {
        // With 5 m chunks the road's back edge moves in small steps. A fog z of -5 means the back
        // edge sits at 0.
        Scene.highway.chunkLength = 5f;
        StartCalm();
        PlayerCombat behind = Remote(-20f).GetComponent<PlayerCombat>();
        // At z 26 the safe zone front reaches 35, but the back edge has not yet moved more than 5
        // m, so the fog stays at -5 and the player at -20 is left alone.
        MoveTo(Player, 26f);
        Host.Run(0.5f);
        Assert.Equal(35f, Scene.highway.safeZoneFrontZ.Value);
        Assert.False(FogWall.activeSelf);
        Assert.Equal(-5f, FogZ);
        Assert.Equal(100f, behind.currentHP.Value);
        Assert.Equal(-20f, behind.transform.position.z);

        // At 31 the fog jumps to 5, which puts the back edge at 10, and starts hurting the player
        // at -20.
        MoveTo(Player, 31f);
        Host.Step();
        Assert.True(FogWall.activeSelf);
        Assert.Equal(5f, FogZ);
        Assert.True(behind.currentHP.Value < 100f);
    }

    [Fact]
    public void FogSparesDownedPlayersAndTeleportsThoseFarBehind()
    {
        StartCalm();
        MoveTo(Player, 251f);
        Host.Step();
        PlayerCombat downed = Remote(60f).GetComponent<PlayerCombat>();
        // Zero HP turns the player downed. A downed player 10 m behind the fog at 45 then loses no
        // more HP and stays where it is.
        downed.currentHP.Value = 0f;
        Host.Step();
        Assert.True(downed.isDowned.Value);
        downed.transform.position = new Vector3(0f, 0f, 35f);
        // 34 m behind the fog (z 11), the player stays put and loses 12.5 HP in 0.5 s. At 36 m
        // behind (z 9), one step moves it to (0, 2, 335).
        GameObject straggler = Remote(45f - 34f);
        Host.Run(0.5f);
        Assert.Equal(0f, downed.currentHP.Value);
        Assert.Equal(11f, straggler.transform.position.z);
        Assert.Equal(100f - 12.5f, straggler.GetComponent<PlayerCombat>().currentHP.Value, 1);

        straggler.transform.position = new Vector3(0f, 0f, 45f - 36f);
        Host.Step();
        Assert.Equal(new Vector3(0f, 2f, 350f - 15f), straggler.transform.position);
    }

    [Fact]
    public void FogTintFollowsTheBiomeAndTheTimeOfDay()
    {
        // A very long day keeps the clock at startHour between steps. Each hour's expected tint is
        // the biome colour multiplied by the time-of-day colour.
        Scene.dayNight.dayLengthSeconds = 1e7f;
        StartCalm();
        Host.Run(6f, 0.1f);
        Color outskirts = new Color(0.8f, 0.9f, 0.85f);
        Near(outskirts, FogTint);
        (float hour, Color tint)[] hours =
        {
            (22f, new Color(0.3f, 0.4f, 0.6f)), (3f, new Color(0.3f, 0.4f, 0.6f)), (6f, new Color(0.9f, 0.6f, 0.7f)),
            (18f, new Color(1f, 0.7f, 0.4f)), (12f, Color.white),
        };
        foreach ((float hour, Color tint) in hours)
        {
            Scene.dayNight.startHour = hour;
            Host.Step();
            Near(outskirts * tint, FogTint);
        }

        // After the player moves to 460, the fog's z lies in the arid desert biome, and the tint
        // changes to that biome's colour.
        MoveTo(Player, 460f);
        Host.Run(6f, 0.1f);
        Assert.Equal(BiomeType.AridDesert, Scene.highway.GetBiomeAtZ(FogZ).biomeType);
        Near(new Color(1f, 0.85f, 0.6f), FogTint);
    }

    private GameObject StartGateKeeper()
    {
        Scene.highway.carChancePerLane = 0f;
        Host.Step();
        // The buttons are found by their labels. The barrier's visual child is returned so that
        // its activation and position can be checked.
        Host.Click("GATE KEEPER MODE");
        Host.Click("HOST");
        Host.Step();
        return Scene.gateKeeper.transform.Find("GateKeeper_Visual_Layers").gameObject;
    }

    [Fact]
    public void GateKeeperBarrierHurtsAndPushesBeyondItAndPulses()
    {
        GameObject barrier = StartGateKeeper();
        Assert.True(barrier.activeSelf);
        Assert.Equal(35f, barrier.transform.position.z);
        PlayerCombat beyond = Remote(40f).GetComponent<PlayerCombat>();
        MoveTo(Player, 45f);
        SpriteRenderer layer = barrier.GetComponentInChildren<SpriteRenderer>();
        Light glow = barrier.GetComponentInChildren<Light>();
        float[] alpha = new float[60], light = new float[60];
        for (int i = 0; i < 60; i++)
        {
            Host.Step();
            alpha[i] = layer.color.a;
            light[i] = glow.intensity;
            // Alpha and light intensity rise and fall together: an alpha of 0.5 goes with an
            // intensity of 10, and 0.575 goes with 35. The assert checks that mapping on every one
            // of the 60 steps.
            Assert.Equal((alpha[i] - 0.5f) / 0.075f, (light[i] - 10f) / 25f, 3);
        }
        Assert.InRange(alpha.Min(), 0.5f, 0.51f);
        Assert.InRange(alpha.Max(), 0.565f, 0.575f);
        Assert.Equal(75f, beyond.currentHP.Value, 1);
        Assert.Equal(35f, Player.transform.position.z);
        Assert.Equal(100f - 25f / 60f, Combat.currentHP.Value, 3);
    }

    [Fact]
    public void BarrierPushesBackByItsForceOrToTheLineAndHidesWhatLiesAhead()
    {
        StartGateKeeper();
        MoveTo(Player, 35.1f);
        Host.Step();
        // At 0.1 m past the barrier line, one step pushes the player back by 16/60 m, so 35.1
        // becomes about 34.833. At 15 m past it, the push would overshoot, so the player is placed
        // on the line at 35 instead.
        Assert.Equal(35.1f - 16f / 60f, Player.transform.position.z, 4);
        MoveTo(Player, 50f);
        Host.Step();
        Assert.Equal(35f, Player.transform.position.z);

        Host.Run(0.5f);
        ChunkScenery[] chunks = Object.FindObjectsByType<ChunkScenery>(FindObjectsSortMode.None);
        // Scenery is active exactly when its chunk starts before z 35. Grass pieces past 35 still
        // exist, including some from the chunk at 25, but none of them is active.
        Assert.All(chunks, c => Assert.Equal(c.transform.position.z < 35f, c.SceneryContainer.gameObject.activeSelf));
        Transform[] pieces = All<GrassSpawner>().SelectMany(g => g.LocalContainers).SelectMany(p => p.Cast<Transform>()).ToArray();
        Assert.Contains(pieces, t => t.gameObject.activeSelf);
        Assert.DoesNotContain(pieces, t => t.gameObject.activeSelf && t.position.z > 35f);
        GrassSpawner first = All<GrassSpawner>().Single(g => g.transform.position.z == 25f);
        Assert.Contains(first.LocalContainers.SelectMany(p => p.Cast<Transform>()), t => t.position.z > 35f);
    }
}
