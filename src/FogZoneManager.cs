using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;
using System.Collections.Generic;

public class FogZoneManager : NetworkBehaviour
{
    public static FogZoneManager Instance;

    [Header("--- ВИЗУАЛЬНЫЕ НАСТРОЙКИ ---")]
    public Sprite fogWallSprite;
    public Material fogMaterial;

    // Масштаб большого спрайта
    public Vector3 spriteScale = new Vector3(120f, 60f, 1f);

    // Базовый цвет тумана (Белый = Оригинальные цвета спрайта)
    public Color fogColor = Color.white;

    // Сорт лейера (выше значения - перед другими объектами)
    public int spriteSortingOrder = 100;

    [Header("--- БАЛАНС: УРОН И ТОЛКАНИЕ ---")]
    public float damagePerSecond = 25f;
    public float pushForce = 6f;

    [Header("--- СМЕЩЕНИЕ ОТНОСИТЕЛЬНО ЧАНКА ---")]
    public float offsetBehindChunk = -5f;

    // Синхронизация состояния тумана между сервером и клиентами
    private NetworkVariable<float> _currentFogZ = new NetworkVariable<float>(-9999f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private NetworkVariable<bool> _isFogActivated = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Сетка визуальных слоев тумана
    private readonly List<SpriteRenderer> _fogRenderers = new List<SpriteRenderer>();
    private GameObject _visualContainer;

    // Память начального края игрового поля
    private float _initialMinChunkZ = -9999f;
    private bool _hasCapturedInitialZ = false;

    // Оперативные данные об активном биоме для плавной смены оттенков тумана
    private Color _currentBiomeColor = Color.white;
    private Color _targetBiomeColor = Color.white;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public override void OnNetworkSpawn()
    {
        CreateFogVisuals();

        // Подписка на сетевые переменные
        _currentFogZ.OnValueChanged += OnFogPositionChanged;
        _isFogActivated.OnValueChanged += OnFogActivationChanged;

        // Первичная инициализация позиции маркера
        transform.position = new Vector3(0, transform.position.y, _currentFogZ.Value);
        ToggleVisuals(_isFogActivated.Value);
    }

    private void OnFogPositionChanged(float oldVal, float newVal)
    {
        transform.position = new Vector3(0, transform.position.y, newVal);
    }

    private void OnFogActivationChanged(bool oldVal, bool newVal)
    {
        ToggleVisuals(newVal);
    }

    public override void OnNetworkDespawn()
    {
        // Отписка от событий при выходе из сетевой сессии
        _currentFogZ.OnValueChanged -= OnFogPositionChanged;
        _isFogActivated.OnValueChanged -= OnFogActivationChanged;

        // The layers go with the session; the next spawn builds them anew
        if (_visualContainer != null) Destroy(_visualContainer);
        _fogRenderers.Clear();
    }

    public void ResetFogStateServer()
    {
        if (!IsServer) return;

        _isFogActivated.Value = false;
        // Resetting _hasCapturedInitialZ makes the next server tick re-read the road edge, so a
        // new run gets the same grace period as the first.
        _currentFogZ.Value = -9999f;
        _initialMinChunkZ = -9999f;
        _hasCapturedInitialZ = false;
    }

    private void CreateFogVisuals()
    {
        _visualContainer = new GameObject("Fog_Layers_Container");
        _visualContainer.transform.SetParent(this.transform);
        _visualContainer.transform.localPosition = Vector3.zero;
        // Поворот на 180 градусов по оси Y развернет спрайт фронтом к игроку
        _visualContainer.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        CreateFogLayer("Fog_Layer_Center", new Vector3(0f, 0f, 0f));
        CreateFogLayer("Fog_Layer_Front", new Vector3(2f, 1f, 1.5f));
        CreateFogLayer("Fog_Layer_Back", new Vector3(-2f, -1f, -1.5f));
    }

    private void CreateFogLayer(string layerName, Vector3 localOffset)
    {
        GameObject layer = new GameObject(layerName);
        layer.transform.SetParent(_visualContainer.transform);
        layer.transform.localPosition = localOffset;
        layer.transform.localRotation = Quaternion.identity;
        layer.transform.localScale = spriteScale;

        SpriteRenderer sr = layer.AddComponent<SpriteRenderer>();
        sr.sprite = fogWallSprite;
        sr.color = fogColor;
        sr.sortingOrder = spriteSortingOrder;

        if (fogMaterial != null)
        {
            sr.material = fogMaterial;
        }

        _fogRenderers.Add(sr);
    }

    private void ToggleVisuals(bool isVisible)
    {
        if (_visualContainer != null)
        {
            _visualContainer.SetActive(isVisible);
        }
    }

    // Оттенок тумана для каждого биома
    private Color GetBiomeFogTint(BiomeType type)
    {
        switch (type)
        {
            case BiomeType.Outskirts:
                return new Color(0.8f, 0.9f, 0.85f);
            case BiomeType.Underpass:
                return new Color(0.25f, 0.35f, 0.3f);
            case BiomeType.BackwaterTown:
                return new Color(0.95f, 0.8f, 0.6f);
            case BiomeType.AridDesert:
                return new Color(1.0f, 0.85f, 0.6f);
            case BiomeType.LowlandMarsh:
                return new Color(0.48f, 0.6f, 0.52f);
            default:
                return Color.white;
        }
    }

    private void Update()
    {
        // Both the server and clients stop all fog work while no game is active, including damage.
        if (!NetworkMenu.IsGameActive) return;

        // 1. СЕРВЕРНАЯ ЛОГИКА
        if (IsServer)
        {
            UpdateFogLogicServer();
        }

        // 2. ВИЗУАЛЬНОЕ ОБНОВЛЕНИЕ ВЫБРАННОЙ ЗОНЫ ПРОЕЗДА И СМЕНЫ СУТОК (Для Сервера и Клиентов)
        UpdateFogVisualTint();

        // 3. УРОН (СЕРВЕР) И ВЫТАЛКИВАНИЕ ИЗ ТУМАНА (КЛИЕНТ)
        if (_isFogActivated.Value)
        {
            if (IsServer)
            {
                HandleServerDamage();
            }

            if (IsClient)
            {
                HandleClientPushAndLock();
            }
        }
    }

    private void UpdateFogVisualTint()
    {
        if (HighwayManager.Instance == null) return;

        // Определяем целевой оттенок тумана в зависимости от текущей зоны проезда
        BiomeData targetBiome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        // If no biome is found at this Z, the last target stays, so the tint does not snap back to
        // white.
        if (targetBiome != null)
        {
            _targetBiomeColor = GetBiomeFogTint(targetBiome.biomeType);
        }

        // Плавно интерполируем тинт биома
        _currentBiomeColor = Color.Lerp(_currentBiomeColor, _targetBiomeColor, Time.deltaTime * 1.5f);

        // 2. Поправка на время суток
        Color timeOfDayTint = Color.white;
        if (DayNightCycle.Instance != null)
        {
            float localTime = DayNightCycle.Instance.LocalTime;
            // Night wraps past midnight, so it is an OR of two ranges; hours not caught by any
            // branch keep the white tint and leave the colour unchanged.
            if (localTime >= 20.5f || localTime <= 5f)
            {
                // Ночь
                timeOfDayTint = new Color(0.3f, 0.4f, 0.6f);
            }
            else if (localTime > 5f && localTime < 8.5f)
            {
                // Рассвет
                timeOfDayTint = new Color(0.9f, 0.6f, 0.7f);
            }
            else if (localTime >= 17.5f && localTime < 20.5f)
            {
                // Закат
                timeOfDayTint = new Color(1f, 0.7f, 0.4f);
            }
        }

        // The tints multiply per channel, so each one can only darken: at night in Underpass the
        // red channel is 1 * 0.25 * 0.3 = 0.075.
        Color finalColor = fogColor * _currentBiomeColor * timeOfDayTint;

        // 3. Применение цвета к активным лейерам спрайта
        foreach (var rend in _fogRenderers)
        {
            if (rend != null)
            {
                rend.color = finalColor;
            }
        }
    }

    private void UpdateFogLogicServer()
    {
        if (HighwayManager.Instance == null) return;

        // Берем точную физическую координату ДАЛЬНЕГО края последнего чанка (сместились вместе с дорогой)
        float dynamicLastChunkBackZ = HighwayManager.Instance.safeZoneFrontZ.Value - (HighwayManager.Instance.initialChunks * HighwayManager.Instance.chunkLength);

        // 1. ПЕРВИЧНАЯ ИНИЦИАЛИЗАЦИЯ НАЧАЛЬНОЙ ГРАНИЦЫ
        if (!_hasCapturedInitialZ)
        {
            _initialMinChunkZ = dynamicLastChunkBackZ;
            _hasCapturedInitialZ = true;

            _currentFogZ.Value = dynamicLastChunkBackZ + offsetBehindChunk;
            return;
        }

        // 2. ЛОГИКА ЛАГА ПОЯВЛЕНИЯ ТУМАНА
        if (!_isFogActivated.Value)
        {
            // Ждем, пока край дороги сдвинется вперед больше чем на 5 метров
            if (dynamicLastChunkBackZ > _initialMinChunkZ + 5f)
            {
                _isFogActivated.Value = true;
            }
            else
            {
                return;
            }
        }

        // 3. АКТИВАЦИЯ И ДВИЖЕНИЕ ТУМАНА ПО СЕРВЕРНОЙ ОСИ З
        _currentFogZ.Value = dynamicLastChunkBackZ + offsetBehindChunk;
    }

    private void HandleServerDamage()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) return;

        var clients = NetworkManager.Singleton.ConnectedClientsList;
        float wallZ = _currentFogZ.Value;

        for (int i = 0; i < clients.Count; i++)
        {
            var client = clients[i];
            if (client == null || client.PlayerObject == null) continue;

            Transform playerTransform = client.PlayerObject.transform;

            // Проверка: если игрок оказался дальше (меньше по Z), чем граница тумана
            if (playerTransform.position.z < wallZ)
            {
                // Снимаем ОЧ каждую секунду, только если игрок бодр (isDowned == false)
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (combat != null && combat.isDowned != null && !combat.isDowned.Value)
                {
                    // Damage scales with frame time, so the total per second matches
                    // damagePerSecond at any server frame rate.
                    combat.currentHP.Value -= damagePerSecond * Time.deltaTime;
                }

                // ЭКСТРЕННАЯ ТЕЛЕПОРТАЦИЯ: если рывок вперед был настолько мощным,
                // что игрок преодолел смещение в 35 метров за бегущей стеной тумана
                if (playerTransform.position.z < wallZ - 35f)
                {
                    Vector3 rescueSpot = new Vector3(0f, 2f, HighwayManager.Instance.safeZoneFrontZ.Value - 15f);
                    NetworkTransform nt = client.PlayerObject.GetComponent<NetworkTransform>();
                    if (nt != null)
                    {
                        nt.Teleport(rescueSpot, Quaternion.identity, client.PlayerObject.transform.localScale);
                    }
                }
            }
        }
    }

    // Выталкивание локального игрока вперёд, к краю тумана
    private void HandleClientPushAndLock()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClient == null || NetworkManager.Singleton.LocalClient.PlayerObject == null)
            return;

        GameObject myPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        float wallZ = _currentFogZ.Value;

        // The push runs on the owning client because the local player's movement comes from its
        // own CharacterController.
        if (myPlayer.transform.position.z < wallZ)
        {
            // 1. Толкаем вперед по CharacterController
            CharacterController cc = myPlayer.GetComponent<CharacterController>();
            if (cc != null)
            {
                Vector3 offset = new Vector3(0f, 0f, pushForce * Time.deltaTime);
                // Move is collision-aware, so geometry can absorb some or all of the push.
                cc.Move(offset);
            }

            // 2. Страховка: если после CC.Move мы всё ещё позади линии тумана, фиксируем точную Z-координату
            if (myPlayer.transform.position.z < wallZ)
            {
                Vector3 pushedPos = myPlayer.transform.position;
                pushedPos.z = wallZ;
                myPlayer.transform.position = pushedPos;

                NetworkTransform nt = myPlayer.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(pushedPos, myPlayer.transform.rotation, myPlayer.transform.localScale);
                }
            }
        }
    }
}
