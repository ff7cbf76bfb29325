/*
 * Builds every asset in BuildAssets first, inside Host.Asset: the bullet and grenade prefabs, then
 * the weapons, which read bulletPrefab, then the items, then the crate, player, car, enemy and
 * biome prefabs, which read the items built before them. Build then creates the scene objects and
 * hands those assets to them: the player prefab to the NetworkManager, the weapon list to the
 * menu, and the biomes and traffic prefabs to the highway. Each object that carries a
 * NetworkBehaviour gets a NetworkObject through Networked. LocalPlayer reads the player object
 * that netcode spawns for the local client once hosting starts.
 */
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityStandIn;

/// <summary>
/// Builds in code what the game's scene and assets hold, with placeholder art only (blank
/// textures, silent clips). Nothing here plays the game: the project's classes do, once HOST is
/// clicked on NetworkMenu's screen.
/// </summary>
public sealed class GameScene
{
    public NetworkManager network;
    public NetworkMenu menu;
    public HighwayManager highway;
    public FogZoneManager fog;
    public GateKeeperZoneManager gateKeeper;
    public DayNightCycle dayNight;
    public HighwayAtmosphere atmosphere;
    public EconomyManager economy;
    /// <summary>
    /// Each prefab is made once and shared. The player goes to the NetworkConfig, car and enemy go
    /// to the highway, the crate goes to the shop, the bullet goes to every weapon and the grenade
    /// goes to the F-1 item.
    /// </summary>
    public GameObject playerPrefab, carPrefab, enemyPrefab, cratePrefab, bulletPrefab, grenadePrefab;
    /// <summary>
    /// The order counts: index 1 must stay the TOZ-34, which BuildAssets turns into a shotgun. The
    /// same list object is given to the menu and walked by the player's shop.
    /// </summary>
    public List<WeaponData> weapons;
    public BiomeData[] biomes;
    public ExplosiveData grenade;
    public MedkitData medkit;
    public ArmorData vest;

    /// <summary>
    /// Defaults to 64 by 64, the size every item icon gets.
    /// </summary>
    public static Texture2D Blank(int w = 64, int h = 64) => new Texture2D(w, h) { name = "blank" };
    /// <summary>
    /// The rect spans the whole texture, and pivot (0.5, 0) is bottom centre, so the sprite stands
    /// on its object's position instead of being centred on it.
    /// </summary>
    public static Sprite BlankSprite(int w, int h) => Sprite.Create(Blank(w, h), new Rect(0f, 0f, w, h), new Vector2(0.5f, 0f));
    /// <summary>
    /// Names get the index appended, so Clips("step", 2, 0.3f) makes "step0" and "step1". A count
    /// of 0 returns an empty array.
    /// </summary>
    public static AudioClip[] Clips(string name, int count, float seconds)
    {
        AudioClip[] clips = new AudioClip[count];
        for (int i = 0; i < count; i++) clips[i] = Host.Clip(name + i, seconds);
        return clips;
    }

    /// <summary>
    /// The null-conditional chain yields null before HOST is clicked, or while the local client has
    /// no spawned player object.
    /// </summary>
    public GameObject LocalPlayer => network.LocalClient?.PlayerObject?.gameObject;

    /// <summary>
    /// The player prefab is set on the NetworkConfig here, before the menu's HOST button can start
    /// the host and spawn it.
    /// </summary>
    public static GameScene Build()
    {
        // BuildAssets returns the same instance, so the lambda yields this scene with all its
        // asset fields filled.
        GameScene s = Host.Asset(() => new GameScene().BuildAssets());

        GameObject nm = new GameObject("NetworkManager");
        s.network = nm.AddComponent<NetworkManager>();
        s.network.NetworkConfig.PlayerPrefab = s.playerPrefab;

        s.menu = new GameObject("NetworkMenu").AddComponent<NetworkMenu>();
        // The menu holds the very list the shop reads, not a copy.
        s.menu.availableWeapons = s.weapons;
        s.atmosphere = new GameObject("HighwayAtmosphere").AddComponent<HighwayAtmosphere>();
        s.dayNight = new GameObject("DayNightCycle").AddComponent<DayNightCycle>();
        // The economy sits on a NetworkObject so that its RPC has an object to travel on.
        s.economy = Networked("EconomyManager").AddComponent<EconomyManager>();

        s.highway = Networked("HighwayManager").AddComponent<HighwayManager>();
        // The biomes, car and enemy are assigned straight after AddComponent, before the host
        // starts and OnNetworkSpawn lays out the first chunks.
        s.highway.biomes = s.biomes;
        s.highway.carPrefab = s.carPrefab;
        s.highway.enemyPrefab = s.enemyPrefab;

        s.fog = Networked("FogZoneManager").AddComponent<FogZoneManager>();
        // The fog wall and the gate barrier each get their own 256 by 128 sprite.
        s.fog.fogWallSprite = BlankSprite(256, 128);
        s.gateKeeper = Networked("GateKeeperZoneManager").AddComponent<GateKeeperZoneManager>();
        s.gateKeeper.barrierSprite = BlankSprite(256, 128);
        return s;
    }

    /// <summary>
    /// Puts a NetworkObject on a new object, so a NetworkBehaviour added to it afterwards has one
    /// to belong to.
    /// </summary>
    private static GameObject Networked(string name)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go;
    }

    /// <summary>
    /// SetParent with worldPositionStays false, followed by setting localPosition, places the child
    /// at the given offset from its parent wherever the parent stands.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>
    /// Makes a bare object whose SpriteRenderer shows a blank sprite of w by h. It serves as the
    /// prefab for decals, blood, scenery and the explosion effect.
    /// </summary>
    private static GameObject Prop(string name, int w, int h)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<SpriteRenderer>().sprite = BlankSprite(w, h);
        return go;
    }

    /// <summary>
    /// Sets both the asset's object name and its itemName to the same text, and gives every item a
    /// 64 by 64 icon.
    /// </summary>
    private static T Item<T>(string name, ItemType type, int capacity) where T : ItemData, new()
    {
        return new T { name = name, itemName = name, type = type, maxCapacity = capacity, icon = Blank() };
    }

    /// <summary>
    /// Builds the gun together with its own magazine, ammo box template and effects. For example,
    /// "MP5" gets "MP5 MAG" holding 30 rounds, and an ammo box named "Caliber_9x19 AMMO" with a
    /// capacity of 30.
    /// </summary>
    private WeaponData Weapon(string name, WeaponTier tier, WeaponCategory category, Caliber caliber, float damage, float fireRate, int ap, float range, int magazine)
    {
        WeaponData w = Item<WeaponData>(name, ItemType.Weapon, 1);
        w.weaponTier = tier;
        w.category = category;
        w.caliber = caliber;
        w.damage = damage;
        w.fireRate = fireRate;
        w.armorPenetration = ap;
        w.range = range;
        // The magazine's capacity is the weapon's magazine argument: 8 for the PM, 2 for the
        // TOZ-34.
        MagazineData mag = Item<MagazineData>(name + " MAG", ItemType.Magazine, magazine);
        mag.caliber = caliber;
        mag.reloadOutSound = Host.Clip("mag_out", 0.3f);
        mag.reloadInSound = Host.Clip("mag_in", 0.3f);
        w.defaultMagazine = mag;
        // The name comes from the enum's text. Two guns of one caliber (PM and MP5) each get their
        // own ammo asset, and the shop lists only the first.
        ItemData ammo = Item<ItemData>(caliber + " AMMO", ItemType.AmmoBox, 30);
        ammo.caliber = caliber;
        w.ammoBoxTemplate = ammo;
        w.fireSound = Host.Clip("shot", 0.4f);
        // Weapon reads bulletPrefab, so BuildAssets must create the bullet before building any
        // weapon.
        w.bulletPrefab = bulletPrefab;
        w.bulletSpeed = 200f;
        // Each weapon gets its own decal and blood prop objects.
        w.decalPrefab = Prop("Decal", 16, 16);
        w.bloodPrefab = Prop("Blood", 16, 16);
        w.bulletHitFlesh = Host.Clip("hit_flesh", 0.2f);
        w.bulletHitEnv = Host.Clip("hit_env", 0.2f);
        return w;
    }

    private GameScene BuildAssets()
    {
        // The bullet comes first because every Weapon call copies bulletPrefab.
        bulletPrefab = new GameObject("Bullet");
        bulletPrefab.AddComponent<PhysicalBullet>();

        grenadePrefab = new GameObject("Grenade");
        grenadePrefab.AddComponent<NetworkObject>();
        grenadePrefab.AddComponent<NetworkExplosive>();

        weapons = new List<WeaponData>
        {
            Weapon("PM", WeaponTier.Tier1, WeaponCategory.Pistol, Caliber.Caliber_9x19, 14f, 0.35f, 1, 35f, 8),
            Weapon("TOZ-34", WeaponTier.Tier1, WeaponCategory.Shotgun, Caliber.Shell_12x70, 9f, 0.9f, 1, 18f, 2),
            Weapon("MP5", WeaponTier.Tier2, WeaponCategory.SMG, Caliber.Caliber_9x19, 12f, 0.08f, 2, 40f, 30),
            Weapon("AK-74", WeaponTier.Tier2, WeaponCategory.Assault, Caliber.Caliber_5_45x39, 18f, 0.1f, 2, 60f, 30),
            Weapon("M4A1", WeaponTier.Tier3, WeaponCategory.Assault, Caliber.Caliber_5_56x45, 20f, 0.08f, 3, 70f, 30),
            Weapon("SR-25", WeaponTier.Tier3, WeaponCategory.Marksman, Caliber.Caliber_7_62x51, 45f, 0.5f, 4, 90f, 20),
        };
        // Index 1 is the TOZ-34 by list order, so it is the one set to fire 6 pellets.
        weapons[1].isShotgun = true;
        weapons[1].pelletsCount = 6;

        // Traced through NetworkExplosive, 90 damage over a 6 radius gives a target 3 away 90 × (1
        // − 3/6) = 45.
        grenade = Item<ExplosiveData>("F-1", ItemType.Explosive, 1);
        grenade.damage = 90f;
        grenade.explosionRadius = 6f;
        grenade.fuseTime = 2.5f;
        grenade.physicalPrefab = grenadePrefab;
        medkit = Item<MedkitData>("AI-2", ItemType.Medkit, 100);
        medkit.healthPerSecond = 40f;
        // Capacity 3 is set through Item, and is separate from ArmorData's hitsToBreak.
        vest = Item<ArmorData>("PACA VEST", ItemType.Armor, 3);
        vest.equipSlot = EquipSlot.Vest;
        // Water is a MedkitData typed as Drink, restoring 5 water per second. Only the shop's
        // provisions list receives it.
        MedkitData water = Item<MedkitData>("WATER", ItemType.Drink, 1);
        water.waterPerSecond = 5f;
        ItemData sight = Item<ItemData>("COLLIMATOR", ItemType.Attachment, 1);
        sight.attachmentArchetype = AttachmentArchetype.Sight;
        // 0.8 is below the neutral 1, so the sight multiplies spread down.
        sight.spreadModifier = 0.8f;

        // The crate goes on the layer named Loot.
        cratePrefab = new GameObject("DeliveryCrate") { layer = LayerMask.NameToLayer("Loot") };
        cratePrefab.AddComponent<NetworkObject>();
        cratePrefab.AddComponent<LootContainer>();
        cratePrefab.AddComponent<BoxCollider>();
        cratePrefab.AddComponent<Rigidbody>(); // the airdrop falls to the ground

        // BuildPlayer reads the weapons, medkit, vest, grenade and cratePrefab, and BuildEnemy
        // reads the vest, medkit and grenade, so both must run after those are set.
        playerPrefab = BuildPlayer(water, sight);
        carPrefab = BuildCar();
        enemyPrefab = BuildEnemy();
        // Two biomes, which HighwayManager repeats in this order along the route.
        biomes = new[] { Biome("Outskirts", BiomeType.Outskirts), Biome("Arid Desert", BiomeType.AridDesert) };
        return this;
    }

    /// <summary>
    /// Sets only the item, leaving price and overrideAutoPrice at their defaults, unlike the
    /// grenade's entry.
    /// </summary>
    private static ShopEntry Entry(ItemData item) => new ShopEntry { itemData = item };

    private GameObject BuildPlayer(MedkitData water, ItemData sight)
    {
        GameObject player = new GameObject("Player") { tag = "Player" };
        player.AddComponent<NetworkObject>();
        player.AddComponent<NetworkTransform>();
        // With height 1.8 and centre y 0.9, the capsule runs from y 0 to 1.8, so the player's
        // origin is at its feet.
        CharacterController cc = player.AddComponent<CharacterController>();
        cc.radius = 0.4f;
        cc.height = 1.8f;
        cc.center = new Vector3(0f, 0.9f, 0f);
        player.AddComponent<PlayerCombat>();
        player.AddComponent<TacticalInventoryUI>();
        TacticalShopUI shop = player.AddComponent<TacticalShopUI>();
        // Each weapon adds its own entry and magazine, while ammo is added only for a caliber not
        // yet listed. TrueForAll on the empty list is true, so the PM adds 9x19. The MP5's 9x19 is
        // then skipped, leaving 6 weapons, 6 magazines and 5 ammo boxes.
        foreach (WeaponData w in weapons)
        {
            shop.weaponsList.Add(Entry(w));
            if (shop.ammoList.TrueForAll(e => e.itemData.caliber != w.caliber)) shop.ammoList.Add(Entry(w.ammoBoxTemplate));
            shop.magazinesList.Add(Entry(w.defaultMagazine));
        }
        shop.medsList.Add(Entry(medkit));
        shop.provisionsList.Add(Entry(water));
        shop.armorList.Add(Entry(vest));
        shop.attachmentsList.Add(Entry(sight));
        // The grenade alone gets a fixed price of 250, with overrideAutoPrice set.
        shop.miscList.Add(new ShopEntry { itemData = grenade, price = 250, overrideAutoPrice = true });
        shop.deliveryCratePrefab = cratePrefab;

        PlayerSoundManager sounds = player.AddComponent<PlayerSoundManager>();
        sounds.hoverSound = Host.Clip("ui_hover", 0.1f);
        sounds.clickSound = Host.Clip("ui_click", 0.1f);
        sounds.errorSound = Host.Clip("ui_error", 0.3f);
        sounds.buySound = Host.Clip("ui_buy", 0.5f);
        player.AddComponent<AmbientSoundManager>();
        // The camera sits 1.6 up, near the top of the 1.8 capsule.
        Child(player, "Camera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        return player;
    }

    private static GameObject BuildCar()
    {
        GameObject car = new GameObject("Car");
        car.AddComponent<NetworkObject>();
        // A centre of 0.75 with a height of 1.5 puts the box's bottom at y 0. It is 1.8 wide and
        // 4.2 long, so its sides are at x ±0.9 and its ends at z ±2.1.
        BoxCollider body = car.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.75f, 0f);
        body.size = new Vector3(1.8f, 1.5f, 4.2f);
        CarSeats seats = car.AddComponent<CarSeats>();
        // The driver's seat must stay first, since HighwayManager places the spawned enemy at
        // seatPoints[0].
        seats.seatPoints = new[] { Child(car, "Seat_Driver", new Vector3(-0.4f, 0.6f, 0.3f)).transform, Child(car, "Seat_Rear", new Vector3(0.4f, 0.6f, -0.8f)).transform };
        // The side exits at x ±1.6 are 0.7 outside the body, and the trunk exit at z −2.9 is 0.8
        // behind it, so each lands clear of the collider.
        seats.exitPoints = new[]
        {
            Child(car, "Exit_Left", new Vector3(-1.6f, 0f, 0.3f)).transform,
            Child(car, "Exit_Right", new Vector3(1.6f, 0f, 0.3f)).transform,
            Child(car, "Exit_Trunk", new Vector3(0f, 0f, -2.9f)).transform,
        };
        car.AddComponent<LootContainer>().containerName = "CAR";
        return car;
    }

    /// <summary>
    /// Each skin is a 200 by 400 sprite at scale 0.45, replacing EnemySkinConfig's default of 0.25.
    /// </summary>
    private static EnemySkinConfig[] Skins(int count)
    {
        EnemySkinConfig[] skins = new EnemySkinConfig[count];
        for (int i = 0; i < count; i++) skins[i] = new EnemySkinConfig { skinSprite = BlankSprite(200, 400), scale = 0.45f };
        return skins;
    }

    private GameObject BuildEnemy()
    {
        GameObject enemy = new GameObject("Enemy");
        EnemyAI ai = enemy.AddComponent<EnemyAI>();
        enemy.AddComponent<LootContainer>();
        // The sprite lives on a child, so the visuals can be moved or flipped apart from the enemy
        // root.
        GameObject visuals = Child(enemy, "Visuals", Vector3.zero);
        ai.visualsTransform = visuals.transform;
        ai.spriteRenderer = visuals.AddComponent<SpriteRenderer>();
        ai.spriteRenderer.sprite = BlankSprite(200, 400);
        // Alive the sprite is 200 by 400, standing; dead it is 400 by 200, lying.
        ai.deadSprite = BlankSprite(400, 200);
        GameObject weapon = Child(enemy, "Weapon", new Vector3(0.2f, 0.9f, 0f));
        ai.weaponTransform = weapon.transform;
        ai.weaponSpriteRenderer = weapon.AddComponent<SpriteRenderer>();

        // Tiers 1 and 2 get two skins each; tier 3 and the exploder get one each.
        ai.skinsTier1 = Skins(2);
        ai.skinsTier2 = Skins(2);
        ai.skinsTier3 = Skins(1);
        ai.skinsExploder = Skins(1);
        // Armor is given only for tiers 2 and 3, both the same vest; all three medkit tiers share
        // the one medkit.
        ai.armorTier2 = new[] { vest };
        ai.armorTier3 = new[] { vest };
        ai.medkitsTier1 = new[] { medkit };
        ai.medkitsTier2 = new[] { medkit };
        ai.medkitsTier3 = new[] { medkit };
        ai.possibleExplosives = new[] { grenade };
        ai.armorHitSound = Host.Clip("armor_hit", 0.2f);
        ai.healSound = Host.Clip("heal", 1f);
        ai.footstepSounds = Clips("step", 2, 0.3f);
        ai.vaultSound = Host.Clip("vault", 0.5f);
        ai.hurtSounds = Clips("hurt", 2, 0.5f);
        ai.deathSound = Host.Clip("death", 1f);
        // The trailing underscore makes the names read "voice_t1_0" and "voice_t1_1".
        ai.voiceCombatT1 = Clips("voice_t1_", 2, 1f);
        ai.voiceCombatT2 = Clips("voice_t2_", 2, 1f);
        ai.voiceCombatT3 = Clips("voice_t3_", 2, 1f);
        ai.voiceKamikazeScream = Clips("scream", 1, 1.5f);
        ai.civilianPanicSounds = Clips("panic", 2, 1f);
        ai.carChatterSounds = Clips("chatter", 2, 2f);
        ai.explosionVfxPrefab = Prop("Explosion", 64, 64);
        ai.explosionSound = Host.Clip("explosion", 2f);
        return enemy;
    }

    /// <summary>
    /// Names get the index appended, so Props("Tree", 3, …) makes Tree0, Tree1 and Tree2.
    /// </summary>
    private static GameObject[] Props(string name, int count, int w, int h)
    {
        GameObject[] props = new GameObject[count];
        for (int i = 0; i < count; i++) props[i] = Prop(name + i, w, h);
        return props;
    }

    /// <summary>
    /// Builds one biome's chunk prefab (NetworkObject, settings, scenery and grass) together with
    /// the BiomeData that points to it.
    /// </summary>
    private static BiomeData Biome(string name, BiomeType type)
    {
        GameObject chunk = new GameObject("Chunk_" + name);
        chunk.AddComponent<NetworkObject>();
        chunk.AddComponent<ChunkSettings>();
        ChunkScenery scenery = chunk.AddComponent<ChunkScenery>();
        scenery.buildingPrefabs = Props("Building", 2, 800, 1200);
        scenery.treePrefabs = Props("Tree", 3, 300, 600);
        scenery.vinePrefabs = Props("Vine", 1, 100, 20);
        GrassSpawner grass = chunk.AddComponent<GrassSpawner>();
        GameObject blade = Prop("Grass", 32, 32);
        blade.AddComponent<GrassBillboard>();
        grass.grassPrefabs = new[] { blade };
        grass.mossPrefabs = Props("Moss", 1, 64, 64);
        grass.trashPrefabs = Props("Trash", 2, 32, 32);
        // With HighwayManager's 50-long chunks centred on their Z, local z −24.5 sits 0.5 inside
        // the chunk's rear edge.
        GameObject gate = Child(chunk, "BiomeZone", new Vector3(0f, 0f, -24.5f));
        gate.AddComponent<BiomeTrigger>().biomeType = type;
        // The collider is fetched rather than added, so it must already be on the object once
        // BiomeTrigger is added.
        BoxCollider zone = gate.GetComponent<BoxCollider>();
        // A centre of y 3 with a height of 6 puts the zone from the ground to 6 up, 30 wide across
        // the road and 1 deep.
        zone.center = new Vector3(0f, 3f, 0f);
        zone.size = new Vector3(30f, 6f, 1f);

        // HighwayManager draws Random.Range(minChunks, maxChunks + 1), so a span is 3 to 5 chunks,
        // or 150 to 250 along Z at chunkLength 50.
        return new BiomeData
        {
            biomeName = name,
            biomeType = type,
            chunkPrefab = chunk,
            minChunks = 3,
            maxChunks = 5,
            biomeAmbientClips = Clips(name + "_ambient", 2, 4f),
            biomeLoopClip = Host.Clip(name + "_loop", 30f),
            skyClips = Clips(name + "_sky", 1, 6f),
            biomeSkinsTier1 = Skins(2),
            biomeSkinsTier2 = Skins(2),
            biomeSkinsTier3 = Skins(1),
            biomeSkinsExploder = Skins(1),
        };
    }
}
