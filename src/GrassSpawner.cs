/*
 * Scatters grass, moss and trash decorations on each peer over one chunk, driven by a
 * server-written network seed so a given seed repeats the same positions, rotations and scales. On
 * spawn it builds three world-space containers and fills pools of inactive instances into them,
 * and Update keeps the containers on the chunk's position and rotation. GenerateGrassServer writes
 * a new seed, the change callback restarts the layout coroutine, and that coroutine seeds Random,
 * turns off every pooled object, walks a grid and turns pool slots on in order. OnDestroy removes
 * the containers.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;

public class GrassSpawner : NetworkBehaviour
{
    [Header("--- ТРАВА (GRASS) ---")]
    public GameObject[] grassPrefabs; 
    public float grassBaseScale = 0.5f; 
    /// <summary>
    /// During generation the center value is multiplied by 0.3, so the default 0.15 becomes a 0.045
    /// chance per grid cell.
    /// </summary>
    [Range(0f, 1f)] public float grassCenterDensity = 0.15f; 
    [Range(0f, 1f)] public float grassEdgeDensity = 0.45f;   
    /// <summary>
    /// Caps how many grass items one layout can show; rolls that would place more are left for moss
    /// or trash.
    /// </summary>
    public int grassPoolSize = 120;

    [Header("--- МОХ (MOSS) ---")]
    public GameObject[] mossPrefabs;
    public float mossBaseScale = 1.0f;
    [Range(0f, 1f)] public float mossCenterDensity = 0.1f;
    [Range(0f, 1f)] public float mossEdgeDensity = 0.3f;
    public int mossPoolSize = 80;
    /// <summary>
    /// Final rotation per axis is base plus a uniform offset in plus or minus this value, so (0,
    /// 180, 0) gives any heading around Y.
    /// </summary>
    public Vector3 mossBaseRotation = Vector3.zero;
    public Vector3 mossRandomRotation = new Vector3(0, 180, 0);

    [Header("--- МУСОР (TRASH) ---")]
    public GameObject[] trashPrefabs;
    public float trashBaseScale = 1.0f;
    [Range(0f, 1f)] public float trashCenterDensity = 0.05f;
    [Range(0f, 1f)] public float trashEdgeDensity = 0.15f;
    public int trashPoolSize = 40;
    public Vector3 trashBaseRotation = Vector3.zero;
    public Vector3 trashRandomRotation = new Vector3(0, 180, 0);

    // Пулы локальных объектов
    private GameObject[] _grassPool;
    private GameObject[] _mossPool;
    private GameObject[] _trashPool;

    // Отдельные контейнеры для каждого типа объектов
    private Transform _localGrassContainer;
    private Transform _localMossContainer;
    private Transform _localTrashContainer;

    /// <summary>
    /// Allocates a new array on every read; the entries are null before OnNetworkSpawn has run.
    /// </summary>
    public Transform[] LocalContainers => new[] { _localGrassContainer, _localMossContainer, _localTrashContainer };

    // Сетевой сид, чтобы у всех клиентов в этом чанке выпало одно и то же
    public NetworkVariable<int> grassSeed = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Containers must exist before the pools are parented to them, and pools before any layout run
    /// uses them.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        // 1. Создаем полностью независимые контейнеры в мире
        _localGrassContainer = CreateWorldContainer("LocalGrassContainer");
        _localMossContainer = CreateWorldContainer("LocalMossContainer");
        _localTrashContainer = CreateWorldContainer("LocalTrashContainer");

        // 2. Спавним пулы в свои собственные контейнеры
        _grassPool = CreatePool(grassPrefabs, grassPoolSize, _localGrassContainer);
        _mossPool = CreatePool(mossPrefabs, mossPoolSize, _localMossContainer);
        _trashPool = CreatePool(trashPrefabs, trashPoolSize, _localTrashContainer);

        grassSeed.OnValueChanged += (oldSeed, newSeed) =>
        {
            // Cancels a run still in progress so two runs never write the same pool slots.
            StopAllCoroutines();
            StartCoroutine(GenerateLocalDetailsCoroutine(newSeed));
        };

        // A seed already set when this object spawns does not raise OnValueChanged, so it is laid
        // out here.
        if (grassSeed.Value != 0)
        {
            StartCoroutine(GenerateLocalDetailsCoroutine(grassSeed.Value));
        }
    }

    // Вспомогательный метод для создания независимых контейнеров в мировом пространстве
    private Transform CreateWorldContainer(string name)
    {
        // Created at the scene root rather than under the chunk, so chunk scale never reaches the
        // decorations.
        Transform container = new GameObject(name).transform;

        // Контейнер не наследует масштаб чанка, выставляем позицию и поворот
        container.position = transform.position;
        container.rotation = transform.rotation;
        container.localScale = Vector3.one;

        return container;
    }

    /// <summary>
    /// Copies only position and rotation each frame, so decorations follow the chunk while keeping
    /// their own scale.
    /// </summary>
    private void Update()
    {
        if (_localGrassContainer != null)
        {
            _localGrassContainer.position = transform.position;
            _localGrassContainer.rotation = transform.rotation;
        }
        if (_localMossContainer != null)
        {
            _localMossContainer.position = transform.position;
            _localMossContainer.rotation = transform.rotation;
        }
        if (_localTrashContainer != null)
        {
            _localTrashContainer.position = transform.position;
            _localTrashContainer.rotation = transform.rotation;
        }
    }

    /// <summary>
    /// The containers are not children of the chunk, so they have to be destroyed here explicitly.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();

        if (_localGrassContainer != null) Destroy(_localGrassContainer.gameObject);
        if (_localMossContainer != null) Destroy(_localMossContainer.gameObject);
        if (_localTrashContainer != null) Destroy(_localTrashContainer.gameObject);
    }

    private GameObject[] CreatePool(GameObject[] prefabs, int size, Transform parent)
    {
        // A missing or empty prefab list yields a zero-length pool, which the layout checks via
        // Length and skips.
        if (prefabs == null || prefabs.Length == 0) return new GameObject[0];

        GameObject[] pool = new GameObject[size];
        for (int i = 0; i < size; i++)
        {
            // Prefab per slot comes from Random before any seeding happens.
            GameObject randomPrefab = prefabs[Random.Range(0, prefabs.Length)];
            GameObject obj = Instantiate(randomPrefab, parent);
            obj.SetActive(false);
            pool[i] = obj;
        }
        return pool;
    }

    public void GenerateGrassServer()
    {
        if (IsServer)
        {
            // Int Range excludes the maximum, giving 1 to 999998; bumping a repeat by one
            // guarantees a changed value, so the change callback fires.
            int newSeed = Random.Range(1, 999999);
            if (grassSeed.Value == newSeed) newSeed++;
            grassSeed.Value = newSeed;
        }
    }

    private IEnumerator GenerateLocalDetailsCoroutine(int seed)
    {
        // Задержка в 1 кадр, чтобы клиент мог просчитать синхронизированную позицию родителя чанка!
        yield return null;

        // Seeding the shared generator makes the layout repeat for a given seed; the previous
        // state is put back at each frame's wait and at the end so other users of Random are not
        // left on this sequence.
        Random.State oldState = Random.state;
        Random.InitState(seed);

        int activeGrass = 0;
        int activeMoss = 0;
        int activeTrash = 0;

        // Clears objects left by an earlier seed, because the counters below restart at slot 0.
        DisablePool(_grassPool);
        DisablePool(_mossPool);
        DisablePool(_trashPool);

        int iterationCounter = 0;

        // Grid of 33 rows (z -24 to 24) by 11 columns (x -7.5 to 7.5) at a 1.5 step, or 363 cells;
        // 1.5 is exact in binary floating point, so both ends are reached.
        for (float z = -24f; z <= 24f; z += 1.5f)
        {
            for (float x = -7.5f; x <= 7.5f; x += 1.5f)
            {
                iterationCounter++;
                // Waits one frame every 40 cells, at counts 40 through 360, so a full run spreads
                // over 9 extra frames.
                if (iterationCounter % 40 == 0)
                {
                    // Keeps the seeded sequence, lets other code use the outside state during the
                    // wait, then saves whatever that state became and resumes the seeded one.
                    Random.State seeded = Random.state;
                    Random.state = oldState;
                    yield return null;
                    oldState = Random.state;
                    Random.state = seeded;
                }

                // Only x = ±6 and ±7.5 count as edge, which is 4 of the 11 columns.
                bool isEdge = Mathf.Abs(x) > 5.5f;
                float currentGrassDensity = isEdge ? grassEdgeDensity : grassCenterDensity * 0.3f;
                float currentMossDensity = isEdge ? mossEdgeDensity : mossCenterDensity * 0.3f;
                float currentTrashDensity = isEdge ? trashEdgeDensity : trashCenterDensity * 0.3f;

                // One roll is compared against cumulative thresholds: with the defaults an edge
                // cell gets grass up to 0.45, moss up to 0.75 and trash up to 0.9, and a center
                // cell gets 0.045, 0.075 and 0.09.
                float randomValue = Random.value;

                // Локальная позиция относительно контейнера (который уже перенесен в мировые координаты чанка)
                Vector3 localPos = new Vector3(
                    x + Random.Range(-0.4f, 0.4f),
                    0.05f,
                    z + Random.Range(-0.4f, 0.4f)
                );

                // 1. Трава
                if (_grassPool.Length > 0 && activeGrass < grassPoolSize && randomValue <= currentGrassDensity)
                {
                    // If the grass pool is full, a roll under the grass threshold still meets the
                    // moss threshold and falls through to moss. The number of Random draws differs
                    // per branch, so reordering any draw shifts every later placement for a seed.
                    GameObject obj = _grassPool[activeGrass];
                    obj.transform.localPosition = localPos;

                    float randomScale = grassBaseScale * Random.Range(0.8f, 1.3f);
                    obj.transform.localScale = new Vector3(randomScale, randomScale, randomScale);

                    obj.SetActive(true);
                    activeGrass++;
                }
                // 2. Мох
                else if (_mossPool.Length > 0 && activeMoss < mossPoolSize && randomValue <= (currentGrassDensity + currentMossDensity))
                {
                    // Each moss piece sits 0.0002 higher than the one before, for example slot 9
                    // at y 0.0118, so overlapping flat pieces never share a height.
                    float layerOffset = activeMoss * 0.0002f;
                    localPos.y = 0.01f + layerOffset;

                    GameObject obj = _mossPool[activeMoss];
                    obj.transform.localPosition = localPos;

                    float rotX = mossBaseRotation.x + Random.Range(-mossRandomRotation.x, mossRandomRotation.x);
                    float rotY = mossBaseRotation.y + Random.Range(-mossRandomRotation.y, mossRandomRotation.y);
                    float rotZ = mossBaseRotation.z + Random.Range(-mossRandomRotation.z, mossRandomRotation.z);
                    obj.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);

                    float randomScale = mossBaseScale * Random.Range(0.7f, 1.4f);
                    obj.transform.localScale = new Vector3(randomScale, randomScale, randomScale);

                    obj.SetActive(true);
                    activeMoss++;
                }
                // 3. Мусор
                else if (_trashPool.Length > 0 && activeTrash < trashPoolSize && randomValue <= (currentGrassDensity + currentMossDensity + currentTrashDensity))
                {
                    float layerOffset = activeTrash * 0.0002f;
                    // Trash starts at 0.02, above moss's 0.01 base, with the same per-slot rise.
                    localPos.y = 0.02f + layerOffset;

                    GameObject obj = _trashPool[activeTrash];
                    obj.transform.localPosition = localPos;

                    float rotX = trashBaseRotation.x + Random.Range(-trashRandomRotation.x, trashRandomRotation.x);
                    float rotY = trashBaseRotation.y + Random.Range(-trashRandomRotation.y, trashRandomRotation.y);
                    float rotZ = trashBaseRotation.z + Random.Range(-trashRandomRotation.z, trashRandomRotation.z);
                    obj.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);

                    float randomScale = trashBaseScale * Random.Range(0.6f, 1.5f);
                    obj.transform.localScale = new Vector3(randomScale, randomScale, randomScale);

                    obj.SetActive(true);
                    activeTrash++;
                }
            }
        }

        // A run stopped by a new seed stops during a wait, with the previous state already back.
        Random.state = oldState;
    }

    /// <summary>
    /// Skips a pool that was never built and any destroyed entries.
    /// </summary>
    private void DisablePool(GameObject[] pool)
    {
        if (pool == null) return;
        for (int i = 0; i < pool.Length; i++)
            if (pool[i] != null) pool[i].SetActive(false);
    }
}
