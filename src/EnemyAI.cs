/*
 * Runs one networked road occupant, either a civilian or a hostile. The server rolls its kit,
 * decides when it leaves its car, steers it on the NavMesh, and handles its shooting, grenades,
 * healing, death and loot. Clients only mirror position, rotation and state through
 * NetworkVariables and RPCs. Update animates and interpolates on every peer, then stops on
 * non-server peers; on the server it throttles target search, checks provocation while seated and
 * calls one handler per ActionState. SetState must be called on the server to start each life.
 * Shots are replayed on every peer by weapon index into a tier-filtered list, so that list must
 * have the same order on all peers.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(CapsuleCollider))]
[RequireComponent(typeof(NavMeshAgent))]
public class EnemyAI : NetworkBehaviour
{
    /// <summary>
    /// Layer indices and the raycast mask are cached in statics shared by every instance and filled
    /// on the first spawn. The value -1 means not resolved yet, so the lookup runs again on each
    /// spawn while it stays -1.
    /// </summary>
    private static int _enemyLayer = -1;
    private static int _lootLayer = -1;
    /// <summary>
    /// The mask covers every layer except Loot and Enemy. Line-of-sight checks, cover scoring and
    /// the car-exit spherecast therefore pass through other enemies and through corpses, which move
    /// to Loot when they die.
    /// </summary>
    private static int _ignoreRaycastMask = -1;

    [Header("Визуал и Скины (Общие)")]
    public Transform visualsTransform;
    public SpriteRenderer spriteRenderer;
    /// <summary>
    /// Once the enemy is Dead this sprite replaces the skin, unless it exploded; an exploded body
    /// keeps its renderer hidden.
    /// </summary>
    public Sprite deadSprite;

    [Header("--- TIER 1 (SCAVENGER) ---")]
    public EnemySkinConfig[] skinsTier1;
    /// <summary>
    /// Armor and medkit banks are read only on the server in SetState, and only by armed archetypes
    /// of the matching tier.
    /// </summary>
    public ArmorData[] armorTier1;
    public MedkitData[] medkitsTier1;

    [Header("--- TIER 2 (MERCENARY) ---")]
    public EnemySkinConfig[] skinsTier2;
    public ArmorData[] armorTier2;
    public MedkitData[] medkitsTier2;

    [Header("--- TIER 3 (ELITE) ---")]
    public EnemySkinConfig[] skinsTier3;
    public ArmorData[] armorTier3;
    public MedkitData[] medkitsTier3;

    [Header("--- KAMIKAZE (EXPLODER) ---")]
    public EnemySkinConfig[] skinsExploder;

    public Transform weaponTransform;
    public SpriteRenderer weaponSpriteRenderer;
    [Header("Настройки оружия (Визуал)")]
    public float weaponScale = 0.25f;

    [Header("--- TACTICAL (GRENADES) ---")]
    public ExplosiveData[] possibleExplosives;
    private ExplosiveData _equippedExplosive;
    /// <summary>
    /// Grenade state is server-only. _nextGrenadeTime is an absolute Time.time gate, and
    /// _throwAnimationTimer counts down the aim delay while Throwing.
    /// </summary>
    private int _explosivesRemaining = 0;
    private float _nextGrenadeTime = 0f;
    private float _throwAnimationTimer = 0f;

    [Header("--- SURVIVAL (ТЕКУЩЕЕ СОСТОЯНИЕ) ---")]
    public AudioClip armorHitSound;
    public AudioClip healSound;
    private ArmorData _equippedArmor;
    /// <summary>
    /// The number of hits the armor can still absorb. TakeDamage spends one per unit of
    /// armorDamage, and whatever is left at death is dropped as the armor's remaining durability.
    /// </summary>
    private int _currentArmorHits = 0;
    private MedkitData _equippedMedkit;
    /// <summary>
    /// Either 0 or 1 per life; healing only starts while it is above zero.
    /// </summary>
    private int _medkitsRemaining = 0;
    /// <summary>
    /// True from the frame Healing sets its cover destination until healing ends. It tells
    /// HandleHealing that the path has already been requested.
    /// </summary>
    private bool _isSeekingCover = false;

    [Header("--- AUDIO ---")]
    public AudioClip[] footstepSounds;
    public AudioClip vaultSound;
    public AudioClip[] hurtSounds;
    public AudioClip deathSound;
    /// <summary>
    /// Created at spawn when unassigned, as a fully 3D source that fades linearly between 2 and 25
    /// units.
    /// </summary>
    public AudioSource spatialSource;

    [Header("--- TACTICAL VOICE BANKS ---")]
    public AudioClip[] voiceCombatT1;
    public AudioClip[] voiceCombatT2;
    public AudioClip[] voiceCombatT3;
    public AudioClip[] voiceKamikazeScream;
    public AudioClip[] civilianPanicSounds;
    public AudioClip[] carChatterSounds;

    [Header("--- EXPLODER SETTINGS ---")]
    public GameObject explosionVfxPrefab;
    public AudioClip explosionSound;
    /// <summary>
    /// Limits each life to one explosion and keeps the dead sprite from reappearing on an exploded
    /// body. SetState clears it.
    /// </summary>
    private bool _hasExploded = false;

    /// <summary>
    /// Grows by Time.deltaTime times speed, which is roughly distance walked. A footstep plays each
    /// time it passes 1.4.
    /// </summary>
    private float _enemyStepTimer = 0f;

    private WeaponData _equippedWeapon;
    /// <summary>
    /// Magazine and reload state, kept only on the server.
    /// </summary>
    private int _currentMagAmmo;
    private bool _isReloading;
    private float _reloadTimer;
    /// <summary>
    /// _lastFireTime spaces shots by the weapon's fireRate. _attackCooldown is an absolute time
    /// before which no new shot or burst starts.
    /// </summary>
    private float _lastFireTime;
    private float _attackCooldown;
    
    /// <summary>
    /// Counts the shots left in the current three-round burst; _burstFireTimer keeps them 0.1 s
    /// apart.
    /// </summary>
    private int _burstsRemaining = 0;
    private float _burstFireTimer = 0f;
    /// <summary>
    /// Until this time, each shot's aim point is scattered sideways and upward. Only Tier 3 sets
    /// it, for 2.5 s after leaving its car.
    /// </summary>
    private float _suppressiveFireEndTime = 0f;
    /// <summary>
    /// Absolute time after which a hurt Trickster may hide in a car again.
    /// </summary>
    private float _tricksterHideCooldown = 0f;
    
    /// <summary>
    /// Kept per peer. It limits each client to one money pickup from this corpse through
    /// CheckLocalLooting.
    /// </summary>
    private bool _moneyLootedLocal = false;

    /// <summary>
    /// Replicated state is written only by the server. The defaults (a seated civilian) hold until
    /// SetState runs.
    /// </summary>
    public NetworkVariable<AIState> archetype = new NetworkVariable<AIState>(AIState.Peaceful);
    public NetworkVariable<EnemyTier> currentTier = new NetworkVariable<EnemyTier>(EnemyTier.Tier1_Scavenger);
    public NetworkVariable<ActionState> currentAction = new NetworkVariable<ActionState>(ActionState.Seated);
    public NetworkVariable<MovementModifier> moveModifier = new NetworkVariable<MovementModifier>(MovementModifier.Normal);
    public NetworkVariable<FirePattern> firePattern = new NetworkVariable<FirePattern>(FirePattern.Single);
    public NetworkVariable<bool> crouchesInCombat = new NetworkVariable<bool>(false);
    public NetworkVariable<float> health = new NetworkVariable<float>(100f);
    /// <summary>
    /// An index into the GetWeaponsForTier list for currentTier; -1 means unarmed. Both the weapon
    /// sprite and bullet replay resolve through it.
    /// </summary>
    public NetworkVariable<int> weaponIndex = new NetworkVariable<int>(-1);
    
    /// <summary>
    /// The server copies its transform here every frame. Clients snap to it when more than 3 units
    /// off and lerp toward it otherwise.
    /// </summary>
    public NetworkVariable<Vector3> netPosition = new NetworkVariable<Vector3>();
    public NetworkVariable<float> netRotationY = new NetworkVariable<float>();
    public NetworkVariable<bool> isWeaponDrawn = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> isFacingLeft = new NetworkVariable<bool>(false);

    /// <summary>
    /// Visual scale applied at spawn; it is also the centre of the breathing animation while
    /// seated.
    /// </summary>
    public float seatedScale = 0.18f;
    [Header("Физика и Укрытия")]
    private Rigidbody _rb;
    private CapsuleCollider _col;
    private NavMeshAgent _agent;
    
    /// <summary>
    /// The collider height for the current skin. During vaults the visuals are lifted by a fraction
    /// of it.
    /// </summary>
    private float _baseColliderHeight;
    private float _baseColliderCenterY;
    /// <summary>
    /// Set per tier in SetState: 100, 160 or 260. Healing starts at 45% of it and Tricksters hide
    /// below 75%.
    /// </summary>
    private float _maxHealthBase = 100f;
    /// <summary>
    /// Explosion damage falls linearly from explosionMaxDamage at the centre to zero at
    /// explosionRadius.
    /// </summary>
    public float explosionRadius = 6f;
    public float explosionMaxDamage = 150f;

    [Header("Логика Позиционирования")]
    public float detectionRadius = 45f;
    /// <summary>
    /// combatDetectionRadius applies while in Combat and detectionRadius otherwise. In gatekeeper
    /// mode FindTarget ignores both.
    /// </summary>
    public float combatDetectionRadius = 90f;
    public float provokeTime = 2f;
    /// <summary>
    /// Accumulates seconds a seated enemy has had a target in range and decays while the target is
    /// out of range. AttemptHideInCar sets it negative to add a grace period.
    /// </summary>
    private float _currentProvokeTimer = 0f;
    /// <summary>
    /// _targetPlayer is the nearest living player, refreshed every 0.2 s. _lastTargetPlayer detects
    /// a switch so _timeSpentTargeting starts over.
    /// </summary>
    private Transform _targetPlayer;
    private Transform _lastTargetPlayer;

    private Vector3 _baseScale;
    private Vector3 _baseLocalPos;
    private float _animationTimer = 0f;
    private float _stuckTimer = 0f;

    /// <summary>
    /// Set by HandleFirePattern as a kick and eased back to zero in Update. It is added to the
    /// weapon's local position.
    /// </summary>
    private Vector3 _weaponRecoilOffset = Vector3.zero;
    /// <summary>
    /// Start, peak and end of the quadratic arc shared by HandleExiting and HandleTraversal.
    /// _traversalProgress runs from 0 to 1 along it.
    /// </summary>
    private Vector3 _traversalStart;
    private Vector3 _traversalEnd;
    private Vector3 _traversalMidPoint;
    private float _traversalProgress;
    /// <summary>
    /// _repositionTimer is an absolute time when the next tactical destination is picked;
    /// _tacticalTargetPos holds that destination.
    /// </summary>
    private float _repositionTimer;
    private Vector3 _tacticalTargetPos;
    /// <summary>
    /// Speed is measured from frame-to-frame displacement. It therefore also works on clients,
    /// where no agent drives the transform.
    /// </summary>
    private Vector3 _lastPos;
    private float _currentSpeed;
    /// <summary>
    /// Seconds spent on the current target. ExecuteShot uses it to narrow spread over the first two
    /// seconds.
    /// </summary>
    private float _timeSpentTargeting;

    private float _nextCarChatterTime;
    private float _nextCombatShoutTime;
    private float _nextCivilianPanicTime;

    /// <summary>
    /// Angular frequency in radians per second of the Kamikaze's sideways weave. At 6 the period is
    /// about 1.05 s.
    /// </summary>
    private float _zigzagFrequency = 6f;
    /// <summary>
    /// Hit-feedback values started on every peer by PlayHitVisualClientRpc and decayed in Update.
    /// </summary>
    private float _hitFlinchAngle = 0f;
    private float _hitFlashTimer = 0f;
    private float _hitStretchTimer = 0f;

    /// <summary>
    /// Throttles for the server loop: target search every 0.2 s, line of sight cached for 0.1 s,
    /// and SetDestination at most every 0.2 s unless the goal moves far.
    /// </summary>
    private float _nextTargetSearchTime = 0f;
    private float _nextLoSCheckTime = 0f;
    private float _nextNavMeshSetDestinationTime = 0f;
    private bool _cachedHasLineOfSight = false;
    private Vector3 _lastSetDestination = Vector3.zero;

    /// <summary>
    /// Runs on every peer. The rigidbody is made kinematic and the agent is disabled, so motion
    /// comes only from scripted arcs, teleports or the agent, which ExitCar and the traversal
    /// handlers enable later on the server. Change callbacks are registered so clients re-skin and
    /// re-arm when the server changes tier, archetype or weapon. Values that arrived with the spawn
    /// are applied directly, because the callbacks fire only on later changes.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        _rb = GetComponent<Rigidbody>();
        _col = GetComponent<CapsuleCollider>();
        _agent = GetComponent<NavMeshAgent>();

        // Инициализация кэшированных слоев
        if (_enemyLayer == -1) _enemyLayer = LayerMask.NameToLayer("Enemy");
        if (_lootLayer == -1) _lootLayer = LayerMask.NameToLayer("Loot");
        // For example, if Enemy were layer 8 and Loot layer 9, the mask would have every bit set
        // except bits 8 and 9.
        if (_ignoreRaycastMask == -1) _ignoreRaycastMask = ~((1 << _lootLayer) | (1 << _enemyLayer));

        // The body is never simulated; freezing rotation keeps it upright should physics ever
        // touch it.
        _rb.isKinematic = true;
        _rb.constraints = RigidbodyConstraints.FreezeRotation;
        _agent.enabled = false;
        // The agent must not turn the transform; facing is shown by flipping sprites instead.
        _agent.updateRotation = false;

        // Tier and weapon changes both go through GetWeaponsForTier, so the index resolves against
        // the tier current when the callback runs.
        weaponIndex.OnValueChanged += (int oldVal, int newVal) => { UpdateWeaponVisual(newVal); };
        currentTier.OnValueChanged += (oldVal, newVal) => { ApplySkinForTier(newVal, archetype.Value == AIState.Kamikaze); };
        archetype.OnValueChanged += (oldVal, newVal) => 
        { 
            ApplySkinForTier(currentTier.Value, newVal == AIState.Kamikaze); 
        };

        if (spriteRenderer == null || visualsTransform == null)
        {
            // The fallback takes the first direct child with a SpriteRenderer, skipping the
            // weapon's renderer.
            foreach (Transform child in transform)
            {
                SpriteRenderer sr = child.GetComponent<SpriteRenderer>();
                if (sr != null && sr != weaponSpriteRenderer)
                {
                    spriteRenderer = sr;
                    visualsTransform = child;
                    break;
                }
            }
        }

        if (visualsTransform != null)
        {
            // The collider is fitted to the sprite's bounds at seated scale, with its radius at
            // 35% of the width. ApplySkinForTier refits it for the actual skin.
            visualsTransform.localScale = new Vector3(seatedScale, seatedScale, seatedScale);
            _baseScale = visualsTransform.localScale;
            _baseLocalPos = visualsTransform.localPosition;

            if (spriteRenderer.sprite != null)
            {
                Vector2 spriteSize = spriteRenderer.sprite.bounds.size * seatedScale;
                _col.height = spriteSize.y;
                _col.radius = spriteSize.x * 0.35f;
                _col.center = visualsTransform.localPosition;
            }
        }

        // A value at or below 0.01 counts as unset and is replaced by the collider's current
        // height.
        _baseColliderHeight = (_baseColliderHeight <= 0.01f) ? _col.height : _baseColliderHeight;
        _baseColliderCenterY = _col.center.y;

        if (weaponSpriteRenderer != null) weaponSpriteRenderer.enabled = false;
        if (weaponIndex.Value != -1) UpdateWeaponVisual(weaponIndex.Value);

        // A random animation phase keeps seated enemies from breathing in step.
        _animationTimer = Random.Range(0f, 10f);
        _lastPos = transform.position;

        if (spatialSource == null)
        {
            spatialSource = gameObject.AddComponent<AudioSource>();
            spatialSource.spatialBlend = 1.0f;
            spatialSource.rolloffMode = AudioRolloffMode.Linear;
            spatialSource.minDistance = 2.0f;
            spatialSource.maxDistance = 25.0f;
            spatialSource.dopplerLevel = 0f;
        }

        // Clients start at the server's position and skin at once, rather than interpolating in
        // from the origin.
        if (!IsSafeServer())
        {
            transform.position = netPosition.Value;
            transform.rotation = Quaternion.Euler(0, netRotationY.Value, 0);
            ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
        }
        
        // Random offsets spread chatter and target searches across frames, so many enemies spawned
        // together do not all search on the same frame.
        _nextCarChatterTime = Time.time + Random.Range(4f, 14f);
        _nextTargetSearchTime = Time.time + Random.Range(0f, 0.2f);
    }

    /// <summary>
    /// False when no NetworkManager exists, so every server-only branch is skipped in that case.
    /// </summary>
    private bool IsSafeServer()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    /// <summary>
    /// A null or empty bank keeps the current one. The enemy is then re-skinned straight away from
    /// its replicated tier and archetype.
    /// </summary>
    public void ApplyBiomeSkins(EnemySkinConfig[] tier1Skins, EnemySkinConfig[] tier2Skins, EnemySkinConfig[] tier3Skins, EnemySkinConfig[] exploderSkins)
    {
        if (tier1Skins != null && tier1Skins.Length > 0) skinsTier1 = tier1Skins;
        if (tier2Skins != null && tier2Skins.Length > 0) skinsTier2 = tier2Skins;
        if (tier3Skins != null && tier3Skins.Length > 0) skinsTier3 = tier3Skins;
        if (exploderSkins != null && exploderSkins.Length > 0) skinsExploder = exploderSkins;

        ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
    }

    /// <summary>
    /// Picks a bank in priority order: civilians always use Tier 1, then Kamikaze uses the exploder
    /// bank, then Tier 3, then Tier 2, and anything else or an empty bank falls back to Tier 1. The
    /// entry is chosen by NetworkObjectId modulo the bank size. Its scale, with anything at or
    /// below 0.01 treated as 0.25, becomes the base scale, and the collider is refitted to the
    /// sprite bounds at that scale.
    /// </summary>
    private void ApplySkinForTier(EnemyTier tier, bool isExploder)
    {
        if (spriteRenderer == null) return;

        EnemySkinConfig[] targetBank = skinsTier1;
        // The civilian check reads the replicated archetype rather than the parameters, so a
        // civilian keeps Tier 1 skins whatever tier it was given.
        if (archetype.Value == AIState.Peaceful) targetBank = skinsTier1;
        else if (isExploder && skinsExploder != null && skinsExploder.Length > 0) targetBank = skinsExploder;
        else if (tier == EnemyTier.Tier3_Elite && skinsTier3 != null && skinsTier3.Length > 0) targetBank = skinsTier3;
        else if (tier == EnemyTier.Tier2_Mercenary && skinsTier2 != null && skinsTier2.Length > 0) targetBank = skinsTier2;
        else if (skinsTier1 != null && skinsTier1.Length > 0) targetBank = skinsTier1;

        if (targetBank != null && targetBank.Length > 0)
        {
            // For example, NetworkObjectId 17 with 4 skins gives index 1. The id is the same on
            // every peer, so the skin matches everywhere.
            int index = (int)(NetworkObjectId % (ulong)targetBank.Length);
            EnemySkinConfig config = targetBank[index];
            spriteRenderer.sprite = config.skinSprite;
            
            float targetScale = config.scale <= 0.01f ? 0.25f : config.scale;
            _baseScale = new Vector3(targetScale, targetScale, targetScale);

            if (spriteRenderer.sprite != null && _col != null)
            {
                Vector2 spriteSize = spriteRenderer.sprite.bounds.size * targetScale;
                _baseColliderHeight = spriteSize.y;
                _col.height = _baseColliderHeight;
                // The radius is 35% of the smaller sprite dimension, so a wide sprite does not get
                // a radius wider than its height allows.
                _col.radius = Mathf.Min(spriteSize.x, spriteSize.y) * 0.35f;
                // The collider centre follows the sprite's bounds centre, so off-centre pivots
                // still line the capsule up with the drawn body.
                _baseColliderCenterY = spriteRenderer.sprite.bounds.center.y * targetScale;
                _col.center = new Vector3(0, _baseColliderCenterY, 0);
            }
        }
    }

    /// <summary>
    /// Plays only on the peer that calls it. The Rpc wrappers exist to make a sound play on every
    /// peer. The type string picks a volume from the player profile; any other string plays at full
    /// volume. Nothing plays while no profile exists.
    /// </summary>
    public void PlayEnemySound(AudioClip clip, string type)
    {
        if (spatialSource == null || clip == null || EconomyManager.Profile == null) return;

        float vol = 1.0f;
        if (type == "Move") vol = EconomyManager.Profile.enemyMoveVol;
        else if (type == "Hit") vol = EconomyManager.Profile.enemyHitVol;
        else if (type == "Weapon") vol = EconomyManager.Profile.enemyWpnVol;

        spatialSource.PlayOneShot(clip, vol);
    }

    /// <summary>
    /// Rate-limited. force skips the wait but still starts a new delay: 2.5–5 s for Kamikaze, 6–14
    /// s for others. Civilians and unmatched tiers have no bank and stay silent, though the timer
    /// still moves.
    /// </summary>
    private void ShoutTacticalVoice(bool force = false)
    {
        if (Time.time < _nextCombatShoutTime && !force) return;

        float delay = (archetype.Value == AIState.Kamikaze) ? Random.Range(2.5f, 5.0f) : Random.Range(6.0f, 14.0f);
        _nextCombatShoutTime = Time.time + delay;

        AudioClip[] bank = null;
        if (archetype.Value == AIState.Kamikaze) bank = voiceKamikazeScream;
        else if (currentTier.Value == EnemyTier.Tier1_Scavenger) bank = voiceCombatT1;
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary) bank = voiceCombatT2;
        else if (currentTier.Value == EnemyTier.Tier3_Elite) bank = voiceCombatT3;

        if (bank != null && bank.Length > 0)
        {
            PlayEnemySound(bank[Random.Range(0, bank.Length)], "Weapon");
        }
    }

    /// <summary>
    /// Maps the enemy tier to a weapon tier and keeps the matching, non-null entries of
    /// NetworkMenu.availableWeapons in their original order. With no menu the list is empty. The
    /// returned indices are what weaponIndex refers to on every peer. Each call searches the scene
    /// and builds a new list.
    /// </summary>
    private System.Collections.Generic.List<WeaponData> GetWeaponsForTier(EnemyTier tier)
    {
        System.Collections.Generic.List<WeaponData> filteredList = new System.Collections.Generic.List<WeaponData>();
        WeaponTier requiredTier = WeaponTier.Tier1;
        if (tier == EnemyTier.Tier2_Mercenary) requiredTier = WeaponTier.Tier2;
        else if (tier == EnemyTier.Tier3_Elite) requiredTier = WeaponTier.Tier3;

        NetworkMenu menu = Object.FindFirstObjectByType<NetworkMenu>();
        if (menu != null && menu.availableWeapons != null)
        {
            foreach (WeaponData wd in menu.availableWeapons)
            {
                if (wd != null && wd.weaponTier == requiredTier)
                {
                    filteredList.Add(wd);
                }
            }
        }
        return filteredList;
    }

    /// <summary>
    /// Called from the weaponIndex change callback and at spawn. It builds a sprite from the
    /// weapon's icon texture, using the full rect and a centred pivot. An index past the end of the
    /// tier list leaves the previous sprite in place. On the server it also sets _equippedWeapon.
    /// </summary>
    private void UpdateWeaponVisual(int index)
    {
        if (weaponSpriteRenderer == null || weaponTransform == null) return;

        if (index < 0)
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        System.Collections.Generic.List<WeaponData> availableOptions = GetWeaponsForTier(currentTier.Value);

        if (availableOptions != null && index < availableOptions.Count)
        {
            WeaponData data = availableOptions[index];
            if (data != null && data.icon != null)
            {
                Rect rect = new Rect(0f, 0f, data.icon.width, data.icon.height);
                // Sprite.Create makes a new sprite object on each call.
                weaponSpriteRenderer.sprite = Sprite.Create(data.icon, rect, new Vector2(0.5f, 0.5f));
                weaponTransform.localScale = new Vector3(weaponScale, weaponScale, weaponScale);
                
                if (IsSafeServer())
                {
                    _equippedWeapon = data;
                }
            }
        }
    }

    /// <summary>
    /// Server-only; on other peers it does nothing. currentTier is written before weaponIndex, so
    /// client callbacks resolve the weapon index against the new tier's list. Every piece of kit is
    /// cleared before the new roll, so nothing carries over between lives.
    /// </summary>
    public void SetState(AIState newState, EnemyTier tier, bool isExploder)
    {
        if (IsSafeServer())
        {
            currentAction.Value = ActionState.Seated;
            currentTier.Value = tier;
            _moneyLootedLocal = false;
            
            _maxHealthBase = 100f;
            if (tier == EnemyTier.Tier2_Mercenary) _maxHealthBase = 160f;
            else if (tier == EnemyTier.Tier3_Elite) _maxHealthBase = 260f;
            health.Value = _maxHealthBase;

            isWeaponDrawn.Value = false;

            if (_enemyLayer != -1) gameObject.layer = _enemyLayer;
            _col.isTrigger = false;

            // isExploder overrides newState for the archetype. The crouch choice below still reads
            // newState.
            archetype.Value = isExploder ? AIState.Kamikaze : newState;
            _hasExploded = false;
            _isSeekingCover = false;
            // A new life carries nothing from the last one; the kit below is chosen afresh.
            _equippedWeapon = null;
            _equippedArmor = null;
            _currentArmorHits = 0;
            _equippedMedkit = null;
            _medkitsRemaining = 0;
            _equippedExplosive = null;
            _explosivesRemaining = 0;

            // The jumper chance grows with forward depth. For example, at z = 1250 depthFactor is
            // 0.5, giving Tier 1 a 50% chance and Tier 2 17.5%. Negative z clamps to 0, and z past
            // 2500 clamps to 1.
            float depthFactor = Mathf.Clamp01(transform.position.z / 2500f);
            if (tier == EnemyTier.Tier3_Elite)
            {
                moveModifier.Value = MovementModifier.Normal;
            }
            else if (tier == EnemyTier.Tier2_Mercenary)
            {
                float jumperChance = Mathf.Lerp(0.05f, 0.3f, depthFactor);
                moveModifier.Value = (Random.value < jumperChance) ? MovementModifier.Jumper : MovementModifier.Normal;
            }
            else
            {
                float jumperChance = Mathf.Lerp(0.2f, 0.8f, depthFactor);
                moveModifier.Value = (Random.value < jumperChance) ? MovementModifier.Jumper : MovementModifier.Normal;
            }

            // Ambushers and Tricksters always crouch when idle in combat; the rest do so one time
            // in four.
            if (newState == AIState.Ambusher || newState == AIState.Trickster)
            {
                crouchesInCombat.Value = true;
            }
            else
            {
                crouchesInCombat.Value = Random.value < 0.25f;
            }

            // Civilians and Kamikazes get no weapon or kit; the -1 index hides the weapon sprite
            // on every peer.
            if (archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze)
            {
                System.Collections.Generic.List<WeaponData> validWeapons = GetWeaponsForTier(tier);
                ArmorData[] availableArmors = armorTier1;
                MedkitData[] availableMedkits = medkitsTier1;

                if (tier == EnemyTier.Tier2_Mercenary)
                {
                    availableArmors = armorTier2;
                    availableMedkits = medkitsTier2;
                }
                else if (tier == EnemyTier.Tier3_Elite)
                {
                    availableArmors = armorTier3;
                    availableMedkits = medkitsTier3;
                }

                if (validWeapons != null && validWeapons.Count > 0)
                {
                    int chosen = Random.Range(0, validWeapons.Count);
                    weaponIndex.Value = chosen;
                    _equippedWeapon = validWeapons[chosen];
                    // The magazine starts full, or at 30 rounds when the weapon has no default
                    // magazine.
                    _currentMagAmmo = (_equippedWeapon.defaultMagazine != null) ? _equippedWeapon.defaultMagazine.maxCapacity : 30;

                    // Tier 2 bursts 60% of the time and fires full auto otherwise; Tier 1 always
                    // fires single shots.
                    if (tier == EnemyTier.Tier3_Elite) firePattern.Value = FirePattern.Auto;
                    else if (tier == EnemyTier.Tier2_Mercenary) firePattern.Value = (Random.value > 0.4f) ? FirePattern.Burst : FirePattern.Auto;
                    else firePattern.Value = FirePattern.Single;
                }

                if (possibleExplosives != null && possibleExplosives.Length > 0)
                {
                    if (tier == EnemyTier.Tier3_Elite)
                    {
                        _equippedExplosive = possibleExplosives[Random.Range(0, possibleExplosives.Length)];
                        _explosivesRemaining = 3;
                    }
                    else if (tier == EnemyTier.Tier2_Mercenary && Random.value > 0.35f)
                    {
                        _equippedExplosive = possibleExplosives[0];
                        _explosivesRemaining = 2;
                    }
                }

                if (availableArmors != null && availableArmors.Length > 0)
                {
                    // Armor is always worn at Tier 3 and 65% of the time below it. The hit count
                    // starts at the armor's full hitsToBreak.
                    float armorChance = (tier == EnemyTier.Tier3_Elite) ? 1.0f : 0.65f;
                    if (Random.value <= armorChance)
                    {
                        _equippedArmor = availableArmors[Random.Range(0, availableArmors.Length)];
                        _currentArmorHits = _equippedArmor.hitsToBreak;
                    }
                }

                if (availableMedkits != null && availableMedkits.Length > 0)
                {
                    // A medkit is always carried at Tier 3 and half the time below it.
                    float medChance = (tier == EnemyTier.Tier3_Elite) ? 1.0f : 0.5f;
                    if (Random.value <= medChance)
                    {
                        _equippedMedkit = availableMedkits[Random.Range(0, availableMedkits.Length)];
                        _medkitsRemaining = 1;
                    }
                }
            }
            else
            {
                weaponIndex.Value = -1;
            }

            ApplySkinForTier(tier, isExploder);
        }
    }

    /// <summary>
    /// Server-only, and ignored once Dead. armorDamage is how many armor hits the blow carries;
    /// armor absorbs up to that many, and the fraction left over scales the health damage. Example:
    /// a 40-damage blow with armorDamage 2 against armor with 1 hit left uses that hit, leaves 1 of
    /// 2, and deals 20. A hit fully stopped by armor still pulls a seated enemy out of its car.
    /// </summary>
    public void TakeDamage(float damage, int armorDamage = 1)
    {
        if (!IsSafeServer() || currentAction.Value == ActionState.Dead) return;

        int remainingDamageToLimb = armorDamage;
        // The hit flash plays on every peer, even when armor absorbs the whole blow.
        PlayHitVisualClientRpc();

        if (_currentArmorHits > 0 && remainingDamageToLimb > 0)
        {
            int hitsConsumed = Mathf.Min(_currentArmorHits, remainingDamageToLimb);
            _currentArmorHits -= hitsConsumed;
            remainingDamageToLimb -= hitsConsumed;

            if (armorHitSound != null) PlayEnemySound(armorHitSound, "Hit");
            if (currentAction.Value == ActionState.Seated) ExitCar();
        }

        if (remainingDamageToLimb <= 0) return;

        // Max(1, …) keeps the division defined. Here the numerator is always positive and at most
        // armorDamage, so the ratio stays between 0 and 1.
        float effectivenessRatio = (float)remainingDamageToLimb / Mathf.Max(1, armorDamage);
        float actualDamage = damage * effectivenessRatio;

        health.Value -= actualDamage;

        if (hurtSounds != null && hurtSounds.Length > 0)
        {
            PlayEnemySound(hurtSounds[Random.Range(0, hurtSounds.Length)], "Hit");
        }

        // A Tier 1 enemy in combat breaks for cover 70% of the time when hurt. It holds that point
        // for 3.5 s before normal repositioning picks a new one.
        if (currentTier.Value == EnemyTier.Tier1_Scavenger && currentAction.Value == ActionState.Combat && Random.value < 0.7f)
        {
            _repositionTimer = Time.time + 3.5f;
            _tacticalTargetPos = FindCoverPosition();
            SetAgentDestinationSafe(_tacticalTargetPos, true);
        }

        // Death takes priority. A survivor still seated leaves the car, which is how civilians get
        // out of cars.
        if (health.Value <= 0f)
        {
            Die();
        }
        else if (currentAction.Value == ActionState.Seated)
        {
            ExitCar();
        }
    }

    /// <summary>
    /// Runs on every client and the host. It starts the timers that AnimateVisualsAndCollider
    /// reads: a 0.22 s red flash, a 0.18 s squash, and a flinch of 16–28° to a random side that
    /// Update eases back to zero.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    private void PlayHitVisualClientRpc()
    {
        _hitFlashTimer = 0.22f;
        _hitStretchTimer = 0.18f;
        _hitFlinchAngle = (Random.value > 0.5f ? 1.0f : -1.0f) * Random.Range(16f, 28f);
    }

    /// <summary>
    /// Reached from TakeDamage and from a Kamikaze closing on its target, both on the server. The
    /// early return prevents a second death. The body becomes a trigger on the Loot layer, which
    /// _ignoreRaycastMask excludes, so enemy sight lines pass through it. Rewards, the
    /// civilian-casualty loss flag and loot are applied only on the server.
    /// </summary>
    private void Die()
    {
        if (currentAction.Value == ActionState.Dead) return;

        currentAction.Value = ActionState.Dead;
        isWeaponDrawn.Value = false;
        _rb.isKinematic = true;
        _agent.enabled = false;
        _col.isTrigger = true;
        
        if (_lootLayer != -1) gameObject.layer = _lootLayer;

        if (IsSafeServer())
        {
            if (HighwayManager.Instance != null && NetworkMenu.IsGateKeeperMode)
            {
                HighwayManager.Instance.OnEnemyKilled();
            }

            // A Kamikaze that dies without having exploded yet detonates instead of playing the
            // death sound. This also covers being shot to death.
            if (archetype.Value == AIState.Kamikaze && !_hasExploded)
            {
                TriggerExplosion();
            }
            else
            {
                PlayEnemySound(deathSound, "Hit");
            }
            
            if (archetype.Value == AIState.Peaceful && NetworkMenu.ChallengeNoCivilianCasualties)
            {
                PlayerCombat.IsMatchLost.Value = true;
            }
            
            if (EconomyManager.Instance != null)
            {
                // Random.Range on ints excludes the maximum, so killing a civilian costs every
                // client 15–30 money and any other kill pays 55–219.
                int deathReward = (archetype.Value == AIState.Peaceful) ? -UnityEngine.Random.Range(15, 31) : UnityEngine.Random.Range(55, 220);
                EconomyManager.Instance.AddMoneyToAllClientRpc(deathReward);
            }

            LootContainer corpseLoot = GetComponent<LootContainer>();
            // Kamikaze remains are never searchable.
            if (corpseLoot != null && archetype.Value != AIState.Kamikaze)
            {
                corpseLoot.isSearchable.Value = true;
                corpseLoot.containerName = (archetype.Value == AIState.Peaceful) ? "CIVILIAN CORPSE" : "CORPSE";

                if (_equippedWeapon != null)
                {
                    if (_equippedWeapon.defaultMagazine != null)
                    {
                        int slotId = (currentTier.Value == EnemyTier.Tier3_Elite) ? 2 : 1;
                        // The magazine drops with between 12 and maxCapacity rounds, both
                        // inclusive.
                        int randomAmmo = UnityEngine.Random.Range(12, _equippedWeapon.defaultMagazine.maxCapacity + 1);
                        corpseLoot.AddGuaranteedDrop(_equippedWeapon.defaultMagazine, slotId, randomAmmo);
                    }
                    else if (_equippedWeapon.ammoBoxTemplate != null)
                    {
                        // With no magazine the ammo box drops with 15–44 rounds.
                        int bulkRounds = UnityEngine.Random.Range(15, 45);
                        corpseLoot.AddGuaranteedDrop(_equippedWeapon.ammoBoxTemplate, 1, bulkRounds);
                    }
                }

                // The chance to drop the weapon itself is 5% for Tier 1, 12% for Tier 2 and 20%
                // for Tier 3.
                float dropChance = 0.05f; 
                if (currentTier.Value == EnemyTier.Tier2_Mercenary) dropChance = 0.12f;
                else if (currentTier.Value == EnemyTier.Tier3_Elite) dropChance = 0.20f; 

                if (_equippedWeapon != null && UnityEngine.Random.value < dropChance && archetype.Value != AIState.Peaceful)
                {
                    corpseLoot.AddGuaranteedDrop(_equippedWeapon, 1);
                }

                if (_equippedMedkit != null && _medkitsRemaining > 0 && UnityEngine.Random.value < 0.40f)
                {
                    // An unused medkit has a 40% chance to drop with a random charge. For capacity
                    // 100 that is 30–100, and the floor of 5 applies when 30% of capacity is
                    // smaller than 5.
                    int storedAmount = UnityEngine.Random.Range(Mathf.Max(5, Mathf.RoundToInt(_equippedMedkit.maxCapacity * 0.3f)), _equippedMedkit.maxCapacity + 1);
                    corpseLoot.AddGuaranteedDrop(_equippedMedkit, 1, storedAmount);
                }

                if (_equippedExplosive != null && _explosivesRemaining > 0 && UnityEngine.Random.value < 0.35f)
                {
                    corpseLoot.AddGuaranteedDrop(_equippedExplosive, 1);
                }

                // Armor with hits left has a 30% chance to drop, carrying its remaining hits as
                // its amount.
                if (_equippedArmor != null && _currentArmorHits > 0 && UnityEngine.Random.value < 0.30f)
                {
                    corpseLoot.AddGuaranteedDrop(_equippedArmor, 1, _currentArmorHits);
                }
            }
        }
    }

    /// <summary>
    /// Server-only and once per life. Visual and sound effects go to every peer first, then
    /// everything in the sphere is damaged once. The HashSet stops an entity with several colliders
    /// from being hit several times. Damage is explosionMaxDamage × (1 − distance/radius): with
    /// radius 6 and max 150, a target at 3 units takes 75, and anything beyond 5.8 units falls to 5
    /// or less and is skipped. Other enemies take the damage through TakeDamage, so a Kamikaze
    /// killed by the blast detonates in turn.
    /// </summary>
    private void TriggerExplosion()
    {
        if (_hasExploded) return;
        _hasExploded = true;

        ExplosionClientRpc(transform.position);

        Collider[] hits = Physics.OverlapSphere(transform.position, explosionRadius);
        var affectedEntities = new System.Collections.Generic.HashSet<GameObject>();

        foreach (Collider hit in hits)
        {
            // A collider under both a player and an enemy counts as the player.
            PlayerCombat player = hit.GetComponentInParent<PlayerCombat>();
            EnemyAI otherEnemy = hit.GetComponentInParent<EnemyAI>();

            if (player != null)
            {
                if (!affectedEntities.Contains(player.gameObject))
                {
                    affectedEntities.Add(player.gameObject);
                    float dist = Vector3.Distance(transform.position, player.transform.position);
                    float damageFactor = 1f - Mathf.Clamp01(dist / explosionRadius);
                    float scaledDmg = explosionMaxDamage * damageFactor;
                    if (scaledDmg > 5f)
                    {
                        player.TakeHitServerRpc(scaledDmg, 2);
                    }
                }
            }
            else if (otherEnemy != null && otherEnemy != this && !affectedEntities.Contains(otherEnemy.gameObject))
            {
                affectedEntities.Add(otherEnemy.gameObject);
                float dist = Vector3.Distance(transform.position, otherEnemy.transform.position);
                float damageFactor = 1f - Mathf.Clamp01(dist / explosionRadius);
                float scaledDmg = explosionMaxDamage * damageFactor;
                if (scaledDmg > 5f)
                {
                    otherEnemy.TakeDamage(scaledDmg, 2);
                }
            }
        }
    }

    /// <summary>
    /// Runs on every peer. It spawns the local effect, plays the blast at the world volume (1 when
    /// no profile exists), and hides the body sprite.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    private void ExplosionClientRpc(Vector3 pos)
    {
        if (explosionVfxPrefab != null)
        {
            Instantiate(explosionVfxPrefab, pos, Quaternion.identity);
        }
        if (explosionSound != null && spatialSource != null)
        {
            float globalEnvVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1.0f;
            spatialSource.PlayOneShot(explosionSound, globalEnvVol);
        }
        if (spriteRenderer != null) spriteRenderer.enabled = false;
    }

    /// <summary>
    /// Wraps PlayEnemySound so the heal sound is heard on every peer, not just the server.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    private void PlayHealSoundRpc()
    {
        if (healSound != null) PlayEnemySound(healSound, "Hit");
    }

    /// <summary>
    /// Every peer first updates speed, hit-feedback decay, animation and weapon visibility. Clients
    /// then interpolate toward the server's transform and flip sprites toward their direction of
    /// travel. Everything after the early return is server-only AI for living enemies.
    /// </summary>
    private void Update()
    {
        // The Max guard avoids dividing by zero on a frame with no elapsed time.
        _currentSpeed = (transform.position - _lastPos).magnitude / Mathf.Max(0.0001f, Time.deltaTime);
        _lastPos = transform.position;

        // The flinch fades at rate 9 and recoil at rate 14 per second; both flash timers count
        // down to 0.
        _hitFlinchAngle = Mathf.Lerp(_hitFlinchAngle, 0f, Time.deltaTime * 9f);
        _hitFlashTimer = Mathf.Max(0f, _hitFlashTimer - Time.deltaTime);
        _hitStretchTimer = Mathf.Max(0f, _hitStretchTimer - Time.deltaTime);

        _weaponRecoilOffset = Vector3.Lerp(_weaponRecoilOffset, Vector3.zero, Time.deltaTime * 14f);

        if (visualsTransform != null && spriteRenderer != null)
        {
            AnimateVisualsAndCollider();
        }

        if (weaponSpriteRenderer != null)
        {
            // The weapon sprite shows while drawn, and also while seated for armed enemies, who
            // sit holding it.
            weaponSpriteRenderer.enabled = isWeaponDrawn.Value || (currentAction.Value == ActionState.Seated && weaponIndex.Value != -1);
        }

        // Only non-server peers can loot money from corpses this way.
        if (!IsSafeServer() && currentAction.Value == ActionState.Dead)
        {
            CheckLocalLooting();
        }

        if (IsSafeServer())
        {
            netPosition.Value = transform.position;
            netRotationY.Value = transform.eulerAngles.y;
        }
        else
        {
            // A gap over 3 units, such as a teleport or a rescue, snaps; smaller gaps ease in at
            // rate 15.
            if (Vector3.Distance(transform.position, netPosition.Value) > 3.0f)
                transform.position = netPosition.Value;
            else
                transform.position = Vector3.Lerp(transform.position, netPosition.Value, Time.deltaTime * 15f);
            
            transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(0, netRotationY.Value, 0), Time.deltaTime * 15f);

            if (currentAction.Value != ActionState.Dead && _currentSpeed > 0.1f)
            {
                // The facing comes from where the server position lies relative to the
                // interpolated one, which is the direction of travel. The weapon is offset 0.2
                // units to that side.
                bool lFlip = netPosition.Value.x < transform.position.x;
                if (spriteRenderer != null) spriteRenderer.flipX = lFlip;
                if (weaponSpriteRenderer != null)
                {
                    weaponSpriteRenderer.flipX = lFlip;
                    float offset = lFlip ? -0.2f : 0.2f;
                    weaponTransform.localPosition = new Vector3(offset, weaponTransform.localPosition.y, weaponTransform.localPosition.z) + _weaponRecoilOffset;
                }
            }
        }

        if (!IsSafeServer() || currentAction.Value == ActionState.Dead) return;

        if (Time.time >= _nextTargetSearchTime)
        {
            _nextTargetSearchTime = Time.time + 0.2f;
            FindTarget();
        }
        
        // A new target restarts the warm-up; losing every target resets it.
        if (_targetPlayer != null)
        {
            if (_targetPlayer != _lastTargetPlayer) BeginTargeting();
            _timeSpentTargeting += Time.deltaTime;
        }
        else ResetTargeting();

        // Acts only while seated, deciding when the enemy leaves its car.
        CheckLineOfSight();

        // Болтовня сидящих в машинах
        if (currentAction.Value == ActionState.Seated && Time.time > _nextCarChatterTime)
        {
            _nextCarChatterTime = Time.time + Random.Range(10f, 25f);
            if (carChatterSounds != null && carChatterSounds.Length > 0)
                PlayEnemySound(carChatterSounds[Random.Range(0, carChatterSounds.Length)], "Move");
        }

        // Реакция мирных на физическую опасность рядом
        if (archetype.Value == AIState.Peaceful && _currentSpeed > 1.5f && Time.time > _nextCivilianPanicTime)
        {
            _nextCivilianPanicTime = Time.time + Random.Range(4f, 10f);
            if (civilianPanicSounds != null && civilianPanicSounds.Length > 0)
                PlayEnemySound(civilianPanicSounds[Random.Range(0, civilianPanicSounds.Length)], "Move");
        }

        // Seated and Dead have no per-frame handler; a seated enemy is moved only by
        // CheckLineOfSight calling ExitCar.
        if (currentAction.Value == ActionState.Combat) HandleCombatMovement();
        else if (currentAction.Value == ActionState.Traversing) HandleTraversal();
        else if (currentAction.Value == ActionState.Throwing) HandleThrowing();
        else if (currentAction.Value == ActionState.Healing) HandleHealing();
        else if (currentAction.Value == ActionState.Exiting) HandleExiting();
    }

    /// <summary>
    /// With _lastTargetPlayer cleared, the next target found counts as new and BeginTargeting runs.
    /// </summary>
    private void ResetTargeting()
    {
        _timeSpentTargeting = 0f;
        _lastTargetPlayer = null;
    }

    private void BeginTargeting()
    {
        _timeSpentTargeting = 0f;
        _lastTargetPlayer = _targetPlayer;
    }

    /// <summary>
    /// Runs on clients only. Pressing F within 3.5 units of this corpse adds 10–179 money to the
    /// local player alone and shows a notice. The flag allows one pickup per corpse on each peer.
    /// </summary>
    private void CheckLocalLooting()
    {
        if (_moneyLootedLocal) return;
        if (Input.GetKeyDown(KeyCode.F))
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
            {
                Transform lpTransform = NetworkManager.Singleton.LocalClient.PlayerObject.transform;
                float dist = Vector3.Distance(transform.position, lpTransform.position);
                
                if (dist <= 3.5f)
                {
                    _moneyLootedLocal = true;
                    int foundAmount = UnityEngine.Random.Range(10, 180);
                    if (EconomyManager.Instance != null)
                    {
                        EconomyManager.Instance.AddMoneyLocal(foundAmount);
                    }
                    TacticalInventoryUI lpUi = lpTransform.GetComponent<TacticalInventoryUI>();
                    if (lpUi != null) lpUi.Notify($"FOUND ${foundAmount}");
                }
            }
        }
    }

    /// <summary>
    /// Works on distance alone, with no raycast. Civilians never leave by this path. Ambushers wait
    /// until the target is more than 1 unit ahead in z or within 12 units, and inside the radius.
    /// Others must keep the target in range for a tier-based delay: 0.05 s at Tier 3, 0.5 s at Tier
    /// 2, 2.5 s at Tier 1. The timer drains at the same rate while the target is out of range, so a
    /// Tier 1 enemy needs 2.5 s of net exposure.
    /// </summary>
    private void CheckLineOfSight()
    {
        if (_targetPlayer == null || currentAction.Value != ActionState.Seated) return;

        float distToPlayer = Vector3.Distance(transform.position, _targetPlayer.position);
        float currentDetectionRadius = (currentAction.Value == ActionState.Combat) ? combatDetectionRadius : detectionRadius;

        if (archetype.Value != AIState.Peaceful)
        {
            if (archetype.Value == AIState.Ambusher)
            {
                if (_targetPlayer.position.z > transform.position.z + 1f || distToPlayer < 12f)
                {
                    if (distToPlayer < currentDetectionRadius) ExitCar();
                }
                return;
            }

            float provokeDelay = provokeTime;
            if (currentTier.Value == EnemyTier.Tier3_Elite) provokeDelay = 0.05f;
            else if (currentTier.Value == EnemyTier.Tier2_Mercenary) provokeDelay = 0.5f;
            else provokeDelay = 2.5f;

            if (distToPlayer < currentDetectionRadius)
            {
                _currentProvokeTimer += Time.deltaTime;
                if (_currentProvokeTimer >= provokeDelay) ExitCar();
            }
            else _currentProvokeTimer = Mathf.Max(0f, _currentProvokeTimer - Time.deltaTime);
        }
    }

    /// <summary>
    /// Leaves the car once, from Seated only. It finds the nearest CarSeats within 7 units and
    /// marks that car searchable. It asks the car for a free exit spot, pulls the spot back 1.1
    /// units in front of any wall between, and snaps it to the NavMesh within 6 units. Success
    /// starts an arc that HandleExiting plays. When no NavMesh point is found it goes straight to
    /// Combat with the agent on, and the vault is skipped.
    /// </summary>
    private void ExitCar()
    {
        if (currentAction.Value != ActionState.Seated) return;
        currentAction.Value = ActionState.Exiting;

        CarSeats targetCar = null;
        float minCarDist = float.MaxValue;
        Collider[] cars = Physics.OverlapSphere(transform.position, 7f);
        
        foreach (Collider cc in cars)
        {
            CarSeats tcs = cc.GetComponentInParent<CarSeats>();
            if (tcs != null)
            {
                float d = Vector3.Distance(transform.position, tcs.transform.position);
                if (d < minCarDist) { minCarDist = d; targetCar = tcs; }
            }
        }

        // Without a car nearby, the exit target is 2.5 units to the enemy's right.
        Vector3 exitTarget = transform.position + transform.right * 2.5f;
        
        if (targetCar != null)
        {
            LootContainer targetCarLoot = targetCar.GetComponent<LootContainer>();
            if (targetCarLoot != null)
            {
                targetCarLoot.isSearchable.Value = true;
                targetCarLoot.containerName = "ABANDONED CAR";
            }

            exitTarget = targetCar.GetValidFreeExitPosition(transform.position, out _); 
            
            Vector3 exitDir = exitTarget - transform.position;
            exitDir.y = 0;
            
            if (exitDir.sqrMagnitude > 0.01f)
            {
                RaycastHit wallHit;
                // The sphere is cast from 0.8 units up with radius 0.35, roughly body height and
                // width, so a wall stops the exit before the enemy could clip through it.
                if (Physics.SphereCast(transform.position + Vector3.up * 0.8f, 0.35f, exitDir.normalized, out wallHit, exitDir.magnitude, _ignoreRaycastMask))
                {
                    exitTarget = wallHit.point + wallHit.normal * 1.1f; 
                }
            }
        }
        
        _rb.isKinematic = true;
        NavMeshHit navHit;
        
        if (NavMesh.SamplePosition(exitTarget, out navHit, 6.0f, NavMesh.AllAreas))
        {
            _traversalStart = transform.position;
            _traversalEnd = navHit.position;
            // The arc peaks 1.8 units above the midpoint between start and end.
            _traversalMidPoint = (_traversalStart + _traversalEnd) / 2f + Vector3.up * 1.8f;
            _traversalProgress = 0f;
            _agent.enabled = false;
            PlayVaultSoundRpc(); 
        }
        else
        {
            currentAction.Value = ActionState.Combat;
            _agent.enabled = true;
        }
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void PlayVaultSoundRpc()
    {
        PlayEnemySound(vaultSound, "Move");
    }

    /// <summary>
    /// Evaluates a quadratic Bezier with nested lerps. At rate 2.2 the vault takes about 0.45 s,
    /// and Lerp clamps t, so overshooting on the last frame is harmless. On landing it sets agent
    /// speed to 3.5 × 1.45, 1.15 or 0.9 by tier (5.075, 4.025 or 3.15), multiplied by 1.5 under the
    /// speed mutator. It then enters Combat with a short first-shot delay, an immediate reposition
    /// and grenades allowed after 2–5 s.
    /// </summary>
    private void HandleExiting()
    {
        _traversalProgress += Time.deltaTime * 2.2f;
        Vector3 m1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 m2 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(m1, m2, _traversalProgress);

        if (_traversalProgress >= 1f)
        {
            transform.position = _traversalEnd;
            _agent.enabled = true;
            
            float speedBonus = (currentTier.Value == EnemyTier.Tier3_Elite) ? 1.45f : (currentTier.Value == EnemyTier.Tier2_Mercenary) ? 1.15f : 0.9f;
            _agent.speed = 3.5f * speedBonus;
            
            if (NetworkMenu.MutatorIncreasedSpeed && _agent != null)
            {
                _agent.speed *= 1.5f;
            }
            
            currentAction.Value = ActionState.Combat;

            // Ambushers may fire at once, Tier 3 after 0.02 s, and others after 0.2–1.2 s.
            float initialDelay = (archetype.Value == AIState.Ambusher) ? 0f : (currentTier.Value == EnemyTier.Tier3_Elite ? 0.02f : Random.Range(0.2f, 1.2f));
            _attackCooldown = Time.time + initialDelay;
            _repositionTimer = Time.time;
            _nextGrenadeTime = Time.time + Random.Range(2f, 5f);

            if (archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze)
            {
                isWeaponDrawn.Value = true;
                // Armed enemies draw their weapon. Tier 3 spends its first 2.5 s in scattered
                // suppressive fire, and 0 turns that off for the others.
                _suppressiveFireEndTime = (currentTier.Value == EnemyTier.Tier3_Elite) ? Time.time + 2.5f : 0f;
            }

            ShoutTacticalVoice(true);
        }
    }

    /// <summary>
    /// Does nothing off the NavMesh. It calls SetDestination when forced, once 0.2 s have passed,
    /// or when the goal moved more than 1.5 units (2.25 is 1.5 squared). The call also clears
    /// isStopped, which resumes movement after throwing or healing stopped the agent.
    /// </summary>
    private void SetAgentDestinationSafe(Vector3 targetPos, bool force = false)
    {
        if (!_agent.isOnNavMesh) return;
        
        if (force || Time.time >= _nextNavMeshSetDestinationTime || (_lastSetDestination - targetPos).sqrMagnitude > 2.25f)
        {
            _nextNavMeshSetDestinationTime = Time.time + 0.2f;
            _lastSetDestination = targetPos;
            _agent.isStopped = false;
            _agent.SetDestination(targetPos);
        }
    }

    /// <summary>
    /// Server combat logic, checked in a fixed order: gatekeeper mode chases directly and fires,
    /// civilians flee, Kamikazes weave in, a hurt Trickster hides, a badly hurt enemy heals, a
    /// grenade is thrown, and otherwise the enemy repositions by weapon range and fires when it has
    /// line of sight. Each branch that changes state returns so only one runs per frame.
    /// </summary>
    private void HandleCombatMovement()
    {
        if (_targetPlayer == null)
        {
            // With no target, the agent is stopped once it is within 0.5 units of its last
            // destination.
            if (_agent.isOnNavMesh && !_agent.isStopped && _agent.remainingDistance <= 0.5f) _agent.isStopped = true;
            return;
        }

        if (!_agent.isOnNavMesh) return;

        float distToPlayer = Vector3.Distance(transform.position, _targetPlayer.position);
        isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;

        if (NetworkMenu.IsGateKeeperMode)
        {
            // In gatekeeper mode the enemy heads straight at the target, throttled by
            // SetAgentDestinationSafe.
            SetAgentDestinationSafe(_targetPlayer.position);

            bool hasLineOfSight = PerformCachedLineOfSightCheck(distToPlayer);

            if (_isReloading)
            {
                _reloadTimer -= Time.deltaTime;
                if (_reloadTimer <= 0f)
                {
                    _isReloading = false;
                    // The reload refills to magazine capacity, or to 30 when there is no magazine.
                    _currentMagAmmo = (_equippedWeapon != null && _equippedWeapon.defaultMagazine != null) ? _equippedWeapon.defaultMagazine.maxCapacity : 30;
                }
            }
            else if (hasLineOfSight && _equippedWeapon != null && distToPlayer <= _equippedWeapon.range)
            {
                if (Time.time > _attackCooldown && _currentMagAmmo > 0)
                {
                    HandleFirePattern();
                }
                else if (_currentMagAmmo <= 0)
                {
                    _isReloading = true;
                    // Reloads in this mode take 75% of the weapon's reload time.
                    _reloadTimer = _equippedWeapon.reloadTime * 0.75f;
                    MagazineData mData = _equippedWeapon.defaultMagazine as MagazineData;
                    if (mData != null && mData.reloadOutSound != null) PlayEnemySound(mData.reloadOutSound, "Weapon");
                }
            }
            else if (_currentMagAmmo <= 0 && !_isReloading && _equippedWeapon != null)
            {
                _isReloading = true;
                _reloadTimer = _equippedWeapon.reloadTime * 0.75f;
            }

            // A moving path at under 0.3 units per second for more than 0.25 s counts as stuck and
            // triggers a hop toward the target.
            if (_agent.hasPath && _currentSpeed < 0.3f)
            {
                _stuckTimer += Time.deltaTime;
                if (_stuckTimer > 0.25f)
                {
                    AttemptTraversal();
                    _stuckTimer = 0f;
                }
            }
            else
            {
                _stuckTimer = 0f;
            }
            return;
        }

        if (archetype.Value == AIState.Peaceful)
        {
            // A civilian picks a new cover point whenever it has no path or is within 1.5 units of
            // its current one.
            if (!_agent.hasPath || _agent.remainingDistance < 1.5f)
            {
                Vector3 fleePos = FindCoverPosition();
                SetAgentDestinationSafe(fleePos, true);
            }
            return;
        }

        if (archetype.Value == AIState.Kamikaze)
        {
            // The goal weaves up to 3.5 units to either side of the target along the horizontal
            // perpendicular to the approach, and is snapped to the NavMesh within 3 units.
            Vector3 toPlayer = (_targetPlayer.position - transform.position).normalized;
            Vector3 sidestepVector = Vector3.Cross(Vector3.up, toPlayer);
            float zigzagOffset = Mathf.Sin(Time.time * _zigzagFrequency) * 3.5f;

            NavMeshHit snapHit;
            if (NavMesh.SamplePosition(_targetPlayer.position + (sidestepVector * zigzagOffset), out snapHit, 3f, NavMesh.AllAreas))
            {
                SetAgentDestinationSafe(snapHit.position);
            }
            else
            {
                SetAgentDestinationSafe(_targetPlayer.position);
            }

            ShoutTacticalVoice();

            // It detonates by dying once within 45% of explosionRadius, which is 2.7 units at the
            // default radius of 6.
            if (distToPlayer <= (explosionRadius * 0.45f)) Die();
            return;
        }

        // Below 75% health a Trickster tries to slip back into a car, at most once per 12 s
        // cooldown.
        if (archetype.Value == AIState.Trickster && Time.time > _tricksterHideCooldown && health.Value < (_maxHealthBase * 0.75f))
        {
            AttemptHideInCar();
            return;
        }

        // Healing starts at 45% of max health, which is 45 at Tier 1 and 117 at Tier 3. The weapon
        // is holstered while healing.
        if (health.Value <= (_maxHealthBase * 0.45f) && _medkitsRemaining > 0 && _equippedMedkit != null)
        {
            currentAction.Value = ActionState.Healing;
            _isSeekingCover = false;
            isWeaponDrawn.Value = false;
            return;
        }

        // Grenades are thrown only between 6 and 32 units, outside the cooldown. The agent stops
        // for an aim time of 0.25 s at Tier 3 and 0.8 s otherwise.
        if (_explosivesRemaining > 0 && _equippedExplosive != null && Time.time > _nextGrenadeTime && distToPlayer > 6.0f && distToPlayer < 32.0f && currentTier.Value != EnemyTier.Tier1_Scavenger)
        {
            _agent.isStopped = true;
            isWeaponDrawn.Value = false;
            currentAction.Value = ActionState.Throwing;
            float aimDuration = currentTier.Value == EnemyTier.Tier3_Elite ? 0.25f : 0.8f;
            _throwAnimationTimer = aimDuration;
            return;
        }

        // These defaults hold for unarmed enemies and categories without a case. Each case sets a
        // preferred distance band and how far from the target to strafe when too far.
        float strafeDist = 14f;
        float minOptimal = 8f;
        float maxOptimal = 22f;

        if (_equippedWeapon != null)
        {
            switch (_equippedWeapon.category)
            {
                case WeaponCategory.Shotgun:
                    strafeDist = 4.5f; minOptimal = 2f; maxOptimal = 8f;
                    break;
                case WeaponCategory.SMG:
                    strafeDist = 8f; minOptimal = 5f; maxOptimal = 12f;
                    break;
                case WeaponCategory.Pistol:
                    strafeDist = 10f; minOptimal = 6f; maxOptimal = 14f;
                    break;
                case WeaponCategory.Assault:
                    strafeDist = 13f; minOptimal = 8f; maxOptimal = 20f;
                    break;
                case WeaponCategory.LMG:
                    strafeDist = 15f; minOptimal = 10f; maxOptimal = 22f;
                    break;
                case WeaponCategory.Marksman:
                case WeaponCategory.Sniper:
                    strafeDist = 28f; minOptimal = 18f; maxOptimal = 36f;
                    break;
            }
        }

        if (Time.time > _repositionTimer)
        {
            // Индивидуальный разброс тактического маневрирования ИИ для исключения коллизий
            float dynamicTimer = (currentTier.Value == EnemyTier.Tier3_Elite) ? 0.8f : 2.5f;
            // Tier 3 repositions every 0.8–2.6 s and others every 2.5–4.3 s. The spread keeps
            // groups from moving in step.
            _repositionTimer = Time.time + Random.Range(dynamicTimer, dynamicTimer + 1.8f);
            Vector3 dirToPlayer = (_targetPlayer.position - transform.position).normalized;

            if (_equippedWeapon != null && _equippedWeapon.category == WeaponCategory.Shotgun)
            {
                Vector3 sideMove = Vector3.Cross(Vector3.up, dirToPlayer) * (Random.value > 0.5f ? 1f : -1f);
                // Shotguns close in: the goal lies 3–5.5 units short of the target on the line
                // from this enemy, shifted up to 2 units sideways.
                _tacticalTargetPos = _targetPlayer.position - (dirToPlayer * Random.Range(3f, 5.5f)) + (sideMove * Random.Range(-2f, 2f));
            }
            else
            {
                if (_equippedWeapon != null && (_equippedWeapon.category == WeaponCategory.Sniper || _equippedWeapon.category == WeaponCategory.Marksman))
                {
                    // Snipers and marksmen back off 8–14 units when too close and move in to 24–30
                    // units from the target when too far. Inside their band they flank to a point
                    // 22–30 units out, rotated 35–65° to either side.
                    if (distToPlayer < minOptimal)
                    {
                        _tacticalTargetPos = transform.position - (dirToPlayer * Random.Range(8f, 14f));
                    }
                    else if (distToPlayer > maxOptimal)
                    {
                        _tacticalTargetPos = _targetPlayer.position - (dirToPlayer * Random.Range(24f, 30f));
                    }
                    else
                    {
                        Vector3 flankingDir = Quaternion.Euler(0, Random.Range(35f, 65f) * (Random.value > 0.5f ? 1f : -1f), 0) * dirToPlayer;
                        _tacticalTargetPos = _targetPlayer.position - (flankingDir * Random.Range(22f, 30f));
                    }
                }
                else
                {
                    // Other weapons use a side direction rotated 60–120° from the line to the
                    // target. Too far, they close to strafeDist with a 2–5 unit side offset; too
                    // close, they back off 4–8 units; inside the band, they strafe 4–8 units
                    // sideways.
                    float baseAngle = Random.Range(60f, 120f) * (Random.value > 0.5f ? 1f : -1f);
                    Vector3 sideMove = Quaternion.Euler(0, baseAngle, 0) * dirToPlayer;

                    if (distToPlayer > maxOptimal)
                    {
                        _tacticalTargetPos = _targetPlayer.position - (dirToPlayer * strafeDist) + (sideMove * Random.Range(2f, 5f));
                    }
                    else if (distToPlayer < minOptimal)
                    {
                        _tacticalTargetPos = transform.position - (dirToPlayer * Random.Range(4f, 8f));
                    }
                    else
                    {
                        _tacticalTargetPos = transform.position + (sideMove * Random.Range(4f, 8f));
                    }
                }
            }
            
            NavMeshHit nh;
            // The goal snaps to the NavMesh within 6 units; if nothing is found, the raw point is
            // kept.
            if (NavMesh.SamplePosition(_tacticalTargetPos, out nh, 6f, NavMesh.AllAreas))
            {
                _tacticalTargetPos = nh.position;
            }
        }

        SetAgentDestinationSafe(_tacticalTargetPos);

        // Firing needs the target within weapon range and a clear shot. The magazine refills only
        // on a frame with both.
        if (_equippedWeapon != null && distToPlayer <= _equippedWeapon.range)
        {
            bool directLoS = PerformCachedLineOfSightCheck(distToPlayer);

            if (directLoS)
            {
                if (_isReloading)
                {
                    _reloadTimer -= Time.deltaTime;
                    if (_reloadTimer <= 0f)
                    {
                        _isReloading = false;
                        _currentMagAmmo = _equippedWeapon.defaultMagazine != null ? _equippedWeapon.defaultMagazine.maxCapacity : 30;
                        MagazineData mData = _equippedWeapon.defaultMagazine as MagazineData;
                        if (mData != null && mData.reloadInSound != null) PlayEnemySound(mData.reloadInSound, "Weapon");
                    }
                }
                else if (Time.time > _attackCooldown)
                {
                    if (_currentMagAmmo > 0)
                    {
                        HandleFirePattern();
                    }
                    else
                    {
                        _isReloading = true;
                        // Tier 3 reloads in 55% of the weapon's reload time.
                        _reloadTimer = _equippedWeapon.reloadTime;
                        if (currentTier.Value == EnemyTier.Tier3_Elite) _reloadTimer *= 0.55f;

                        MagazineData mData = _equippedWeapon.defaultMagazine as MagazineData;
                        if (mData != null && mData.reloadOutSound != null) PlayEnemySound(mData.reloadOutSound, "Weapon");
                    }
                }
            }
            else if (_isReloading) _reloadTimer -= Time.deltaTime; // the reload goes on behind cover
        }
        else if (_isReloading) _reloadTimer -= Time.deltaTime; // and out of range; the magazine fills when the target is seen again

        // Stuck means having a path, moving under 0.2 units per second, and not waiting on a shot
        // cooldown for more than 0.35 s; a hop toward the target follows.
        if (_agent.hasPath && _currentSpeed < 0.2f && Time.time > _attackCooldown)
        {
            _stuckTimer += Time.deltaTime;
            if (_stuckTimer > 0.35f)
            {
                AttemptTraversal();
                _stuckTimer = 0f;
            }
        }
        else
        {
            // Jumpers hop on about 1.2% of eligible frames while more than 5 units from the
            // target.
            if (moveModifier.Value == MovementModifier.Jumper && distToPlayer > 5f && Random.value < 0.012f && Time.time > _attackCooldown) 
            {
                AttemptTraversal();
            }
            _stuckTimer = 0f;
        }
    }

    /// <summary>
    /// Casts from the weapon to a point 1.1 units above the target's feet, and caches the result
    /// for 0.1 s. The view counts as clear when the first hit belongs to any player, or when
    /// nothing is hit within the distance plus 1 unit. Requires a non-null target and
    /// weaponTransform.
    /// </summary>
    private bool PerformCachedLineOfSightCheck(float distToPlayer)
    {
        if (Time.time >= _nextLoSCheckTime)
        {
            _nextLoSCheckTime = Time.time + 0.1f;
            _cachedHasLineOfSight = false;

            Vector3 targetCenter = _targetPlayer.position + Vector3.up * 1.1f;
            Vector3 origin = weaponTransform.position;
            Vector3 rayDir = (targetCenter - origin).normalized;

            RaycastHit aimHit;
            if (Physics.Raycast(origin, rayDir, out aimHit, distToPlayer + 1f, _ignoreRaycastMask))
            {
                if (aimHit.collider.GetComponentInParent<PlayerCombat>() != null)
                {
                    _cachedHasLineOfSight = true;
                }
            }
            else
            {
                _cachedHasLineOfSight = true;
            }
        }
        return _cachedHasLineOfSight;
    }

    /// <summary>
    /// Takes the first car with seats that the overlap returns within 15 units, which need not be
    /// the nearest. The enemy teleports to a random seat and becomes Seated, with a 12 s cooldown.
    /// The provoke timer starts at −3, so even a Tier 3 Trickster needs about 3.05 s in range to
    /// come out again. If no car is found, the archetype becomes Aggressor for the rest of the
    /// life, so the attempt is not repeated every frame.
    /// </summary>
    private void AttemptHideInCar()
    {
        Collider[] cars = Physics.OverlapSphere(transform.position, 15f);
        foreach (Collider cc in cars)
        {
            CarSeats tcs = cc.GetComponentInParent<CarSeats>();
            if (tcs != null && tcs.seatPoints != null && tcs.seatPoints.Length > 0)
            {
                Transform pickedSeat = tcs.seatPoints[Random.Range(0, tcs.seatPoints.Length)];
                transform.position = pickedSeat.position;
                _rb.isKinematic = true;
                _agent.enabled = false;
                currentAction.Value = ActionState.Seated;
                _tricksterHideCooldown = Time.time + 12f;
                _currentProvokeTimer = -3.0f;
                return;
            }
        }
        archetype.Value = AIState.Aggressor;
    }

    /// <summary>
    /// The first frame sends the enemy to cover and returns; later frames wait for the path to
    /// resolve. Within 0.6 units it stops, using isStopped as a play-once flag for the heal sound,
    /// and gains healthPerSecond × deltaTime (× 1.6 at Tier 3) until full. The medkit is then used
    /// up and combat resumes. Example: at 20 per second, a Tier 1 enemy at 45 health needs 2.75 s
    /// to reach 100.
    /// </summary>
    private void HandleHealing()
    {
        if (_targetPlayer != null)
        {
            isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;
        }

        if (!_isSeekingCover)
        {
            _isSeekingCover = true;
            Vector3 safeHealPoint = FindCoverPosition();
            SetAgentDestinationSafe(safeHealPoint, true);
            return;
        }

        if (_agent.pathPending) return;

        if (_agent.remainingDistance < 0.6f)
        {
            if (!_agent.isStopped)
            {
                _agent.isStopped = true;
                PlayHealSoundRpc();
            }

            if (_equippedMedkit != null && health.Value < _maxHealthBase)
            {
                float healAmount = _equippedMedkit.healthPerSecond * Time.deltaTime;
                if (currentTier.Value == EnemyTier.Tier3_Elite) healAmount *= 1.6f;
                
                health.Value = Mathf.Min(health.Value + healAmount, _maxHealthBase);
            }
            else
            {
                _medkitsRemaining--;
                _isSeekingCover = false;
                currentAction.Value = ActionState.Combat;
                isWeaponDrawn.Value = true;
            }
        }
    }

    /// <summary>
    /// Samples eight directions 45° apart, each 6–14 units out and snapped to the NavMesh within 4
    /// units. Each point scores its distance from the enemy, plus 100 when a ray from eye height
    /// toward the target hits something that is not a player within 30 units. Any hidden point
    /// therefore beats any exposed one. With no target, or no point on the NavMesh, the enemy's own
    /// position is returned.
    /// </summary>
    private Vector3 FindCoverPosition()
    {
        if (_targetPlayer == null) return transform.position;

        Vector3 bestSafePoint = transform.position;
        float highestDistScore = -999f;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 checkPos = transform.position + dir * Random.Range(6f, 14f);

            NavMeshHit hit;
            if (NavMesh.SamplePosition(checkPos, out hit, 4f, NavMesh.AllAreas))
            {
                Vector3 eyePos = hit.position + Vector3.up * 1.1f;
                Vector3 toPlayer = (_targetPlayer.position + Vector3.up * 1.1f - eyePos).normalized;
                float score = Vector3.Distance(hit.position, transform.position);

                RaycastHit checkRay;
                if (Physics.Raycast(eyePos, toPlayer, out checkRay, 30f, _ignoreRaycastMask))
                {
                    if (checkRay.collider.GetComponentInParent<PlayerCombat>() == null) score += 100f; 
                }

                if (score > highestDistScore)
                {
                    highestDistScore = score;
                    bestSafePoint = hit.position;
                }
            }
        }
        return bestSafePoint;
    }

    /// <summary>
    /// Without a target, the throw is cancelled and combat resumes. After the aim delay, one
    /// grenade is used, the next is held off 9–18 s, and the networked projectile is spawned 1.6
    /// units up. Its throw vector is the horizontal direction to the target, scaled by 85% of the
    /// straight-line distance, plus 5.8 up. At 20 units that gives 17 across and 5.8 up. The agent
    /// stays stopped until the next SetAgentDestinationSafe call in combat clears it.
    /// </summary>
    private void HandleThrowing()
    {
        if (_targetPlayer == null)
        {
            currentAction.Value = ActionState.Combat;
            isWeaponDrawn.Value = true;
            return;
        }

        isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;
        _throwAnimationTimer -= Time.deltaTime;

        if (_throwAnimationTimer <= 0f)
        {
            _explosivesRemaining--;
            _nextGrenadeTime = Time.time + Random.Range(9f, 18f);

            if (_equippedExplosive != null && _equippedExplosive.physicalPrefab != null)
            {
                Vector3 spawnPoint = transform.position + Vector3.up * 1.6f;
                GameObject nadeObj = Instantiate(_equippedExplosive.physicalPrefab, spawnPoint, Quaternion.identity);
                
                Vector3 toTarget = _targetPlayer.position - spawnPoint;
                float horizDist = toTarget.magnitude;
                Vector3 dirXZ = toTarget;
                dirXZ.y = 0;
                dirXZ.Normalize();
                Vector3 throwDir = dirXZ * (horizDist * 0.85f) + Vector3.up * 5.8f;
                
                // The projectile is spawned on the network before it is initialized, with
                // destroyWithScene set to false.
                nadeObj.GetComponent<NetworkObject>().Spawn(false);
                NetworkExplosive physNade = nadeObj.GetComponent<NetworkExplosive>();
                if (physNade != null) physNade.Initialize(_equippedExplosive, throwDir);
            }

            isWeaponDrawn.Value = true;
            currentAction.Value = ActionState.Combat;
        }
    }

    /// <summary>
    /// Called only while ammo remains and any attack cooldown has passed. Auto fires whenever
    /// fireRate allows. Burst fires three rounds 0.1 s apart, then waits 0.2 s at Tier 3 or 0.5–1.2
    /// s otherwise. Single respects fireRate and then adds a tier-based random pause. Each call
    /// kicks the weapon sprite and may shout.
    /// </summary>
    private void HandleFirePattern()
    {
        ShoutTacticalVoice();
        _weaponRecoilOffset = new Vector3(Random.Range(-0.04f, 0.04f), -0.06f, 0f);

        if (firePattern.Value == FirePattern.Auto)
        {
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate)
            {
                ExecuteShot();
                _lastFireTime = Time.time;
            }
        }
        else if (firePattern.Value == FirePattern.Burst)
        {
            // A finished burst refills to three on the next call, after the cooldown set when it
            // ended.
            if (_burstsRemaining <= 0) _burstsRemaining = 3;
            if (_burstsRemaining > 0 && Time.time > _burstFireTimer)
            {
                ExecuteShot();
                _burstsRemaining--;
                _burstFireTimer = Time.time + 0.1f;

                if (_burstsRemaining <= 0)
                {
                    float postBurstDelay = currentTier.Value == EnemyTier.Tier3_Elite ? 0.2f : Random.Range(0.5f, 1.2f);
                    _attackCooldown = Time.time + postBurstDelay;
                }
            }
        }
        else
        {
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate)
            {
                ExecuteShot();
                
                // Псевдо-рандомный интервал атаки ИИ, не позволяющий им синхронизироваться на пиковой скорости
                float randomInterval = Random.Range(0.6f, 1.3f);
                if (currentTier.Value == EnemyTier.Tier2_Mercenary) randomInterval = Random.Range(0.25f, 0.6f);
                if (currentTier.Value == EnemyTier.Tier3_Elite) randomInterval = Random.Range(0.08f, 0.2f);

                _attackCooldown = Time.time + randomInterval;
                _lastFireTime = Time.time;
            }
        }
    }

    /// <summary>
    /// Uses one round per call, even for multi-pellet shotguns. The aim point is 1 unit above the
    /// target's feet, scattered during suppressive fire, and the muzzle is pushed 0.8 units along
    /// the aim so shots start clear of the body. Spread is the weapon's aim spread while the agent
    /// is stopped and hip spread otherwise, widened during the first 2 s on a target. Example: a
    /// Tier 1 enemy 0.5 s in has warm-up 0.75 and adds 0.75 × 2.2 × 0.08 = 0.132. Spread is added
    /// per axis to the unit direction before it is renormalized.
    /// </summary>
    private void ExecuteShot()
    {
        _currentMagAmmo--;
        Vector3 aimTarget = _targetPlayer.position + Vector3.up * 1.0f;

        // Добавление подавляющего огня
        if (Time.time < _suppressiveFireEndTime)
        {
            Vector3 dirToTarget = (_targetPlayer.position - weaponTransform.position).normalized;
            Vector3 sideDir = Vector3.Cross(Vector3.up, dirToTarget);
            aimTarget += (sideDir * Random.Range(-1.8f, 1.8f)) + (Vector3.up * Random.Range(0.4f, 1.2f));
        }

        Vector3 safeBarrelOrigin = weaponTransform.position + ((aimTarget - weaponTransform.position).normalized * 0.8f);
        float actualSpread = _agent.isStopped ? _equippedWeapon.adsSpread : _equippedWeapon.hipSpread;

        float movementJitter = 2.2f;
        if (currentTier.Value == EnemyTier.Tier3_Elite) movementJitter = 0.25f;
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary) movementJitter = 0.95f;

        float warmup = Mathf.Clamp01(1.0f - (_timeSpentTargeting / 2f));
        actualSpread += warmup * movementJitter * 0.08f;
        
        int pelletsCount = (_equippedWeapon != null && _equippedWeapon.isShotgun) ? _equippedWeapon.pelletsCount : 1;
        Vector3[] futureDirections = new Vector3[pelletsCount];

        for (int i = 0; i < pelletsCount; i++)
        {
            Vector3 calcDir = (aimTarget - safeBarrelOrigin).normalized;
            calcDir.x += Random.Range(-actualSpread, actualSpread);
            calcDir.y += Random.Range(-actualSpread, actualSpread);
            calcDir.z += Random.Range(-actualSpread, actualSpread);
            futureDirections[i] = calcDir.normalized;
        }

        // Directions are decided here on the server and sent as an array, so every peer fires the
        // same pellets.
        ShootServerRpc(safeBarrelOrigin, futureDirections, weaponIndex.Value);
    }

    /// <summary>
    /// Relays the shot to every peer, together with this object's id, so the shooter can be
    /// identified there.
    /// </summary>
    [Rpc(SendTo.Server)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, int wIndex)
    {
        SpawnBulletClientRpc(origin, directions, wIndex, NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// Runs on every peer and resolves the weapon from the index against that peer's tier list. It
    /// plays the fire sound from the shooter's EnemyAI and spawns one bullet per direction. Each
    /// bullet is told whether the local peer is the server.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, int wIndex, ulong shooterObjId)
    {
        if (wIndex < 0) return;

        var availableOptions = GetWeaponsForTier(currentTier.Value);
        WeaponData shotWeapon = (availableOptions != null && wIndex < availableOptions.Count) ? availableOptions[wIndex] : null;

        GameObject shooterRoot = null;
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out NetworkObject nob))
        {
            shooterRoot = nob.gameObject;
        }

        if (shotWeapon != null)
        {
            if (shooterRoot != null)
            {
                EnemyAI aiComp = shooterRoot.GetComponent<EnemyAI>();
                if (aiComp != null) aiComp.PlayEnemySound(shotWeapon.fireSound, "Weapon");
            }

            if (shotWeapon.bulletPrefab != null)
            {
                foreach (var fireDir in directions)
                {
                    GameObject bulletObj = Instantiate(shotWeapon.bulletPrefab, origin, Quaternion.LookRotation(fireDir));
                    PhysicalBullet bComp = bulletObj.GetComponent<PhysicalBullet>();
                    if (bComp == null) bComp = bulletObj.AddComponent<PhysicalBullet>();

                    bComp.Setup(
                        fireDir, 
                        shotWeapon.bulletSpeed, 
                        shotWeapon.bulletDrop, 
                        shotWeapon.damage,
                        shotWeapon.armorPenetration, 
                        shotWeapon.decalPrefab, 
                        shotWeapon.decalScale,
                        shotWeapon.bloodPrefab, 
                        shotWeapon.bloodScale,
                        shotWeapon.bulletScale, 
                        IsSafeServer(),
                        shooterRoot, 
                        shotWeapon.bulletHitFlesh, 
                        shotWeapon.bulletHitEnv
                    );
                }
            }
        }
    }

    /// <summary>
    /// Hops 5.2 units toward the target in the horizontal plane, snapping the landing point to the
    /// NavMesh within 3.5 units and arcing 2.2 units above the midpoint. The agent is disabled
    /// while the scripted arc plays. If no landing point is found, nothing changes and the enemy
    /// stays in Combat.
    /// </summary>
    private void AttemptTraversal()
    {
        _traversalStart = transform.position;
        _traversalProgress = 0f;

        Vector3 dirToPlayer = (_targetPlayer.position - transform.position).normalized;
        dirToPlayer.y = 0f;
        
        _traversalEnd = transform.position + dirToPlayer * 5.2f;

        NavMeshHit hitNav;
        if (NavMesh.SamplePosition(_traversalEnd, out hitNav, 3.5f, NavMesh.AllAreas))
        {
            _traversalEnd = hitNav.position;
            _traversalMidPoint = (_traversalStart + _traversalEnd) / 2f + (Vector3.up * 2.2f);
            _agent.enabled = false;
            currentAction.Value = ActionState.Traversing;
            PlayEnemySound(vaultSound, "Move");
        }
    }

    /// <summary>
    /// The same Bezier arc as exiting, at rate 1.45, so a hop takes about 0.69 s. On landing it
    /// restores the tier speed and mutator and returns to Combat, leaving shot cooldowns as they
    /// were.
    /// </summary>
    private void HandleTraversal()
    {
        _traversalProgress += Time.deltaTime * 1.45f;
        Vector3 mid1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 mid2 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(mid1, mid2, _traversalProgress);

        if (_traversalProgress >= 1f)
        {
            transform.position = _traversalEnd;
            _agent.enabled = true;
            
            float speedBonus = (currentTier.Value == EnemyTier.Tier3_Elite) ? 1.45f : (currentTier.Value == EnemyTier.Tier2_Mercenary) ? 1.15f : 0.9f;
            _agent.speed = 3.5f * speedBonus;
            
            if (NetworkMenu.MutatorIncreasedSpeed && _agent != null)
            {
                _agent.speed *= 1.5f;
            }
            
            currentAction.Value = ActionState.Combat;
        }
    }

    /// <summary>
    /// Drives only the visuals transform and tint, every frame on every peer. The flash fades from
    /// red to white over 0.22 s. Dead enemies hold a lowered rest pose. Vaulting stretches the
    /// sprite tall and lifts it by half the extra height, seated enemies breathe around
    /// seatedScale, and combat states bob, lean and squash with speed or crouch when idle.
    /// </summary>
    private void AnimateVisualsAndCollider()
    {
        if (spriteRenderer != null)
        {
            if (_hitFlashTimer > 0f)
            {
                float flashFraction = _hitFlashTimer / 0.22f;
                spriteRenderer.color = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.25f, 1f), flashFraction);
            }
            else
            {
                spriteRenderer.color = Color.white;
            }
        }

        if (currentAction.Value == ActionState.Dead)
        {
            if (deadSprite != null && !_hasExploded) spriteRenderer.sprite = deadSprite;
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0, -0.1f, 0);
            visualsTransform.localScale = _baseScale;
            visualsTransform.localRotation = Quaternion.identity;
            return;
        }

        _animationTimer += Time.deltaTime;
        
        Vector3 dynamicScale = _baseScale;
        if (_hitStretchTimer > 0f)
        {
            // The squash follows half a sine wave over 0.18 s, peaking midway at 18% wider and 14%
            // shorter.
            float fraction = Mathf.Sin((0.18f - _hitStretchTimer) / 0.18f * Mathf.PI);
            dynamicScale.x *= (1.0f + fraction * 0.18f);
            dynamicScale.y *= (1.0f - fraction * 0.14f);
        }

        if (currentAction.Value == ActionState.Traversing || currentAction.Value == ActionState.Exiting)
        {
            float stretchY = 1.35f; 
            float compressX = 0.8f;
            visualsTransform.localScale = new Vector3(dynamicScale.x * compressX, dynamicScale.y * stretchY, dynamicScale.z);
            float liftY = _baseColliderHeight * (stretchY - 1f);
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0, liftY / 2f, 0);
            visualsTransform.localRotation = Quaternion.Euler(0, 0, _hitFlinchAngle); 
        }
        else if (currentAction.Value == ActionState.Seated)
        {
            float breathe = Mathf.Sin(_animationTimer * 4f) * 0.04f;
            visualsTransform.localScale = new Vector3(seatedScale + breathe, seatedScale - breathe, seatedScale);
            visualsTransform.localRotation = Quaternion.identity;
            
            if (weaponTransform != null && weaponIndex.Value != -1)
            {
                weaponTransform.localPosition = new Vector3(0.05f, -0.05f, -0.05f) + _weaponRecoilOffset;
                weaponTransform.localRotation = Quaternion.Euler(0, 0, -15f);
            }
        }
        else if (currentAction.Value == ActionState.Combat || currentAction.Value == ActionState.Throwing || currentAction.Value == ActionState.Healing)
        {
            if (_currentSpeed > 0.1f)
            {
                // The animation rate follows speed relative to the agent's speed, clamped between
                // 0.5× and 1.5×.
                float rate = Mathf.Clamp(_currentSpeed / Mathf.Max(0.1f, _agent.speed), 0.5f, 1.5f);
                float cycle = (_animationTimer * 13f) * rate;
                
                float bobY = Mathf.Abs(Mathf.Sin(cycle)) * 0.05f;
                float leanAngle = (Mathf.Sin(cycle) * 6f) + _hitFlinchAngle;
                
                float squash = 1.0f + (Mathf.Sin(cycle * 2f) * 0.03f);
                float stretchY = 1.0f - (Mathf.Sin(cycle * 2f) * 0.03f);
                visualsTransform.localPosition = _baseLocalPos + new Vector3(0, bobY, 0);
                visualsTransform.localScale = new Vector3(dynamicScale.x * squash, dynamicScale.y * stretchY, dynamicScale.z);
                visualsTransform.localRotation = Quaternion.Euler(0, 0, leanAngle);

                _enemyStepTimer += Time.deltaTime * _currentSpeed;
                // Footsteps play roughly every 1.4 units of travel.
                if (_enemyStepTimer > 1.4f)
                {
                    _enemyStepTimer = 0f;
                    if (footstepSounds != null && footstepSounds.Length > 0)
                    {
                        PlayEnemySound(footstepSounds[Random.Range(0, footstepSounds.Length)], "Move");
                    }
                }
            }
            else
            {
                _enemyStepTimer = 0f;
                visualsTransform.localRotation = Quaternion.Euler(0, 0, _hitFlinchAngle); 

                // Idle crouching applies to crouchers and all of Tier 3, but never to civilians or
                // Kamikazes, or while throwing or healing. It drops the sprite by 0.12 units.
                if ((crouchesInCombat.Value || currentTier.Value == EnemyTier.Tier3_Elite) && archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze && currentAction.Value != ActionState.Throwing && currentAction.Value != ActionState.Healing)
                {
                    float crouchDrop = 0.12f;
                    visualsTransform.localScale = new Vector3(dynamicScale.x, dynamicScale.y - crouchDrop, dynamicScale.z);
                    visualsTransform.localPosition = _baseLocalPos + new Vector3(0, -crouchDrop, 0);
                }
                else
                {
                    visualsTransform.localScale = dynamicScale;
                    visualsTransform.localPosition = _baseLocalPos;
                }
            }
        }
    }

    /// <summary>
    /// Picks the nearest connected player who is neither downed nor at zero health. searchRadius
    /// shrinks to each new best distance, so later players must be closer. With no one in range,
    /// the target is null. Gatekeeper mode makes the range effectively unlimited.
    /// </summary>
    private void FindTarget()
    {
        float searchRadius = NetworkMenu.IsGateKeeperMode ? 9999.0f : (currentAction.Value == ActionState.Combat ? combatDetectionRadius : detectionRadius);
        _targetPlayer = null;
        
        if (NetworkManager.Singleton == null) return;
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null)
            {
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (combat == null || combat.isDowned.Value || combat.currentHP.Value <= 0f) continue; 
                float dist = Vector3.Distance(transform.position, client.PlayerObject.transform.position);
                if (dist < searchRadius)
                {
                    searchRadius = dist;
                    _targetPlayer = client.PlayerObject.transform;
                }
            }
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RescueCivilianServerRpc(RpcParams rpcParams = default)
    {
        if (archetype.Value != AIState.Peaceful || currentAction.Value == ActionState.Dead) return;

        // Only the sender's player within its rescue range reaches the civilian; one already
        // rescued has left the road, so it is out of reach and pays once.
        bool inReach = false;
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            // Only the sender's own player object is checked against its rescueRange.
            PlayerCombat rescuer = (client.ClientId == rpcParams.Receive.SenderClientId && client.PlayerObject != null) ? client.PlayerObject.GetComponent<PlayerCombat>() : null;
            if (rescuer != null) inReach = Vector3.Distance(transform.position, rescuer.transform.position) <= rescuer.rescueRange;
        }
        if (!inReach) return;
        
        // The reward is 60–79, paid to every client.
        int rewardAmount = UnityEngine.Random.Range(60, 80);
        
        if (EconomyManager.Instance != null)
        {
            EconomyManager.Instance.AddMoneyToAllClientRpc(rewardAmount);
        }
        
        // The civilian is parked far below the map and marked Seated. netPosition is written at
        // once, so clients snap to it through the distance check in Update.
        _agent.enabled = false;
        transform.position = new Vector3(0, -1000f, 0); 
        netPosition.Value = transform.position;
        currentAction.Value = ActionState.Seated;

        // The confirmation goes only to the client that made the rescue.
        ClientRpcParams clientParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } } };
        ConfirmRescueClientRpc(rewardAmount, clientParams);
    }

    /// <summary>
    /// Shows the rescue reward on the receiving client's own player interface.
    /// </summary>
    [ClientRpc]
    private void ConfirmRescueClientRpc(int amount, ClientRpcParams clientRpcParams = default)
    {
        if (NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            TacticalInventoryUI ui = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<TacticalInventoryUI>();
            if (ui != null) ui.Notify($"SECURED CIVILIAN: +${amount}");
        }
    }

    /// <summary>
    /// Archetypes of behaviour. Kamikaze is assigned only through SetState's isExploder flag.
    /// </summary>
    public enum AIState
    {
        Peaceful = 0,
        Aggressor = 1,
        Ambusher = 2,
        Trickster = 3,
        Kamikaze = 4,
    }

    /// <summary>
    /// The server-driven action state that Update dispatches on and the animation reads.
    /// </summary>
    public enum ActionState
    {
        Seated = 0,
        Exiting = 1,
        Combat = 2,
        Prone = 3,
        Dead = 4,
        Traversing = 5,
        Throwing = 6,
        Healing = 7,
    }

    /// <summary>
    /// The tier sets health (100, 160, 260), weapon tier, kit chances, reaction delays and
    /// accuracy.
    /// </summary>
    public enum EnemyTier
    {
        Tier1_Scavenger = 0,
        Tier2_Mercenary = 1,
        Tier3_Elite = 2,
    }

    /// <summary>
    /// How HandleFirePattern paces shots.
    /// </summary>
    public enum FirePattern
    {
        Single = 0,
        Burst = 1,
        Auto = 2,
    }

    /// <summary>
    /// Jumper enemies hop toward the target at random while in combat.
    /// </summary>
    public enum MovementModifier
    {
        Normal = 0,
        Jumper = 1,
    }
}
