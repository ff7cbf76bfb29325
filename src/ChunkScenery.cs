using UnityEngine;
using Unity.Netcode;
using System.Collections;

/// <summary>
/// Scenery is never spawned over the network. Each client builds it locally from the replicated
/// chunkZSeed, so the same seed gives identical layouts everywhere.
/// </summary>
public class ChunkScenery : NetworkBehaviour
{
    [Header("--- ПРЕФАБЫ ---")]
    public GameObject[] buildingPrefabs;
    public GameObject[] treePrefabs;
    public GameObject[] vinePrefabs;

    [Header("--- НАСТРОЙКИ ГАБАРИТОВ ---")]
    public float chunkLength = 50f;
    public float wallXOffset = 15f;
    public float buildingYOffset = 0f;
    public float treeYOffset = 0f;

    [Header("--- НАСТРОЙКИ ЗДАНИЙ И ДЕРЕВЬЕВ ---")]
    public float buildingDepthOffset = 10f; 
    public float treeDepthOffset = 2f;      
    public Vector3 treeRotation = Vector3.zero; 

    [Header("--- НАСТРОЙКИ ЛИАН ---")]
    public float vineYHeight = 7f;           
    public float vineYHeightVariation = 2.5f; 
    public float vineScaleX = 30f;            
    public Vector3 vineRotation = Vector3.zero; 

    /// <summary>
    /// -9999 means no seed yet; generation waits for the value to change.
    /// </summary>
    public NetworkVariable<float> chunkZSeed = new NetworkVariable<float>(-9999f);

    private Transform _sceneryContainer;
    private Coroutine _sceneryCoroutine;
    private Random.State _otherRandom;

    public Transform SceneryContainer => _sceneryContainer;

    public override void OnNetworkSpawn()
    {
        chunkZSeed.OnValueChanged += (oldVal, newVal) => 
        {
            GenerateSceneryLocally(newVal);
        };

        // A client joining after the seed was set gets no change event for it, so it generates
        // here instead.
        if (chunkZSeed.Value != -9999f)
        {
            GenerateSceneryLocally(chunkZSeed.Value);
        }
    }

    private void Update()
    {
        // The container is not parented to the chunk, so it is made to follow the chunk's position
        // and rotation every frame.
        if (_sceneryContainer != null)
        {
            _sceneryContainer.position = transform.position;
            _sceneryContainer.rotation = transform.rotation;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_sceneryContainer != null)
        {
            Destroy(_sceneryContainer.gameObject);
        }
    }

    private void GenerateSceneryLocally(float chunkZ)
    {
        // Останавливаем предыдущую корутину, если она еще выполняется
        if (_sceneryCoroutine != null)
        {
            StopAllCoroutines();
        }
        // Restarting on a new seed, with the side routines stopped too, prevents two runs from
        // filling the same container or drawing from each other's seeded sequence.
        _sceneryCoroutine = StartCoroutine(GenerateSceneryAsync(chunkZ));
    }

    private IEnumerator GenerateSceneryAsync(float chunkZ)
    {
        if (_sceneryContainer != null)
        {
            Destroy(_sceneryContainer.gameObject);
            _sceneryContainer = null;
            yield return null; // Ждем 1 кадр, чтобы уничтожение прошло
        }

        _sceneryContainer = new GameObject("SceneryContainer").transform;
        _sceneryContainer.position = transform.position;
        _sceneryContainer.rotation = transform.rotation;
        _sceneryContainer.localScale = Vector3.one;

        // Seeds Unity's global Random from the chunk Z, so 12.34 gives seed 1234. While the
        // routine waits for a frame the rest of the game gets its own sequence back (SwapRandom),
        // so the layout depends on the Z alone.
        _otherRandom = Random.state;
        Random.InitState((int)(chunkZ * 100));

        // Обработка обеих сторон дороги
        yield return StartCoroutine(GenerateSideAsync(-1f));
        SwapRandom();
        yield return StartCoroutine(GenerateSideAsync(1f));
        SwapRandom();

        // Генерация лиан
        yield return StartCoroutine(GenerateVinesAsync());

        Random.state = _otherRandom;
    }

    private void SwapRandom()
    {
        Random.State current = Random.state;
        Random.state = _otherRandom;
        _otherRandom = current;
    }

    private IEnumerator GenerateSideAsync(float sideMultiplier)
    {
        // Спавн зданий
        if (buildingPrefabs != null && buildingPrefabs.Length > 0)
        {
            // Random.Range with ints excludes the maximum, so this is always 1 and step equals
            // chunkLength.
            int buildingCount = Random.Range(1, 2);
            float step = chunkLength / buildingCount;
            for (int i = 0; i < buildingCount; i++)
            {
                // Places each building within its own step-long slice, kept 2 units from the slice
                // edges.
                float randomZ = -chunkLength / 2f + i * step + Random.Range(2f, step - 2f);
                float xPos = (wallXOffset + buildingDepthOffset + Random.Range(0f, 10f)) * sideMultiplier;

                GameObject prefab = buildingPrefabs[Random.Range(0, buildingPrefabs.Length)];

                // The rotation turns buildings on both sides to face the road, with a ±5 degree
                // wobble.
                float angle = (sideMultiplier > 0) ? -90f : 90f;
                Quaternion rotation = Quaternion.Euler(0f, angle + Random.Range(-5f, 5f), 0f);

                GameObject b = Instantiate(prefab, _sceneryContainer);
                b.transform.localPosition = new Vector3(xPos, buildingYOffset, randomZ);
                b.transform.localRotation = rotation;

                SwapRandom();
                yield return null; // Разбиваем нагрузку на кадры
                SwapRandom();
            }
        }

        // Спавн деревьев
        if (treePrefabs != null && treePrefabs.Length > 0)
        {
            int treeCount = Random.Range(3, 6);
            for (int i = 0; i < treeCount; i++)
            {
                float tzPos = Random.Range(-chunkLength / 2f, chunkLength / 2f);
                float txPos = (wallXOffset + treeDepthOffset + Random.Range(0f, 6f)) * sideMultiplier;

                GameObject tPrefab = treePrefabs[Random.Range(0, treePrefabs.Length)];

                // Поворот строго из Инспектора
                GameObject t = Instantiate(tPrefab, _sceneryContainer);
                t.transform.localPosition = new Vector3(txPos, treeYOffset, tzPos);
                t.transform.localRotation = Quaternion.Euler(treeRotation);
                
                float randomScale = Random.Range(0.8f, 1.4f);
                t.transform.localScale = new Vector3(randomScale, randomScale, randomScale);

                // Yields after every second tree, which spreads the spawning over frames.
                if (i % 2 == 0)
                {
                    SwapRandom();
                    yield return null; // Еще больше разбиваем нагрузку на деревья
                    SwapRandom();
                }
            }
        }
        SwapRandom(); // the caller waits for this routine with the other sequence in place
    }

    private IEnumerator GenerateVinesAsync()
    {
        if (vinePrefabs == null || vinePrefabs.Length == 0) yield break;

        // About one chunk in four gets a vine across the road.
        if (Random.value < 0.25f)
        {
            float randomZ = Random.Range(-chunkLength / 2f + 5f, chunkLength / 2f - 5f);

            // Высота лианы плавает в пределах vineYHeight ± vineYHeightVariation
            float randomHeight = vineYHeight + Random.Range(-vineYHeightVariation, vineYHeightVariation);
            int index = Random.Range(0, vinePrefabs.Length);

            // Поворот лианы строго из Инспектора
            GameObject v = Instantiate(vinePrefabs[index], _sceneryContainer);
            v.transform.localPosition = new Vector3(0f, randomHeight, randomZ);
            v.transform.localRotation = Quaternion.Euler(vineRotation);

            // Лиана растягивается в ШИРИНУ (на параметр Scale X из Инспектора), чтобы перекрывать ширину дороги
            float flip = Random.value > 0.5f ? 1 : -1;
            v.transform.localScale = new Vector3(vineScaleX * flip, Random.Range(0.8f, 1.2f), 1f);
        }
    }
}
