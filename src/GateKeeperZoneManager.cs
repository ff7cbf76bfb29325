/*
 * Enforces a fixed forward barrier in a networked game mode. The server copies
 * NetworkMenu.IsGateKeeperMode into a replicated flag and, while it is set, drains health from
 * players who are not downed and stand past barrierZ. Each client pushes its own player back
 * behind the line, hides scenery beyond it and animates a three-layer sprite wall with an optional
 * pulsing point light. The visuals are built once on network spawn and shown or hidden by the
 * flag's change callback, so peers follow the server without extra messages. Update does nothing
 * until NetworkMenu.IsGameActive is true.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;
using System.Collections.Generic;

public class GateKeeperZoneManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; later instances leave it unchanged.
    /// </summary>
    public static GateKeeperZoneManager Instance;

    [Header("--- НАСТРОЙКИ РЕЖИМА ГЕЙТ КИПЕР ---")]
    [Tooltip("Жёсткая дистанция барьера спереди (настраивается в метрах)")]
    public float barrierZ = 35f;
    [Tooltip("Сила выталкивания игрока назад")]
    public float pushForce = 16f;
    [Tooltip("Урон в секунду, если игрок пересёк линию барьера")]
    public float damagePerSecond = 25f;

    [Header("--- НАСТРОЙКА ПРОЗРАЧНОСТИ И ЦВЕТА ---")]
    [ColorUsage(true, true)]
    public Color barrierColor = Color.cyan;
    [Range(0f, 1f)]
    [Tooltip("Прозрачность барьера (0 - невидим, 1 - полностью плотный)")]
    public float barrierAlpha = 0.5f;

    [Header("--- НАСТРОЙКА ПОДСВЕТКИ (GLOW) ---")]
    public bool useGlowLight = true;
    [Tooltip("На сколько метров бьёт свет от барьера")]
    public float lightRange = 25f;
    public float minLightIntensity = 10f;
    /// <summary>
    /// Also the light's starting intensity before the pulse takes over.
    /// </summary>
    public float maxLightIntensity = 35f;
    [Tooltip("Скорость пульсации энергетического поля")]
    public float pulseSpeed = 2.5f;

    [Header("--- ВИЗУАЛ ЛЕЙЕРЫ ---")]
    [Tooltip("2D Спрайт стены тумана/щита из Инспектора")]
    public Sprite barrierSprite;
    public Material barrierMaterial;
    public Vector3 spriteScale = new Vector3(120f, 60f, 1f); // Огромный масштаб в метрах
    public int sortingOrder = 100; // Приоритет отрисовки поверх всего

    private GameObject _visualContainer;
    private Light _glowLight;
    private List<SpriteRenderer> _renderers = new List<SpriteRenderer>();
    /// <summary>
    /// Only the server writes it; every peer reads it and shows or hides the wall through
    /// OnValueChanged.
    /// </summary>
    private NetworkVariable<bool> _isBarrierActive = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public override void OnNetworkSpawn()
    {
        // Создаем облако-спрайт из 3 лейеров
        CreateBarrierVisuals();

        // Подписка на сетевую синхронизацию
        _isBarrierActive.OnValueChanged += OnBarrierStateChanged;

        // Первичная настройка видимости
        ToggleVisuals(_isBarrierActive.Value);
    }

    private void OnBarrierStateChanged(bool oldVal, bool newVal)
    {
        ToggleVisuals(newVal);
    }

    public override void OnNetworkDespawn()
    {
        // Only the handler is removed here; the container and light stay under this object.
        if (_isBarrierActive != null)
        {
            _isBarrierActive.OnValueChanged -= OnBarrierStateChanged;
        }
    }

    private void CreateBarrierVisuals()
    {
        if (barrierSprite == null)
        {
            // Without a sprite, no container, layers or light are made, so ToggleVisuals and the
            // animation do nothing, while damage and push still work.
            return;
        }

        _visualContainer = new GameObject("GateKeeper_Visual_Layers");
        _visualContainer.transform.SetParent(this.transform);
        // Set in world space rather than local, so the wall sits at world X 0 and Z barrierZ
        // wherever this object is placed.
        _visualContainer.transform.position = new Vector3(0, 0, barrierZ);
        _visualContainer.transform.localRotation = Quaternion.identity;

        // Слой 1: Центральный основной фронт
        CreateLayer("Layer_Center", Vector3.zero);

        // Слой 2: Дополнительный объемный слой спереди (для объема)
        CreateLayer("Layer_Front", new Vector3(2f, 1f, 1.5f));

        // Слой 3: Дополнительный объемный слой сзади (чтобы клубилось)
        CreateLayer("Layer_Back", new Vector3(-2f, -1f, -1.5f));

        // Динамическая точечная подсветка
        if (useGlowLight)
        {
            GameObject lightObj = new GameObject("Barrier_Glow_Light");
            lightObj.transform.SetParent(_visualContainer.transform);
            // Placed 4 m above and 0.5 m behind the center layer, in container space.
            lightObj.transform.localPosition = new Vector3(0, 4f, -0.5f);

            _glowLight = lightObj.AddComponent<Light>();
            _glowLight.type = LightType.Point;
            _glowLight.color = barrierColor;
            _glowLight.range = lightRange;
            // Starts at the maximum; AnimateAndSyncBarrier replaces it every frame while the
            // barrier is active.
            _glowLight.intensity = maxLightIntensity;
            _glowLight.shadows = LightShadows.None;
        }
    }

    private void CreateLayer(string layerName, Vector3 localOffset)
    {
        GameObject layer = new GameObject(layerName);
        layer.transform.SetParent(_visualContainer.transform);
        layer.transform.localPosition = localOffset;
        layer.transform.localScale = spriteScale;

        SpriteRenderer sr = layer.AddComponent<SpriteRenderer>();
        sr.sprite = barrierSprite;
        // Initial alpha only; the animation overwrites the whole color each active frame.
        sr.color = new Color(barrierColor.r, barrierColor.g, barrierColor.b, barrierAlpha);
        sr.sortingOrder = sortingOrder;

        if (barrierMaterial != null)
        {
            sr.material = barrierMaterial;
        }

        _renderers.Add(sr);
    }

    private void ToggleVisuals(bool isVisible)
    {
        if (_visualContainer != null)
        {
            _visualContainer.SetActive(isVisible);
        }
    }

    private void Update()
    {
        if (!NetworkMenu.IsGameActive) return;

        // 1. СЕРВЕРНАЯ ЛОГИКА
        if (IsServer)
        {
            // Writing only when the values differ leaves the replicated value untouched in frames
            // where the mode has not changed.
            if (_isBarrierActive.Value != NetworkMenu.IsGateKeeperMode)
            {
                _isBarrierActive.Value = NetworkMenu.IsGateKeeperMode;
            }

            if (_isBarrierActive.Value)
            {
                HandleServerDamage();
            }
        }

        // 2. ВИЗУАЛ + КЛИЕНТСКАЯ ЛОГИКА
        if (_isBarrierActive.Value)
        {
            // Визуальная пульсация и мерцание полей применяется для ВСЕХ (и на сервере, и на клиентах)
            AnimateAndSyncBarrier();

            if (IsClient)
            {
                HandleClientPushAndLock();
                // Runs only where a client exists, including a host.
                CullSceneryAhead();
            }
        }
    }

    private void AnimateAndSyncBarrier()
    {
        // Пульсация: альфа колеблется от базовой до базовой плюс 15% от неё
        float pulse = Mathf.PingPong(Time.time * pulseSpeed, 1f);
        // PingPong sweeps 0 to 1 and back every 2 / pulseSpeed seconds (0.8 s at 2.5); with
        // barrierAlpha 0.5 the alpha moves between 0.5 and 0.575, and the light intensity moves
        // between 10 and 35 in step with it.
        float currentAlpha = barrierAlpha + (pulse * 0.15f * barrierAlpha);

        // Ограничиваем альфу в пределах допустимых значений
        currentAlpha = Mathf.Clamp01(currentAlpha);
        Color animatedColor = new Color(barrierColor.r, barrierColor.g, barrierColor.b, currentAlpha);

        // Применяем анимированный цвет ко всем слоям стены-спрайта
        foreach (var rend in _renderers)
        {
            if (rend != null) rend.color = animatedColor;
        }

        // Пульсация и огонь в свете
        if (_glowLight != null && useGlowLight)
        {
            // Re-read each frame, so inspector changes to color and range show while running.
            _glowLight.color = barrierColor;
            _glowLight.range = lightRange;
            _glowLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, pulse);
        }
    }

    private void HandleServerDamage()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) return;

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client == null || client.PlayerObject == null) continue;

            // Strictly greater, so a player the client has clamped to exactly barrierZ takes no
            // damage.
            if (client.PlayerObject.transform.position.z > barrierZ)
            {
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (combat != null && combat.isDowned != null && combat.isDowned.Value == false)
                {
                    // Spread per frame by deltaTime: 25 per second at 60 fps removes about 0.42 HP
                    // per frame; downed players are skipped.
                    combat.currentHP.Value -= damagePerSecond * Time.deltaTime;
                }
            }
        }
    }

    private void HandleClientPushAndLock()
    {
        // Each client moves only its own player; the server does not push anyone.
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClient == null || NetworkManager.Singleton.LocalClient.PlayerObject == null)
            return;

        GameObject myPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;

        if (myPlayer.transform.position.z > barrierZ)
        {
            // 1. Толкаем обратно через CharacterController
            CharacterController cc = myPlayer.GetComponent<CharacterController>();
            if (cc != null)
            {
                // At 16 m/s and 60 fps this moves about 0.27 m back per frame, through the
                // controller so collisions apply.
                Vector3 offset = new Vector3(0f, 0f, -pushForce * Time.deltaTime);
                cc.Move(offset);
            }

            // 2. Жесткая фиксация строго на барьере
            if (myPlayer.transform.position.z > barrierZ)
            {
                // Reached when there is no controller or the move left the player past the line;
                // the Z is pinned to barrierZ and sent through NetworkTransform.Teleport so the
                // snap is applied as a jump.
                Vector3 pushedPos = myPlayer.transform.position;
                pushedPos.z = barrierZ;
                myPlayer.transform.position = pushedPos;

                NetworkTransform nt = myPlayer.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(pushedPos, myPlayer.transform.rotation, myPlayer.transform.localScale);
                }
            }
        }
    }

    private void CullSceneryAhead()
    {
        // 1. Быстрый поиск всех пространственных чанков в сцене с учетом новых юнити API
        ChunkScenery[] chunks = Object.FindObjectsByType<ChunkScenery>(FindObjectsSortMode.None);

        // 2. Выключаем декорации чанков, лежащих ВПЕРЕДИ барьера
        foreach (var chunk in chunks)
        {
            if (chunk == null) continue;

            // Если геометрический центр чанка лежит дальше (по Z) установленной линии барьера
            if (chunk.transform.position.z > barrierZ)
            {
                Transform scenery = chunk.SceneryContainer;
                if (scenery != null && scenery.gameObject.activeSelf)
                {
                    scenery.gameObject.SetActive(false);
                }
            }
        }

        // 3. Пулы травы, мха и мусора каждого чанка (контейнеры GrassSpawner не дочерние к чанку)
        foreach (GrassSpawner spawner in Object.FindObjectsByType<GrassSpawner>(FindObjectsSortMode.None))
        {
            // Each pooled item is tested by its own Z, since the pools are not parented to the
            // chunks they belong to.
            foreach (Transform pool in spawner.LocalContainers)
            {
                if (pool == null) continue;
                for (int i = 0; i < pool.childCount; i++)
                {
                    Transform t = pool.GetChild(i);
                    if (t != null && t.gameObject.activeSelf)
                    {
                        // Only active items are touched, so items already hidden cost no extra
                        // work.
                        if (t.position.z > barrierZ) t.gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
