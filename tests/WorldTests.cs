/*
 * Checks the world around the road: chunk streaming and traffic clean-up, the biome route,
 * per-chunk scenery and grass built from seeds, grass billboards, biome triggers and their gizmos,
 * ambient audio and the day clock. WorldTest supplies lookup and fingerprint helpers. On lists
 * only a container's active children, and Layout turns them into one string, so two builds can be
 * compared exactly. Most tests start a host with no traffic, advance with Host.Step or Host.Run,
 * and move the player with MoveTo. MoveTo goes through the CharacterController, so collisions
 * apply, rather than setting the position directly.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Small shared helpers for the world tests (road, scenery, grass, fog, barrier...).</summary>
public abstract class WorldTest : GameTest
{
    /// <summary>
    /// Unsorted, so callers order the results themselves when order matters.
    /// </summary>
    protected static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    /// <summary>
    /// Only direct children are listed, and inactive ones are skipped.
    /// </summary>
    protected static Transform[] On(Transform box) => box.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToArray();
    /// <summary>
    /// Each piece contributes its name, local position, rotation angles and scale. Equal strings
    /// therefore mean the same pieces in the same order and places.
    /// </summary>
    protected static string Layout(params Transform[] boxes) =>
        string.Join(";", boxes.SelectMany(On).Select(t => t.name + t.localPosition + t.localRotation.eulerAngles + t.localScale));

    /// <summary>The player walks (CharacterController) straight to this Z.</summary>
    protected static void MoveTo(GameObject player, float z) =>
        player.GetComponent<CharacterController>().Move(new Vector3(0f, 0f, z - player.transform.position.z));

    protected GameObject Remote(float z)
    {
        // Connects a new client and places its player object at the given z, on the road's centre
        // line.
        GameObject p = Scene.network.ConnectClient().PlayerObject.gameObject;
        p.transform.position = new Vector3(0f, 0f, z);
        return p;
    }

    protected static void Near(Color expected, Color actual)
    {
        // Each channel may differ by less than 0.005.
        Assert.True(Mathf.Abs(expected.r - actual.r) < 0.005f && Mathf.Abs(expected.g - actual.g) < 0.005f &&
                    Mathf.Abs(expected.b - actual.b) < 0.005f && Mathf.Abs(expected.a - actual.a) < 0.005f, $"{expected} != {actual}");
    }
}

public class WorldTests : WorldTest
{
    [Fact]
    public void RoadSpawnsFromTheRouteAndAdvancesWithThePlayer()
    {
        // Every lane gets a car, so the rear chunk is sure to hold traffic.
        Scene.highway.carChancePerLane = 1f;
        StartHost();
        HighwayManager road = Scene.highway;
        ChunkScenery[] chunks = All<ChunkScenery>().OrderBy(c => c.transform.position.z).ToArray();
        // Six 50 m chunks centred every 50 m cover 0 to 300, and each uses its biome's chunk
        // prefab.
        Assert.Equal(new[] { 25f, 75f, 125f, 175f, 225f, 275f }, chunks.Select(c => c.transform.position.z));
        Assert.All(chunks, c => Assert.Equal(road.GetBiomeAtZ(c.transform.position.z).chunkPrefab.name + "(Clone)", c.name));
        Assert.Equal(300f, road.safeZoneFrontZ.Value);
        // Everything in the first chunk (z < 50), so it can be checked for removal after the road
        // advances.
        Object[] rearTraffic = All<CarSeats>().Where(c => c.transform.position.z < 50f).Cast<Object>()
            .Concat(All<EnemyAI>().Where(e => e.transform.position.z < 50f)).ToArray();
        Assert.NotEmpty(rearTraffic);

        Walk(Player, 6f, 0.5f);
        // The distance tracks the player's z.
        Assert.Equal(Player.transform.position.z, road.localDistance);
        Assert.True(road.localDistance > 2.9f);
        MoveTo(Player, 251f);
        Host.Step();

        // Reaching 251 moves the front 50 m on: the chunk at 25 and its traffic are destroyed, and
        // a chunk at 325 is added.
        Assert.Equal(350f, road.safeZoneFrontZ.Value);
        Assert.Equal(new[] { 75f, 125f, 175f, 225f, 275f, 325f }, All<ChunkScenery>().Select(c => c.transform.position.z).OrderBy(z => z));
        Assert.True(chunks[0] == null);
        Assert.All(rearTraffic, o => Assert.True(o == null));
        MoveTo(Player, 200f);
        Host.Step();
        // Walking back leaves the distance at the furthest z reached.
        Assert.Equal(251f, road.localDistance);
    }

    [Fact]
    public void RouteGivesEachBiomeItsSpanInOrderAndRepeats()
    {
        StartHost();
        HighwayManager road = Scene.highway;
        // Negative z falls in the first biome.
        Assert.Same(Scene.biomes[0], road.GetBiomeAtZ(-80f));
        var spans = new System.Collections.Generic.List<(BiomeData biome, int chunks)>();
        // Samples one point per 50 m chunk and merges consecutive chunks of the same biome into
        // spans. It stops once a sixth span begins, so the first five are complete.
        for (int k = 0; spans.Count < 6; k++)
        {
            BiomeData b = road.GetBiomeAtZ(k * 50f);
            // The start and end of a chunk share one biome.
            Assert.Same(b, road.GetBiomeAtZ(k * 50f + 49.99f));
            if (k > 0 && b == spans[^1].biome) spans[^1] = (b, spans[^1].chunks + 1);
            else spans.Add((b, 1));
        }
        for (int i = 0; i < 5; i++)
        {
            // Spans alternate between the first two biomes, each lasting 3 to 5 chunks.
            Assert.Same(Scene.biomes[i % 2], spans[i].biome);
            Assert.InRange(spans[i].chunks, 3, 5);
        }
        // With no biomes, the lookup returns null.
        road.biomes = new BiomeData[0];
        Assert.Null(road.GetBiomeAtZ(10f));
    }

    [Fact]
    public void ChunkSceneryIsBuiltPerSideFromItsSeedFollowsTheChunkAndGoesWithIt()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        // Built from the chunk centred at 25.
        ChunkScenery chunk = All<ChunkScenery>().Single(c => c.transform.position.z == 25f);
        int vines = 0;
        for (int k = 0; k < 16; k++)
        {
            // The first pass keeps the original seed; later passes use 350, 400 and so on up to
            // 1050.
            if (k > 0) chunk.chunkZSeed.Value = 300f + 50f * k;
            Host.Run(0.25f);
            Transform[] items = On(chunk.SceneryContainer);
            foreach (float side in new[] { -1f, 1f })
            {
                // For every seed, each side gets exactly one building at |x| of at least 25 and 3
                // to 5 trees at |x| of at least 17.
                Assert.Single(items, t => t.name.StartsWith("Building") && t.localPosition.x * side >= 25f);
                Assert.InRange(items.Count(t => t.name.StartsWith("Tree") && t.localPosition.x * side >= 17f), 3, 5);
            }
            // Everything stays within the chunk's 50 m length.
            Assert.All(items, t => Assert.InRange(t.localPosition.z, -25f, 25f));
            vines += items.Count(t => t.name.StartsWith("Vine") && t.localPosition.x == 0f);
        }
        // Across the 16 builds, vines on the centre line (x = 0) appear 2 to 6 times in total.
        Assert.InRange(vines, 2, 6);

        chunk.transform.position += new Vector3(0f, 0f, 2f);
        Host.Step();
        // After one step the scenery container sits back on the moved chunk.
        Assert.Equal(chunk.transform.position, chunk.SceneryContainer.position);
        Transform box = chunk.SceneryContainer;
        MoveTo(Player, 251f);
        Host.Step();
        // Once the road passes, the chunk and its scenery container are both destroyed.
        Assert.True(chunk == null && box == null);
    }

    [Fact]
    public void GrassIsLaidFromThePoolsDenserAtTheEdgesAndRelaidOnANewSeed()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        Host.Run(0.5f);
        foreach (GrassSpawner g in All<GrassSpawner>())
        {
            Transform[] pools = g.LocalContainers;
            string[] kinds = { "Grass", "Moss", "Trash" };
            for (int i = 0; i < 3; i++)
            {
                Assert.NotEmpty(On(pools[i]));
                Assert.All(On(pools[i]), t => Assert.StartsWith(kinds[i], t.name));
                // Each of the three pools holds only its own kind of piece and sits on the
                // spawner's position.
                Assert.Equal(g.transform.position, pools[i].position);
            }
            Transform[] laid = pools.SelectMany(On).ToArray();
            // All pieces stay inside 7.9 m either side of the centre and 24.4 m along the chunk.
            Assert.All(laid, t => { Assert.InRange(t.localPosition.x, -7.9f, 7.9f); Assert.InRange(t.localPosition.z, -24.4f, 24.4f); });
            // Each band's count is scaled to a per-column figure, as the names state, before the
            // two bands are compared.
            float edgePerColumn = laid.Count(t => Mathf.Abs(t.localPosition.x) > 5.5f) / 4f;
            float centrePerColumn = laid.Count(t => Mathf.Abs(t.localPosition.x) < 5.5f) / 7f;
            // The edges must be more than four times as dense as the centre.
            Assert.True(edgePerColumn > 4f * centrePerColumn, $"{edgePerColumn} vs {centrePerColumn}");
        }

        GrassSpawner spawner = All<GrassSpawner>()[0];
        Transform grass = spawner.LocalContainers[0];
        int before = On(grass).Length;
        // A new seed re-lays the grass on later frames.
        spawner.grassSeed.Value = 7;
        Host.Run(0.5f);
        int after = On(grass).Length;
        Assert.True(after < before, $"{after} vs {before}");
        // Surplus pieces are deactivated rather than destroyed, and the active ones come first in
        // child order.
        Assert.All(grass.Cast<Transform>().Skip(after), t => Assert.False(t.gameObject.activeSelf));
    }

    [Fact]
    public void SameSeedGivesTheSameLayoutAndANewSeedANewOne()
    {
        StartHost();
        Host.Run(0.5f);
        // The third chunk, centred at z = 125.
        ChunkScenery chunk = All<ChunkScenery>().OrderBy(c => c.transform.position.z).ToArray()[2];
        GrassSpawner grass = chunk.GetComponent<GrassSpawner>();
        int seed = grass.grassSeed.Value;
        string scenery = Layout(chunk.SceneryContainer), pieces = Layout(grass.LocalContainers);

        // Changing both seeds must change both layouts.
        chunk.chunkZSeed.Value = 1000f;
        grass.grassSeed.Value = seed + 1;
        Host.Run(0.5f);
        Assert.NotEqual(scenery, Layout(chunk.SceneryContainer));
        Assert.NotEqual(pieces, Layout(grass.LocalContainers));

        chunk.chunkZSeed.Value = 2000f;
        Host.Step(); // a build half done is restarted
        // The original scenery seed equals the chunk's own z.
        chunk.chunkZSeed.Value = chunk.transform.position.z;
        grass.grassSeed.Value = seed;
        Host.Run(0.5f);
        // Returning both seeds reproduces the original layouts exactly, even after the interrupted
        // build.
        Assert.Equal(scenery, Layout(chunk.SceneryContainer));
        Assert.Equal(pieces, Layout(grass.LocalContainers));
    }

    [Fact]
    public void GrassTurnsAboutYToTheCameraHeadingButNotForAStraightDownCamera()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        Host.Run(0.3f);
        Transform cam = Player.GetComponentInChildren<Camera>().transform;
        GrassBillboard[] blades = All<GrassBillboard>();
        Assert.NotEmpty(blades);
        // Horizontal unit vector for a heading of 70 degrees.
        Vector3 heading = new Vector3(Mathf.Sin(70f * Mathf.Deg2Rad), 0f, Mathf.Cos(70f * Mathf.Deg2Rad));

        cam.rotation = Quaternion.Euler(25f, 70f, 0f);
        Host.Step();
        // With a 25 degree pitch, blades face only the camera's horizontal heading.
        Assert.All(blades, b => Assert.True((b.transform.forward - heading).magnitude < 1e-3f, b.transform.forward.ToString()));
        cam.rotation = Quaternion.Euler(90f, 0f, 0f);
        Host.Step();
        // Looking straight down gives no usable heading, so blades keep the one they had.
        Assert.All(blades, b => Assert.True((b.transform.forward - heading).magnitude < 1e-3f, b.transform.forward.ToString()));
    }

    [Fact]
    public void PlayerEnteringABiomeZoneSetsTheBiomeAndLogsIt()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        Host.Step();
        MoveTo(Player, 150.5f);
        Host.Step();
        Assert.Equal(BiomeType.AridDesert, Scene.atmosphere.currentBiome);
        // The log names both the biome and the player who entered it.
        Assert.Contains(Host.Logs, l => l.Contains("AridDesert") && l.Contains(Player.name));
        MoveTo(Player, 0.5f);
        Host.Step();
        // Walking back into the first zone sets the first biome again.
        Assert.Equal(BiomeType.Outskirts, Scene.atmosphere.currentBiome);
    }

    [Fact]
    public void BiomeZoneWithoutAtmosphereLogsAnErrorAndDrawsItsGizmo()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        Object.Destroy(Scene.atmosphere.gameObject);
        Host.Step();
        MoveTo(Player, 150.5f);
        Host.Step();
        // Without an atmosphere object, entering a zone logs an error instead.
        Assert.Contains(Host.Logs, l => l.StartsWith("ERROR: [Biome Trigger]"));

        BiomeTrigger zone = All<BiomeTrigger>().Single(z => z.transform.position.z == 150.5f);
        zone.zoneGizmoColor = new Color(0.2f, 0.4f, 0.6f, 0.25f);
        // Gizmos for the zone at z = 150.5, centred 3 m up.
        var drawn = Host.DrawGizmos().Where(d => d.center == new Vector3(0f, 3f, 150.5f)).ToList();
        // A solid cube is drawn first, then a wire cube, both 30 × 6 × 1.
        Assert.Equal(new[] { "Cube", "WireCube" }, drawn.Select(d => d.kind));
        Assert.All(drawn, d => Assert.Equal(new Vector3(30f, 6f, 1f), d.size));
        // The solid cube uses the zone colour as it is.
        Near(zone.zoneGizmoColor, drawn[0].color);
        // The wire cube uses the same colour at full alpha.
        Near(new Color(0.2f, 0.4f, 0.6f, 1f), drawn[1].color);
    }

    /// <summary>Steps until a sound of that name starts; returns it and where it started, from the player.</summary>
    private (GameObject sound, Vector3 start) AwaitSound(string name)
    {
        GameObject sound = null;
        // Polls every 0.1 s for up to 25 s.
        for (int i = 0; i < 250 && sound == null; i++)
        {
            Host.Step(0.1f);
            sound = GameObject.Find(name);
        }
        // If the sound never started, sound is still null here and the test fails on it. The
        // offset is taken relative to the player.
        return (sound, sound.transform.position - Player.transform.position);
    }

    [Fact]
    public void AmbientLoopCrossfadesAndOneShotsMoveBesideTheRoadAndOverhead()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        GameObject remote = Remote(5f);
        Host.Run(0.25f);
        // Only the local player gets looping ambience; the remote player has none.
        Assert.Null(remote.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.loop));
        AudioSource[] loops = Player.GetComponentsInChildren<AudioSource>().Where(s => s.loop).ToArray();
        AudioSource first = loops.Single(s => s.isPlaying);
        Assert.Equal("Outskirts_loop", first.clip.name);
        // After 0.25 s the first loop is still fading in.
        Assert.InRange(first.volume, 0.2f, 0.3f);
        Host.Run(0.25f);
        // By 0.5 s it has settled at 0.4.
        Assert.Equal(0.4f, first.volume, 3);

        MoveTo(Player, 160f);
        Host.Run(0.25f);
        // The player carries exactly two looping sources, which alternate between biomes.
        AudioSource second = loops.Single(s => s != first);
        Assert.Equal("Arid Desert_loop", second.clip.name);
        // Halfway through the crossfade, both loops play, the new one rising and the old one
        // falling.
        Assert.True(second.isPlaying && first.isPlaying && second.volume > 0.2f && first.volume < 0.2f);
        Host.Run(0.25f);
        Assert.Equal(0.4f, second.volume, 3);
        // Once the new loop reaches 0.4, the old one stops.
        Assert.False(first.isPlaying);

        (GameObject outside, Vector3 o) = AwaitSound("Ambient_Outside_Wall_Sound");
        // The wall sound starts 24.5 to 45.5 m to either side of the player and 0.8 to 8.2 m up.
        Assert.InRange(Mathf.Abs(o.x), 24.5f, 45.5f);
        Assert.InRange(o.y, 0.8f, 8.2f);
        Vector3 at = outside.transform.position;
        Host.Step(0.1f);
        // It keeps moving after it starts.
        Assert.NotEqual(at, outside.transform.position);
        (GameObject sky, Vector3 s) = AwaitSound("Ambient_Sky");
        // By the time the sky sound starts, the wall sound has been removed.
        Assert.True(outside == null);
        // The sky sound starts 80 to 120 m up and 140 to 150 m ahead of or behind the player.
        Assert.InRange(s.y, 80f, 120f);
        Assert.InRange(Mathf.Abs(s.z), 140f, 150f);
        at = sky.transform.position;
        Host.Step(0.1f);
        Assert.NotEqual(at, sky.transform.position);
        Host.Run(6f, 0.1f);
        // It is gone within 6 s.
        Assert.True(sky == null);
    }

    [Fact]
    public void AmbientSoundsAreRemovedWhenTheGameStops()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        GameObject outside = AwaitSound("Ambient_Outside_Wall_Sound").sound;
        NetworkMenu.IsGameActive = false;
        Host.Step();
        // Stopping the game removes the running one-shot within a frame and leaves no player
        // source playing.
        Assert.True(outside == null);
        Assert.DoesNotContain(Player.GetComponentsInChildren<AudioSource>(), s => s.isPlaying);
    }

    [Fact]
    public void LocalTimeRunsFromTheStartHourOverTheDayLengthAndWraps()
    {
        DayNightCycle clock = Scene.dayNight;
        // 9 o'clock before any time has passed.
        Assert.Equal(9f, clock.LocalTime);
        clock.startHour = 22f;
        // A 24 s day makes each real second one hour.
        clock.dayLengthSeconds = 24f;
        Host.Run(1f, 0.25f);
        // 22 + 1 = 23 after one second.
        Assert.Equal(23f, clock.LocalTime, 3);
        Host.Run(1.5f, 0.25f);
        // 22 + 2.5 = 24.5 wraps to 0.5.
        Assert.Equal(0.5f, clock.LocalTime, 3);
    }
}
