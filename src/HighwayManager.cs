/*
 * Every peer's Update records its own player's furthest Z, and past that point only the server
 * acts. It finds the leading player's Z and, when that player nears the front, spawns a chunk with
 * traffic and drops the oldest. GetBiomeAtZ maps a Z to a biome, growing the route lazily through
 * ExtendRoute. ExtendRoute runs on its own saved Random state, so the route draws neither disturb
 * nor are disturbed by the shared Random that traffic uses. A change of routeSeed clears the
 * cached spans, so each peer rebuilds the route from the server's seed.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// The road. The route is the biomes in order, repeating, each spanning minChunks to maxChunks
/// chunks, drawn from a server-chosen seed so every peer builds the same one. The server keeps
/// initialChunks chunks alive: when the lead player comes within one chunk of safeZoneFrontZ a chunk
/// is added at the front and the rearmost goes with its traffic.
/// </summary>
public class HighwayManager : NetworkBehaviour
{
    public static HighwayManager Instance;

    [Header("--- МАРШРУТ БИОМОВ ---")]
    public BiomeData[] biomes;

    [Header("--- ДОРОГА ---")]
    public int initialChunks = 6;
    public float chunkLength = 50f;

    [Header("--- ТРАФИК ---")]
    public GameObject carPrefab;
    public GameObject enemyPrefab;
    [Range(0f, 1f)] public float carChancePerLane = 0.25f;
    [Range(0f, 1f)] public float exploderChance = 0.1f;

    /// <summary>
    /// The Z of the front edge of the furthest chunk. Only the server writes it.
    /// </summary>
    public NetworkVariable<float> safeZoneFrontZ = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Stays 0 until the server picks a seed; Random.Range(1, int.MaxValue) never returns 0.
    /// </summary>
    public NetworkVariable<int> routeSeed = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// The furthest Z the local player has reached.
    /// </summary>
    public float localDistance = 0f;
    public int enemiesKilled = 0;

    /// <summary>
    /// One spawned chunk and the cars and enemies that were spawned with it, so they are despawned
    /// together.
    /// </summary>
    private class RoadChunk
    {
        public GameObject chunk;
        public readonly List<GameObject> traffic = new List<GameObject>();
    }

    /// <summary>
    /// Ordered oldest first, and an entry is added even when no chunk object was made, so each
    /// spawn is matched by one removal.
    /// </summary>
    private readonly List<RoadChunk> _chunks = new List<RoadChunk>();
    /// <summary>
    /// Ascending end Z of each biome span; span i belongs to biomes[i % biomes.Length].
    /// </summary>
    private readonly List<float> _spanEnds = new List<float>();
    /// <summary>
    /// The generator state after the last span drawn, which the next ExtendRoute resumes.
    /// </summary>
    private Random.State _routeState;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public override void OnNetworkSpawn()
    {
        // Subscribed on every peer, before the server returns, so spans cached under an earlier
        // seed are dropped and redrawn.
        routeSeed.OnValueChanged += (oldSeed, newSeed) => _spanEnds.Clear();

        if (!IsServer) return;

        routeSeed.Value = Random.Range(1, int.MaxValue);
        for (int i = 0; i < initialChunks; i++)
        {
            // With 6 chunks of 50, the centres fall at 25, 75 … 275, and the front is set to 300.
            SpawnChunk((i + 0.5f) * chunkLength);
        }
        safeZoneFrontZ.Value = initialChunks * chunkLength;
    }

    private void Update()
    {
        if (!NetworkMenu.IsGameActive || NetworkManager.Singleton == null) return;

        NetworkClient local = NetworkManager.Singleton.LocalClient;
        if (local != null && local.PlayerObject != null)
        {
            localDistance = Mathf.Max(localDistance, local.PlayerObject.transform.position.z);
        }

        if (!IsServer) return;

        // This stays float.MinValue when no client has a player object, so the check below is
        // false.
        float leadZ = float.MinValue;
        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client.PlayerObject != null) leadZ = Mathf.Max(leadZ, client.PlayerObject.transform.position.z);
        }

        // With the front at 300, a lead player past Z 250 gets a chunk centred at 325, the oldest
        // chunk removed and the front moved to 350. At most one chunk is added per frame.
        if (leadZ > safeZoneFrontZ.Value - chunkLength)
        {
            SpawnChunk(safeZoneFrontZ.Value + chunkLength * 0.5f);
            RemoveRearChunk();
            safeZoneFrontZ.Value += chunkLength;
        }
    }

    public BiomeData GetBiomeAtZ(float z)
    {
        if (biomes == null || biomes.Length == 0) return null;

        // Extends the route until some span's end lies beyond z. With span ends 150 and 350 and
        // two biomes, z 200 stops at i 1 and returns biomes[1]. Any negative z stops at span 0.
        for (int i = 0; ; i++)
        {
            if (i == _spanEnds.Count) ExtendRoute();
            if (z < _spanEnds[i]) return biomes[i % biomes.Length];
        }
    }

    /// <summary>
    /// Adds the next biome span to the route, continuing the seeded sequence; the shared Random is
    /// left as it was.
    /// </summary>
    private void ExtendRoute()
    {
        Random.State outerState = Random.state;
        // The first span starts the generator from the seed, and later spans resume the saved
        // state, so the sequence depends only on routeSeed and matches on every peer.
        if (_spanEnds.Count == 0) Random.InitState(routeSeed.Value);
        else Random.state = _routeState;

        BiomeData biome = biomes[_spanEnds.Count % biomes.Length];
        float start = _spanEnds.Count == 0 ? 0f : _spanEnds[_spanEnds.Count - 1];
        // Random.Range on ints excludes its maximum, hence the + 1: minChunks 3 and maxChunks 5
        // give 3, 4 or 5 chunks.
        _spanEnds.Add(start + Random.Range(biome.minChunks, biome.maxChunks + 1) * chunkLength);

        _routeState = Random.state;
        Random.state = outerState;
    }

    public void OnEnemyKilled()
    {
        enemiesKilled++;
    }

    private void SpawnChunk(float centerZ)
    {
        BiomeData biome = GetBiomeAtZ(centerZ);
        RoadChunk road = new RoadChunk();
        // The entry is added before the null checks below, so a chunk whose biome has no prefab
        // still takes a place in the list.
        _chunks.Add(road);
        if (biome == null || biome.chunkPrefab == null) return;

        road.chunk = Instantiate(biome.chunkPrefab, new Vector3(0f, 0f, centerZ), Quaternion.identity);
        road.chunk.GetComponent<NetworkObject>().Spawn();

        ChunkScenery scenery = road.chunk.GetComponent<ChunkScenery>();
        // Sets the chunk's scenery seed to its centre Z.
        if (scenery != null) scenery.chunkZSeed.Value = centerZ;

        GrassSpawner grass = road.chunk.GetComponent<GrassSpawner>();
        if (grass != null) grass.GenerateGrassServer();

        ChunkSettings settings = road.chunk.GetComponent<ChunkSettings>();
        if (settings == null || carPrefab == null) return;

        foreach (float laneX in settings.lanes)
        {
            // Each lane rolls on its own against carChancePerLane, using the shared Random rather
            // than the route state.
            if (Random.value < carChancePerLane) SpawnTraffic(road, biome, laneX, centerZ);
        }
    }

    private void SpawnTraffic(RoadChunk road, BiomeData biome, float laneX, float centerZ)
    {
        // The car may stand anywhere within half a chunk of the centre, ±25 at a length of 50.
        float carZ = centerZ + Random.Range(-chunkLength * 0.5f, chunkLength * 0.5f);
        GameObject car = Instantiate(carPrefab, new Vector3(laneX, 0f, carZ), Quaternion.identity);
        car.GetComponent<NetworkObject>().Spawn();
        road.traffic.Add(car);

        CarSeats seats = car.GetComponent<CarSeats>();
        if (enemyPrefab == null || seats == null || seats.seatPoints == null || seats.seatPoints.Length == 0) return;

        GameObject enemyObj = Instantiate(enemyPrefab, seats.seatPoints[0].position, Quaternion.identity);
        enemyObj.GetComponent<NetworkObject>().Spawn();
        road.traffic.Add(enemyObj);

        // Picks one of AIState's first four values, 0 to 3.
        EnemyAI.AIState archetype = (EnemyAI.AIState)Random.Range(0, 4);

        // The same depth factor as EnemyAI.SetState: the deeper the road, the tougher the tier.
        float depth = Mathf.Clamp01(carZ / 2500f);
        EnemyAI.EnemyTier tier = EnemyAI.EnemyTier.Tier1_Scavenger;
        if (Random.value < 0.3f * depth) tier = EnemyAI.EnemyTier.Tier3_Elite;
        else if (Random.value < 0.6f * depth) tier = EnemyAI.EnemyTier.Tier2_Mercenary;

        EnemyAI enemy = enemyObj.GetComponent<EnemyAI>();
        enemy.SetState(archetype, tier, Random.value < exploderChance);
        enemy.ApplyBiomeSkins(biome.biomeSkinsTier1, biome.biomeSkinsTier2, biome.biomeSkinsTier3, biome.biomeSkinsExploder);
    }

    private void RemoveRearChunk()
    {
        if (_chunks.Count == 0) return;
        // Index 0 is always the oldest chunk.
        RoadChunk rear = _chunks[0];
        _chunks.RemoveAt(0);

        foreach (GameObject obj in rear.traffic)
        {
            // Objects already destroyed compare equal to null and are skipped.
            if (obj != null) obj.GetComponent<NetworkObject>().Despawn();
        }
        if (rear.chunk != null) rear.chunk.GetComponent<NetworkObject>().Despawn();
    }
}
