/*
 * Draws a mouse-driven IMGUI purchase terminal for the owning player and turns a confirmed cart
 * into a delivery crate spawned by the server. On spawn, eight catalog lists are sorted by a
 * computed base price. OnGUI then builds styles, picks the visible list through a dirty-flag
 * cache, and lays out tabs, sort filters, a card grid and a cart panel. Each card adds a CartItem
 * that records a tab id and an index into the sorted catalog list. On confirm, the client deducts
 * money locally and sends parallel arrays of tabs, indices, quantities and skin ids to
 * BuyCartServerRpc, which resolves the indices against the server's own sorted lists, so both
 * sides must hold the same catalog in the same order.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// The NetworkObject is what IsOwner, NetworkManager.LocalClientId and the server RPC below rely
/// on.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class TacticalShopUI : NetworkBehaviour
{
    [Header("Каталог магазина (Вкладки)")]
    public List<ShopEntry> weaponsList = new List<ShopEntry>(); // ОРУЖИЕ
    public List<ShopEntry> ammoList = new List<ShopEntry>();    // ПАТРОНЫ
    public List<ShopEntry> magazinesList = new List<ShopEntry>(); // МАГАЗИНЫ
    public List<ShopEntry> medsList = new List<ShopEntry>();      // МЕДИКАМЕНТЫ
    public List<ShopEntry> armorList = new List<ShopEntry>();     // БРОНЯ
    public List<ShopEntry> attachmentsList = new List<ShopEntry>(); // МОДЫ/АТТАЧМЕНТЫ
    public List<ShopEntry> miscList = new List<ShopEntry>();      // СНАРЯЖЕНИЕ / ТАКТИКА
    /// <summary>
    /// Tab id 7 has no tab button of its own; its entries appear only inside the MEDKITS tab,
    /// merged with medsList, and cart lines record 7 for them.
    /// </summary>
    public List<ShopEntry> provisionsList = new List<ShopEntry>(); // ПРОВИЗИЯ И НАПИТКИ

    [Header("Доставка")]
    public GameObject deliveryCratePrefab;

    /// <summary>
    /// Static, so every instance in the process shares it; OnGUI draws only while it is true and
    /// the instance is locally owned, and the close button sets it back to false.
    /// </summary>
    public static bool IsLocalOpen = false;

    private Vector2 _scrollPos;
    private Vector2 _cartScrollPos;
    /// <summary>
    /// Indexes _tabNames (0 to 6); changing it resets _currentFilterIndex to 0, which picks one of
    /// the four slots returned by GetFilterConfig.
    /// </summary>
    private int _currentTab = 0;
    private int _currentFilterIndex = 0;

    /// <summary>
    /// Cart lines keyed by tab id plus catalog index; adding an entry that is already present
    /// raises that line's quantity instead of adding a second line.
    /// </summary>
    private List<CartItem> _cart = new List<CartItem>();
    /// <summary>
    /// Chosen quantity per card, keyed by the ShopEntry reference, so a card keeps its number
    /// across tab switches and cart confirmations.
    /// </summary>
    private Dictionary<ShopEntry, int> _selectedQuantities = new Dictionary<ShopEntry, int>();
    
    /// <summary>
    /// Seven visible tabs for tab ids 0 to 6; tab 3 shows medsList and provisionsList together.
    /// </summary>
    private readonly string[] _tabNames = new string[] { "WEAPONS", "AMMO", "MAGAZINES", "MEDKITS", "ARMOR", "MODS", "TACTICAL" };
    private string _notification = "";

    // === КЭШИРОВАНИЕ СПИСКОВ ДЛЯ ПРЕДОТВРАЩЕНИЯ GARBAGE COLLECTION И ПРОСАДОК FPS ===
    private List<ShopEntry> _cachedActiveList = new List<ShopEntry>();
    /// <summary>
    /// While true, GetActiveList rebuilds _cachedActiveList; otherwise it returns the same list
    /// object untouched, so anything that should change the visible list must set this flag.
    /// </summary>
    private bool _isListDirty = true;

    // === ТАКТИКО-МИЛИТАРИСТИЧЕСКИЙ СТИЛЬ (CYBER TACTICAL UI) ===
    private GUIStyle _darkenStyle, _laptopCase, _windowStyle, _panelBgStyle, _cardStyle, _cardHeaderStyle;
    private GUIStyle _titleStyle, _subtitleStyle, _textStyle, _descStyle, _priceBadgeStyle, _centerTextStyle;
    private GUIStyle _btnPrimaryStyle, _btnSecondaryStyle, _backBtnStyle, _tabStyle, _activeTabStyle;
    private GUIStyle _filterBtnStyle, _activeFilterBtnStyle, _disabledFilterBtnStyle;
    private GUIStyle _cartHeaderStyle, _cartSlotStyle, _quantityBtnStyle, _categoryBannerStyle;
    
    
    /// <summary>
    /// Checked together with a live window texture so InitStyles can skip rebuilding.
    /// </summary>
    private bool _stylesInit = false;
    /// <summary>
    /// Virtual screen height that every layout number in OnGUI is written against; the GUI matrix
    /// scales it to the real screen.
    /// </summary>
    private const float REFERENCE_HEIGHT = 760f;

    /// <summary>
    /// Time.time after which the notice line stops being drawn.
    /// </summary>
    private float _notifTimer;
    /// <summary>
    /// The last button that played a hover sound, so the sound fires once when the pointer enters a
    /// button rather than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";
    private PlayerSoundManager _soundManager;

    public override void OnNetworkSpawn()
    {
        // Only the owner fetches the sound manager; on other instances it stays null and every
        // sound call is skipped by its null check.
        if (IsOwner) _soundManager = GetComponent<PlayerSoundManager>();
        // Сортируем все наши категории при загрузке по цене (по возрастанию)
        SortShopLists();
        _isListDirty = true; // Помечаем кэш как грязный
    }

    // === ПРОВЕРКА РАЗБЛОКИРОВКИ ОРУЖИЯ В МАГАЗИНЕ (проксирует логику из ItemData для UI) ===
    private bool IsWeaponUnlockedInShop(WeaponData wd)
    {
        if (wd == null) return false;
        // The first skin's id serves as the unlock key; a weapon with no skins falls back to
        // weapon_default and is therefore always shown.
        string defId = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        // These starter ids count as unlocked without consulting the profile.
        if (defId == "weapon_default" || defId == "default" || defId == "starter") return true;
        // Otherwise the profile must list either that skin id or the weapon's item name; with no
        // profile loaded, the weapon is treated as locked and hidden from the weapons tab.
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(defId) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    // === УНИВЕРСАЛЬНАЯ АЛГОРИТМИЧЕСКАЯ ЭКОНОМИКА (AUTO-BALANCE VALUATION) ===
    private float CalculateWeaponPowerScore(WeaponData w)
    {
        if (w == null) return 0f;
        float basePower = ((int)w.weaponTier + 1) * 1000f; // Tier 0: 1000, Tier 1: 2000, Tier 2: 3000, Tier 3: 4000
        // fireRate is seconds per shot; the 0.01 floor keeps zero or negative values from dividing
        // by zero, capping rpm at 6000.
        float rpm = 60f / Mathf.Max(0.01f, w.fireRate);
        // rpm / 60 cancels back to 1 / fireRate, so this is damage per second: damage 30 at
        // fireRate 0.1 gives 300.
        float dpm = w.damage * (rpm / 60f);
        float penBonus = w.armorPenetration * 120f;
        float rangeBonus = w.range * 2f;
        // Example: tier index 1, damage 30, fireRate 0.1, penetration 2, range 100 scores 2000 +
        // 300 + 240 + 200 = 2740. Only the TOP STATS sort uses this score, and the 1000-per-tier
        // base outweighs the other terms unless they exceed 1000 together.
        return basePower + dpm + penBonus + rangeBonus;
    }

    /// <summary>
    /// Derives a price from the item's stats. The ItemType checks for ammo boxes and attachments
    /// come before the subclass checks, so an item typed AmmoBox or Attachment uses those formulas
    /// whatever its class. SortShopLists, the price fallback in sorting and GetDynamicPrice all
    /// rely on it.
    /// </summary>
    public int CalculateAutoBasePrice(ShopEntry entry)
    {
        // A missing entry or missing data yields a flat 100 instead of throwing.
        if (entry == null || entry.itemData == null) return 100;
        // A manual price skips the formula; it is floored at 1 and is not lifted to the 15 minimum
        // applied at the end.
        if (entry.overrideAutoPrice) return Mathf.Max(1, entry.price);

        ItemData data = entry.itemData;
        float finalPrice = 100f;

        // 1. ПАТРОННЫЕ КОРОБКИ
        if (data.type == ItemType.AmmoBox)
        {
            float cTier = ((int)data.caliber + 1) * 1.2f;
            // The caliber enum index drives the price: index 2 gives 2 + 3 * 1.2 = 5.6, which the
            // final line rounds to 6 and lifts to 15.
            finalPrice = 2f + cTier;
        }
        // 2. АТТАЧМЕНТЫ / ТАКТИЧЕСКИЕ МОДЫ
        else if (data.type == ItemType.Attachment)
        {
            float baseFee = 120f;
            float dmgVal = data.damageBonus * 50f;
            // Only improvements add value: a fire-rate modifier above 1, recoil, spread and ADS
            // modifiers below 1, and zoom above 1. Worse values contribute 0, while a negative
            // damageBonus subtracts from the fee.
            float rateVal = (data.fireRateModifier > 1f) ? (data.fireRateModifier - 1f) * 250f : 0f;
            float vRecVal = Mathf.Max(0f, 1f - data.verticalRecoilModifier) * 450f;
            float hRecVal = Mathf.Max(0f, 1f - data.horizontalRecoilModifier) * 350f;
            float spreadVal = Mathf.Max(0f, 1f - data.spreadModifier) * 400f;
            float adsSpdVal = Mathf.Max(0f, 1f - data.adsSpeedModifier) * 250f;
            float zoomVal = (data.adsZoomMultiplier > 1f) ? (data.adsZoomMultiplier - 1f) * 110f : 0f;
            float lightVal = 0f;
            if (data.attachmentArchetype == AttachmentArchetype.Laser)
            {
                // Laser-archetype mods are priced by light range when they are flashlights (a
                // range of 40 adds 140); otherwise they add a flat 160.
                lightVal = data.isFlashlight ? (data.lightRange * 3.5f) : 160f;
            }
            // Example: damageBonus 2, vertical recoil 0.8 and spread 0.9 with everything else
            // neutral gives 120 + 100 + 90 + 40 = 350.
            finalPrice = baseFee + dmgVal + rateVal + vRecVal + hRecVal + spreadVal + adsSpdVal + zoomVal + lightVal;
        }
        // 3. ОРУЖИЕ
        else if (data is WeaponData w)
        {
            float rpm = 60f / Mathf.Max(0.01f, w.fireRate);
            float dpm = w.damage * (rpm / 60f);
            float tierBase = ((int)w.weaponTier + 1) * 250f;
            float penVal = w.armorPenetration * 150f;
            float rangeVal = w.range * 12f;
            // The range weight is large: tier index 1, damage 30, fireRate 0.1, penetration 2,
            // range 100 costs 500 + 1350 + 300 + 1200 = 3350.
            finalPrice = tierBase + (dpm * 4.5f) + penVal + rangeVal;
        }
        // 4. МАГАЗИНЫ
        else if (data is MagazineData m)
        {
            // A 30-round magazine reloading in 1.2 s costs 450 + 150 = 600; a reload of 1.5 s or
            // longer adds 50 instead.
            finalPrice = m.maxCapacity * 15f + (m.reloadTime < 1.5f ? 150f : 50f);
        }
        // 5. МЕДИКАМЕНТЫ
        else if (data is MedkitData med)
        {
            float healVal = med.healthPerSecond * 10f;
            // Capacity 10, 5 hp/s and no food or water gives 15 + 50 = 65.
            finalPrice = med.maxCapacity * 1.5f + healVal + (med.hungerPerSecond * 8f) + (med.waterPerSecond * 8f);
        }
        // 6. БРОНЯ
        else if (data is ArmorData arm)
        {
            // Armor scales only with hitsToBreak: 4 hits cost 1000.
            finalPrice = arm.hitsToBreak * 250f;
        }
        // 7. ГРАНАТЫ / ВЗРЫВЧАТКА
        else if (data is ExplosiveData exp)
        {
            // Damage 100 with radius 5 gives 120 + 200 = 320.
            finalPrice = exp.damage * 1.2f + exp.explosionRadius * 40f;
        }
        // 8. ОСТАЛЬНОЕ
        else
        {
            // Everything else charges 10 per capacity with a floor of 50: capacity 3 gives 30,
            // which is raised to 50.
            finalPrice = Mathf.Max(50f, data.maxCapacity * 10f);
        }

        // Every computed price ends at 15 or more after rounding.
        return Mathf.Max(15, Mathf.RoundToInt(finalPrice));
    }

    public int GetDynamicPrice(ShopEntry entry)
    {
        if (entry == null) return 100;
        int basePrice = CalculateAutoBasePrice(entry);
        
        if (HighwayManager.Instance != null)
        {
            // Each full 15 units of localDistance adds 1%: a distance of 47 gives floor(3.13) = 3
            // steps and a 1.03 multiplier, so a base of 600 becomes 618. Cards, cart lines and the
            // charged total all use this same path, so they agree within one frame.
            int distSteps = Mathf.FloorToInt(HighwayManager.Instance.localDistance / 15f);
            float inflationStep = 0.01f; // 1% за каждые 15 единиц дистанции
            float surcharge = 1f + (distSteps * inflationStep);
            return Mathf.RoundToInt(basePrice * surcharge);
        }
        // Without a HighwayManager there is no surcharge.
        return basePrice;
    }

    /// <summary>
    /// Draws a button and tracks hover for a one-shot hover sound. Hover state changes only on
    /// Repaint events, so the check runs once per drawn pass rather than for every layout or input
    /// event. A button using the disabled filter style never plays the hover sound and returns
    /// false before GUI.Button, so it cannot be clicked. Ids must be unique among visible buttons,
    /// or two buttons would share hover state.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool hovered = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (hovered && _hoveredBtnId != id && style != _disabledFilterBtnStyle)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!hovered && _hoveredBtnId == id)
            {
                // Clearing the id when the pointer leaves lets the sound play again on the next
                // entry.
                _hoveredBtnId = "";
            }
        }

        // The disabled style is recognised by reference, so it must stay a separate object from
        // the other filter styles.
        if (style == _disabledFilterBtnStyle)
        {
            return false;
        }

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // The id stays marked after a click so a hover sound does not follow the click sound.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Sorts each catalog in place by computed base price, ascending. Cart items and the server RPC
    /// address entries by index into these lists, so this must produce the same order on client and
    /// server before any purchase; OnNetworkSpawn runs it on every instance.
    /// </summary>
    private void SortShopLists()
    {
        weaponsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        ammoList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        magazinesList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        medsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        armorList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        attachmentsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        miscList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        provisionsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
    }

    /// <summary>
    /// Builds every GUIStyle and its textures. GUI.skin is read here, which Unity allows only
    /// inside OnGUI, so OnGUI calls this each pass and the guard below makes later calls return
    /// early.
    /// </summary>
    private void InitStyles()
    {
        // Гарантируем полную перерисовку стилей при возврате после свернутого полноэкранного режима Windows
        if (_stylesInit && _windowStyle != null && _windowStyle.normal.background != null) return;
        
        // Тактическая палитра камуфляжа и киберпанка
        Color tacYellow = new Color(1f, 0.78f, 0.2f, 1f); // Ярко-жёлтый/янтарный акцент (#FFC107)
        Color tacSand = new Color(0.92f, 0.82f, 0.55f, 1f); // Светлый пустынный песочный
        Color darkOlive = new Color(0.06f, 0.08f, 0.07f, 0.98f); // Глубокий тактический хаки-графит
        Color borderLight = new Color(0.2f, 0.28f, 0.2f, 0.9f); // Светлая рамка карточек
        Color panelLight = new Color(0.11f, 0.14f, 0.12f, 0.95f); // Светлая панель по умолчанию
        Color textWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color descGrey = new Color(0.68f, 0.76f, 0.68f, 1f);

        // Full-screen dimming layer drawn behind the terminal.
        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.88f)) } };

        // Outer case with a one-pixel-frame texture from MakeBorderTex, drawn under the window
        // box.
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, borderLight, darkOlive) } };
        _windowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.08f, 0.98f)) } };
        
        _panelBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.09f, 0.12f, 0.09f, 0.95f)) } };
        _cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(12, 12, new Color(0.22f, 0.32f, 0.22f, 0.8f), panelLight) }, padding = new RectOffset(6, 6, 6, 6) };
        _cardHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.15f, 0.20f, 0.15f, 0.9f)) } };
        _categoryBannerStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.25f, 0.18f, 0.95f)) } };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = tacYellow } };
        _subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = tacSand } };
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = textWhite } };
        _descStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Normal, wordWrap = true, richText = true, normal = { textColor = descGrey } };
        _centerTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = textWhite } };
        
        // Price badge and primary buttons share the yellow accent with black text.
        _priceBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, tacYellow), textColor = Color.black }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        
        _btnPrimaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, tacYellow), textColor = Color.black }, hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _btnSecondaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = tacSand }, hover = { background = MakeTex(2, 2, new Color(0.28f, 0.38f, 0.28f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _quantityBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.30f, 0.22f, 0.95f)), textColor = textWhite }, hover = { background = MakeTex(2, 2, tacYellow), textColor = Color.black }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _backBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.12f, 0.12f, 0.95f)), textColor = new Color(1f, 0.45f, 0.45f, 1f) }, hover = { background = MakeTex(2, 2, new Color(0.4f, 0.15f, 0.15f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        
        _tabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = descGrey }, hover = { background = MakeTex(2, 2, new Color(0.20f, 0.28f, 0.20f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        // The active tab has no hover state, so it stays yellow under the pointer.
        _activeTabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, tacYellow), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

        _filterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = descGrey }, hover = { background = MakeTex(2, 2, new Color(0.20f, 0.28f, 0.20f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _activeFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.25f, 0.38f, 0.25f, 1f)), textColor = tacYellow }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        // DrawBtn compares against this instance by reference to treat a button as disabled.
        _disabledFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 1f)), textColor = new Color(0.3f, 0.35f, 0.3f, 0.6f) }, fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };

        _cartHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.95f)), textColor = tacYellow }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _cartSlotStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.20f, 0.28f, 0.20f, 0.7f), new Color(0.12f, 0.16f, 0.12f, 0.9f)) } };

        // Together with the window-texture check at the top, this flag lets later calls skip the
        // rebuild.
        _stylesInit = true;
    }

    /// <summary>
    /// Fills a w-by-h texture with one color; callers use 2x2, which the styles stretch over their
    /// rects.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c) { var pix = new Color[w * h]; for (int i = 0; i < pix.Length; i++) pix[i] = c; var tex = new Texture2D(w, h); tex.SetPixels(pix); tex.Apply(); return tex; }
    
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        // Sizes below 4 are raised to 4, so at least a 2x2 fill remains inside the frame.
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                // Pixels on the outer ring get the border color: for 16x16 that is 60 border
                // pixels around a 14x14 fill.
                pix[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? border : fill;
            }
        }
        Texture2D tex = new Texture2D(w, h);
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Always returns four names and four flags, one per filter slot drawn in OnGUI. GetActiveList
    /// interprets each slot from _currentFilterIndex and _currentTab, and uses the flags to ignore
    /// slots that are disabled for this tab.
    /// </summary>
    private void GetFilterConfig(out string[] names, out bool[] enabledFlags)
    {
        names = new string[4];
        enabledFlags = new bool[4];

        names[0] = "PRICE: LOW TO HIGH";
        // Slot 0 is always enabled and means price order on every tab except MEDKITS.
        enabledFlags[0] = true; // Сортировка по цене - всегда доступна

        if (_currentTab == 0) // WEAPONS
        {
            names[1] = "CALIBER"; enabledFlags[1] = true;
            names[2] = "TIER"; enabledFlags[2] = true;
            names[3] = "TOP STATS"; enabledFlags[3] = true;
        }
        else if (_currentTab == 1 || _currentTab == 2) // AMMO & MAGAZINES
        {
            names[1] = "CALIBER"; enabledFlags[1] = true;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else if (_currentTab == 3) // MEDICAL (combined Medkits + Provisions)
        {
            // On the MEDKITS tab, slots 0 to 2 filter the merged list rather than sort it; slot 0
            // keeps every item in price order.
            names[0] = "ALL ITEMS"; enabledFlags[0] = true;
            names[1] = "MEDKITS"; enabledFlags[1] = true;
            names[2] = "PROVISIONS"; enabledFlags[2] = true;
            names[3] = "CAPACITY"; enabledFlags[3] = true;
        }
        else if (_currentTab == 4) // ARMOR
        {
            names[1] = "CAPACITY"; enabledFlags[1] = true;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else if (_currentTab == 5) // MODS
        {
            names[1] = "ARCHETYPE"; enabledFlags[1] = true;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else // TACTICAL / MISC
        {
            // Tab 6 offers only the price order.
            names[1] = "[ N/A ]"; enabledFlags[1] = false;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
    }

    /// <summary>
    /// Maps a tab id to its catalog list. Id 7 is reached only through cart items from the MEDKITS
    /// tab, and any id outside 0 to 7 falls back to weaponsList, so GetEntry then checks bounds
    /// against the weapons list.
    /// </summary>
    private List<ShopEntry> GetOriginalList(int tabId)
    {
        switch (tabId)
        {
            case 0: return weaponsList;
            case 1: return ammoList;
            case 2: return magazinesList;
            case 3: return medsList;
            case 4: return armorList;
            case 5: return attachmentsList;
            case 6: return miscList;
            case 7: return provisionsList;
            default: return weaponsList;
        }
    }

    /// <summary>
    /// Builds the list the grid draws. It copies the tab's catalog (or meds plus provisions for tab
    /// 3), drops locked weapons, applies the MEDKITS subfilter, then sorts by the chosen filter
    /// with base price as the tie-breaker. Rebuilding happens only while _isListDirty is set;
    /// otherwise the previous result is returned as is.
    /// </summary>
    private List<ShopEntry> GetActiveList()
    {
        if (!_isListDirty) return _cachedActiveList;

        // The same list object is cleared and refilled, so the reference returned to OnGUI changes
        // content on the next rebuild.
        _cachedActiveList.Clear();

        if (_currentTab == 3) // MEDICAL - combined
        {
            _cachedActiveList.AddRange(medsList);
            _cachedActiveList.AddRange(provisionsList);
        }
        else
        {
            _cachedActiveList.AddRange(GetOriginalList(_currentTab));
        }

        // 1. ФИЛЬТРАЦИЯ ОРУЖИЯ: Скрываем заблокированное оружие из магазина!
        if (_currentTab == 0)
        {
            // Only WeaponData entries can be hidden; other item types in the weapons list stay.
            _cachedActiveList.RemoveAll(entry => {
                if (entry.itemData is WeaponData wd) return !IsWeaponUnlockedInShop(wd);
                return false;
            });
        }

        // 2. ЛОГИКА ФИЛЬТРАЦИИ ПО ЗАГОЛОВКАМ КНОПОК
        string[] activeNames;
        bool[] enabledFlags;
        GetFilterConfig(out activeNames, out enabledFlags);

        // Если наша вкладка - "Medical", отфильтровываем список строго по индексу сабкатегории
        if (_currentTab == 3)
        {
            if (_currentFilterIndex == 1) // MEDKITS
            {
                // MEDKITS keeps only Medkit-typed items, and PROVISIONS removes exactly those, so
                // the two subfilters split the merged list.
                _cachedActiveList.RemoveAll(e => e.itemData.type != ItemType.Medkit);
            }
            else if (_currentFilterIndex == 2) // PROVISIONS
            {
                _cachedActiveList.RemoveAll(e => e.itemData.type == ItemType.Medkit);
            }
        }

        // Сортировка
        _cachedActiveList.Sort((a, b) => {
            // Entries with missing data sort to the end; both grid loops skip them when drawing.
            if (a == null || a.itemData == null) return 1;
            if (b == null || b.itemData == null) return -1;

            int comp = 0;

            // Filter Index 1: По калибру (Weapons, Ammo, Magazines), ёмкости (Armor), архетипу (Mods)
            if (_currentFilterIndex == 1 && enabledFlags[1] && _currentTab != 3)
            {
                if (_currentTab == 0 || _currentTab == 1 || _currentTab == 2)
                {
                    comp = a.itemData.caliber.CompareTo(b.itemData.caliber);
                }
                else if (_currentTab == 4) // ARMOR: compare maxCapacity
                {
                    // Armor sorts by capacity descending (b compared to a), unlike caliber and
                    // archetype, which ascend in enum order.
                    comp = b.itemData.maxCapacity.CompareTo(a.itemData.maxCapacity);
                }
                else if (_currentTab == 5) // MODS: compare attachmentArchetype
                {
                    comp = a.itemData.attachmentArchetype.CompareTo(b.itemData.attachmentArchetype);
                }
            }
            // Filter Index 2: По тиру (только для Weapons)
            else if (_currentFilterIndex == 2 && enabledFlags[2])
            {
                if (_currentTab == 0)
                {
                    int rankA = (a.itemData is WeaponData wdA) ? (int)wdA.weaponTier : -1;
                    int rankB = (b.itemData is WeaponData wdB) ? (int)wdB.weaponTier : -1;
                    // Ascending tier; non-weapon entries rank -1 and come first.
                    comp = rankA.CompareTo(rankB);
                }
            }
            // Filter Index 3: По показателям (боевой рейтинг для Weapons, Capacity для Medical)
            else if (_currentFilterIndex == 3 && enabledFlags[3])
            {
                if (_currentTab == 0)
                {
                    float scoreA = (a.itemData is WeaponData wdA) ? CalculateWeaponPowerScore(wdA) : 0f;
                    float scoreB = (b.itemData is WeaponData wdB) ? CalculateWeaponPowerScore(wdB) : 0f;
                    // Descending power score, so the strongest weapon comes first.
                    comp = scoreB.CompareTo(scoreA);
                }
                else if (_currentTab == 3) // Medical: compare maxCapacity (Medkits or Provisions)
                {
                    comp = b.itemData.maxCapacity.CompareTo(a.itemData.maxCapacity);
                }
            }

            // Резервная сортировка по цене при нулевых показателях
            if (comp == 0)
            {
                // Slot 0, ties and slots that no branch above handles all end here, sorting by
                // base price ascending. The distance multiplier is the same for every entry, so
                // this also orders the shown prices.
                return CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b));
            }

            return comp;
        });

        _isListDirty = false;
        return _cachedActiveList;
    }

    /// <summary>
    /// Used by the server to resolve RPC data: returns null for negative or too-large indices, and
    /// the RPC skips those lines.
    /// </summary>
    private ShopEntry GetEntry(int tabId, int itemId)
    {
        List<ShopEntry> list = GetOriginalList(tabId);
        if (list != null && itemId >= 0 && itemId < list.Count)
        {
            return list[itemId];
        }
        return null;
    }

    /// <summary>
    /// Builds the two-line rich-text stats shown on a card. Subclass checks come before the
    /// ItemType checks, so WeaponData, ExplosiveData, ArmorData, MedkitData and MagazineData each
    /// use their own layout, and only other classes reach the AmmoBox and Attachment branches.
    /// </summary>
    private string FormatItemStats(ItemData data)
    {
        if (data == null) return "";

        // Strips the enum prefixes and turns the remaining underscores into dots; the None value
        // shows as N/A.
        string cName = data.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
        if (cName == "None") cName = "N/A";

        if (data is WeaponData w)
        {
            // RPM is converted from seconds per shot: fireRate 0.1 shows 600.
            float rpm = 60f / Mathf.Max(0.001f, w.fireRate);
            return $"<color=#FFC107>[{w.category.ToString().ToUpper()}]</color> {w.weaponTier} | AMMO: {cName}\n" +
                   $"DMG:{w.damage} | AP:{w.armorPenetration} | RPM:{rpm:F0} | RNG:{w.range:F0}m";
        }
        else if (data is ExplosiveData exp)
        {
            if (exp.isMine) return $"<color=#FFC107>[CLAYMORE MINE]</color>\nDMG:{exp.damage:F0} | RAD:{exp.explosionRadius:F0}m | ARM.DMG:{exp.armorDamage}";
            // Shields show damage as HP and explosionRadius as COVER.
            if (exp.isShield) return $"<color=#FFC107>[BALLISTIC SHIELD]</color>\nHP:{exp.damage:F0} | COVER:{exp.explosionRadius:F0}m";
            return $"<color=#FFC107>[ORDNANCE]</color>\nDMG:{exp.damage:F0} | RAD:{exp.explosionRadius:F0}m | FUSE:{exp.fuseTime:F1}s";
        }
        else if (data is ArmorData arm)
        {
            // EquipSlot.None is shown as VEST/HELMET; the card shows durability from maxCapacity,
            // while the price comes from hitsToBreak.
            string aSlot = arm.equipSlot == EquipSlot.None ? "VEST/HELMET" : arm.equipSlot.ToString().ToUpper();
            return $"<color=#FFC107>[ARMOR - {aSlot}]</color>\nDURABILITY: {arm.maxCapacity} HITS";
        }
        else if (data is MedkitData med)
        {
            List<string> effects = new List<string>();
            if (med.healthPerSecond > 0) effects.Add($"HP:+{med.healthPerSecond:F0}/s");
            if (med.staminaRestore > 0) effects.Add($"STM:+{med.staminaRestore:F0}/s");
            if (med.hungerPerSecond > 0) effects.Add($"FOOD:+{med.hungerPerSecond:F0}/s");
            if (med.waterPerSecond > 0) effects.Add($"H2O:+{med.waterPerSecond:F0}/s");
            // Only positive rates are listed; an item with none shows UTILITY.
            string eff = effects.Count > 0 ? string.Join(" | ", effects) : "UTILITY";
            return $"<color=#FFC107>[MEDICAL/PROVISION]</color> CAP:{med.maxCapacity}\n{eff}";
        }
        else if (data is MagazineData mag)
        {
            return $"<color=#FFC107>[MAGAZINE]</color> CAL:{cName}\nCAP:{mag.maxCapacity} RND | RELOAD:{mag.reloadTime:F1}s";
        }
        else if (data.type == ItemType.AmmoBox)
        {
            return $"<color=#FFC107>[AMMO PACK]</color> CAL:{cName}\nCAPACITY:{data.maxCapacity} ROUNDS";
        }
        else if (data.type == ItemType.Attachment)
        {
            List<string> modStats = new List<string>();
            if (data.damageBonus != 0f) modStats.Add($"DMG:{(data.damageBonus > 0 ? "+" : "")}{data.damageBonus}");
            // The +0;-0 format always prints a sign: a modifier of 0.85 shows V.REC:-15% and 1.2
            // shows +20%.
            if (data.verticalRecoilModifier != 1f) modStats.Add($"V.REC:{(data.verticalRecoilModifier - 1f) * 100f:+0;-0}%");
            if (data.horizontalRecoilModifier != 1f) modStats.Add($"H.REC:{(data.horizontalRecoilModifier - 1f) * 100f:+0;-0}%");
            if (data.spreadModifier != 1f) modStats.Add($"SPREAD:{(data.spreadModifier - 1f) * 100f:+0;-0}%");
            if (data.adsSpeedModifier != 1f) modStats.Add($"ADS:{(data.adsSpeedModifier - 1f) * 100f:+0;-0}%");
            // Zoom is listed only above 1.01, so near-unity values are left out.
            if (data.adsZoomMultiplier > 1.01f) modStats.Add($"ZOOM:{data.adsZoomMultiplier:F1}x");
            // Light range is listed for flashlights of any archetype, while pricing counts it only
            // for the Laser archetype.
            if (data.isFlashlight) modStats.Add($"LIGHT:{data.lightRange:F0}m");

            string modInfo = modStats.Count > 0 ? string.Join(" | ", modStats) : "STANDARD MOD";
            return $"<color=#FFC107>[MOD: {data.attachmentArchetype.ToString().ToUpper()}]</color>\n{modInfo}";
        }

        // Any remaining type shows just its name and capacity.
        return $"<color=#FFC107>[{data.type.ToString().ToUpper()}]</color>\nCAPACITY / QTY: x{data.maxCapacity}";
    }

    /// <summary>
    /// Draws one catalog card at scroll-view coordinates and handles its quantity and add-to-cart
    /// buttons. The layout is fixed for the 225-unit card height: icon at +28, stats at +102,
    /// quantity row at +148, add button at +180. index serves only to make button ids unique, so
    /// each card keeps separate hover state.
    /// </summary>
    private void DrawShopCard(ShopEntry entry, float itemX, float itemY, float cardW, float cardH, int index)
    {
        GUI.Box(new Rect(itemX, itemY, cardW, cardH), "", _cardStyle);

        // 1. Иконка
        Rect iconRect = new Rect(itemX + (cardW - 100f) * 0.5f, itemY + 28f, 100f, 70f);
        // The icon is optional; without one the space stays empty.
        if (entry.itemData.icon != null) GUI.DrawTexture(iconRect, entry.itemData.icon, ScaleMode.ScaleToFit);

        // 2. Заголовок
        GUI.Box(new Rect(itemX + 4f, itemY + 4f, cardW - 8f, 22f), "", _cardHeaderStyle);
        GUI.Label(new Rect(itemX + 6f, itemY + 6f, cardW - 12f, 18f), entry.itemData.itemName.ToUpper(), _centerTextStyle);

        // 3. Бейдж цены
        int cardDynamicPrice = GetDynamicPrice(entry);
        // The badge shows the per-unit price including the distance surcharge; the add button
        // multiplies it by the chosen quantity.
        GUI.Box(new Rect(itemX + cardW - 85f, itemY + 30f, 80f, 22f), $"${cardDynamicPrice}", _priceBadgeStyle);

        // 4. Характеристики предмета
        string statsFormatted = FormatItemStats(entry.itemData);
        GUI.Label(new Rect(itemX + 8f, itemY + 102f, cardW - 16f, 42f), statsFormatted, _descStyle);

        // 5. Определение количества пачек/патронов для закупки
        if (!_selectedQuantities.ContainsKey(entry))
            _selectedQuantities[entry] = (entry.itemData.type == ItemType.AmmoBox) ? Mathf.Max(1, entry.itemData.maxCapacity) : 1;
        int savedQty = _selectedQuantities[entry];

        // 6. Интерфейс выбора количества закупки (Патроны: ±1, ±10)
        float qtyY = itemY + 148f;
        if (entry.itemData.type == ItemType.AmmoBox)
        {
            // Decrements are clamped at 1; increments have no upper limit here.
            if (DrawBtn(new Rect(itemX + 8f, qtyY, 32f, 24f), "-10", _quantityBtnStyle, $"btn_m10_{index}")) { savedQty = Mathf.Max(1, savedQty - 10); }
            if (DrawBtn(new Rect(itemX + 42f, qtyY, 24f, 24f), "-", _quantityBtnStyle, $"btn_m1_{index}")) { savedQty = Mathf.Max(1, savedQty - 1); }
            
            GUI.Label(new Rect(itemX + 68f, qtyY, cardW - 136f, 24f), $"{savedQty}", _centerTextStyle);
            
            if (DrawBtn(new Rect(itemX + cardW - 66f, qtyY, 24f, 24f), "+", _quantityBtnStyle, $"btn_p1_{index}")) { savedQty = savedQty + 1; }
            if (DrawBtn(new Rect(itemX + cardW - 40f, qtyY, 32f, 24f), "+10", _quantityBtnStyle, $"btn_p10_{index}")) { savedQty = savedQty + 10; }
        }
        else
        {
            if (DrawBtn(new Rect(itemX + 15f, qtyY, 30f, 24f), "-", _quantityBtnStyle, $"btn_m1_{index}")) { savedQty = Mathf.Max(1, savedQty - 1); }
            GUI.Label(new Rect(itemX + 48f, qtyY, cardW - 96f, 24f), $"{savedQty}", _centerTextStyle);
            if (DrawBtn(new Rect(itemX + cardW - 45f, qtyY, 30f, 24f), "+", _quantityBtnStyle, $"btn_p1_{index}")) { savedQty = savedQty + 1; }
        }
        // Written back on every draw so the value carries over to the next GUI pass.
        _selectedQuantities[entry] = savedQty;

        // 7. Кнопка "Положить в корзину"
        int cardTotalCost = savedQty * cardDynamicPrice;
        if (DrawBtn(new Rect(itemX + 8f, itemY + 180f, cardW - 16f, 32f), $"ADD TO CART (${cardTotalCost})", _btnPrimaryStyle, $"btn_add_{index}"))
        {
            int realTab = _currentTab;
            // The MEDKITS tab shows a merged list, so the cart records the entry's own catalog: 3
            // for Medkit-typed items, 7 for the rest.
            if (_currentTab == 3) // Medical
            {
                realTab = (entry.itemData.type == ItemType.Medkit) ? 3 : 7;
            }
            
            List<ShopEntry> originalList = GetOriginalList(realTab);
            // The index points into the sorted catalog rather than the filtered view, because the
            // server resolves it with GetEntry against its own copy of that list.
            int originalIndex = originalList.IndexOf(entry);

            // Merges with an existing line for the same catalog slot, so adding 30 rounds twice
            // gives one line of 60.
            CartItem exist = _cart.Find(c => c.tabIndex == realTab && c.itemIndex == originalIndex);
            if (exist != null) exist.quantity += savedQty;
            else _cart.Add(new CartItem { tabIndex = realTab, itemIndex = originalIndex, quantity = savedQty, entry = entry });
        }
    }

    /// <summary>
    /// Draws the whole terminal on every GUI event for the local owner while open: backdrop and
    /// header, tabs, filters, the scrolling card grid, the cart panel and the confirm flow, in that
    /// order so later rects sit on top. The confirm branch is the only place money changes and the
    /// server is contacted.
    /// </summary>
    private void OnGUI()
    {
        if (!IsOwner || !IsLocalOpen) return;

        InitStyles();

        // The layout lives in a virtual space 760 units tall: at 1920x1080 the scale is about 1.42
        // and gW about 1351, so wider screens get more columns rather than larger cards.
        float scale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

        float gW = Screen.width / scale;
        float gH = REFERENCE_HEIGHT;

        GUI.Box(new Rect(0, 0, gW, gH), "", _darkenStyle);

        // === КОРПУС ТЕРМИНАЛА (БЕЗ СТРОКИ ПОИСКА) ===
        float w = gW - 30f;
        float h = gH - 20f;
        float x = 15f;
        float y = 10f;
        GUI.Box(new Rect(x, y, w, h), "", _laptopCase);
        GUI.Box(new Rect(x + 15, y + 15, w - 30, h - 30), "", _windowStyle);

        GUI.Label(new Rect(x + 35, y + 27, 600, 25), "ZALROTRA MILITARY SYSTEMS // PROCUREMENT MATRIX", _titleStyle);
        // Funds are read once per pass; the confirm check below compares against this value.
        int playerFunds = (EconomyManager.Profile != null) ? EconomyManager.Profile.totalMoney : 0;
        GUI.Label(new Rect(x + 35, y + 51, 400, 22), $"FUNDS AVAILABLE: <color=#FFC107>${playerFunds}</color>", _subtitleStyle);

        if (DrawBtn(new Rect(x + w - 160f, y + 27f, 125f, 32f), "CLOSE [ESC]", _backBtnStyle, "btn_shop_back"))
        {
            IsLocalOpen = false;
            // Closing hands the screen to the inventory UI when that component sits on the same
            // object.
            if (GetComponent<TacticalInventoryUI>() != null) TacticalInventoryUI.IsLocalOpen = true;
        }

        // === ЛЕВАЯ ПАНЕЛЬ: МАГАЗИН ===
        float catW = 340f;
        float shopX = x + 30f;
        float shopY = y + 80f;
        // Example at gW 1351: w = 1321 and shopW = 1321 - 340 - 75 = 906, with the 340-wide cart
        // to its right.
        float shopW = w - catW - 75f;
        float shopH = h - 105f;

        // Вкладки в один ряд (7 вкладок)
        float tabSlotW = shopW / _tabNames.Length;
        for (int i = 0; i < _tabNames.Length; i++)
        {
            if (DrawBtn(new Rect(shopX + i * tabSlotW, shopY, tabSlotW - 2f, 34f), _tabNames[i], i == _currentTab ? _activeTabStyle : _tabStyle, $"tab_{i}"))
            {
                _currentTab = i;
                _currentFilterIndex = 0; // Сброс сортировки при переключении категорий
                _scrollPos = Vector2.zero;
                _isListDirty = true; // Помечаем кэш как грязный
            }
        }

        // Тактические фильтры сортировки
        string[] filtNames;
        bool[] filtFlags;
        GetFilterConfig(out filtNames, out filtFlags);

        float filtSlotW = shopW / filtNames.Length;
        for (int f = 0; f < filtNames.Length; f++)
        {
            // Disabled slots get the disabled style, which DrawBtn never reports as clicked; the
            // && filtFlags[f] check applies the same rule a second time.
            GUIStyle style = filtFlags[f] ? (f == _currentFilterIndex ? _activeFilterBtnStyle : _filterBtnStyle) : _disabledFilterBtnStyle;
            if (DrawBtn(new Rect(shopX + f * filtSlotW, shopY + 38f, filtSlotW - 2f, 26f), filtNames[f], style, $"filter_{f}") && filtFlags[f])
            {
                _currentFilterIndex = f;
                _isListDirty = true; // Помечаем кэш как грязный
            }
        }

        GUI.Box(new Rect(shopX, shopY + 68f, shopW, shopH - 68f), "", _panelBgStyle);

        List<ShopEntry> activeList = GetActiveList();
        
        // Расчет динамических параметров сетки
        int columns = Mathf.Max(3, Mathf.FloorToInt((shopW - 20f) / 250f));
        float cardWidth = (shopW - 20f - (columns - 1) * 8f) / columns;
        float cardHeight = 225f;

        // === ПОДСЧЕТ КОНТЕНТА ===
        float calculatedContentH = 0;
        // The scroll content height must match the drawing loop below: each non-empty weapon
        // category takes a 32-unit banner, rows of 235 (card plus gap) and 15 after. Seven weapons
        // of one category in three columns take 32 + 3 * 235 + 15 = 752.
        if (_currentTab == 0)
        {
            foreach (WeaponCategory cat in System.Enum.GetValues(typeof(WeaponCategory)))
            {
                int catCount = 0;
                for (int i = 0; i < activeList.Count; i++)
                {
                    if (activeList[i].itemData is WeaponData wd && wd.category == cat) catCount++;
                }
                if (catCount > 0)
                {
                    int rows = Mathf.CeilToInt((float)catCount / columns);
                    calculatedContentH += 32f + (rows * (cardHeight + 10f)) + 15f;
                }
            }
        }
        else
        {
            // Other tabs have no banners: ten items in three columns take 4 * 235 + 10 = 950.
            calculatedContentH = Mathf.CeilToInt((float)activeList.Count / columns) * (cardHeight + 10f) + 10f;
        }

        // The content rect uses the computed height; if it disagreed with the drawing code, cards
        // would be clipped or blank scroll space would appear.
        _scrollPos = GUI.BeginScrollView(new Rect(shopX + 10f, shopY + 78f, shopW - 20f, shopH - 88f), _scrollPos, new Rect(0f, 0f, shopW - 35f, calculatedContentH));

        if (_currentTab == 0)
        {
            // ПОКАЗЫВАТЬ ОРУЖИЕ ТОЛЬКО С ГРУППИРОВКОЙ ПО КАТЕГОРИЯМ
            float bannerY = 0f;
            // Runs across categories so button ids stay unique even though j restarts at 0 for
            // each category.
            int globalCardIndex = 0;

            foreach (WeaponCategory cat in System.Enum.GetValues(typeof(WeaponCategory)))
            {
                // activeList is already sorted, so each category keeps the chosen order;
                // non-WeaponData entries in the weapons list are neither counted nor drawn on this
                // tab.
                List<ShopEntry> filteredItems = new List<ShopEntry>();
                for (int i = 0; i < activeList.Count; i++)
                {
                    if (activeList[i].itemData is WeaponData wd && wd.category == cat) filteredItems.Add(activeList[i]);
                }

                if (filteredItems.Count == 0) continue;

                // Плашка категории
                GUI.Box(new Rect(0f, bannerY, shopW - 35f, 26f), "", _categoryBannerStyle);
                GUI.Label(new Rect(10f, bannerY + 3f, shopW - 55f, 20f), $">> CATEGORY: {cat.ToString().ToUpper()} [{filteredItems.Count}]", _subtitleStyle);
                
                bannerY += 32f; // Смещение после плашки до карточек

                for (int j = 0; j < filteredItems.Count; j++)
                {
                    ShopEntry entry = filteredItems[j];
                    if (entry == null || entry.itemData == null) continue;

                    // Position within the category grid: with three columns, j = 4 lands in column
                    // 1, row 1, at x = 298 for 290-wide cards.
                    int gridCol = j % columns;
                    int gridRow = j / columns;

                    float itemX = gridCol * (cardWidth + 8f);
                    float itemY = bannerY + gridRow * (cardHeight + 10f);

                    DrawShopCard(entry, itemX, itemY, cardWidth, cardHeight, globalCardIndex++);
                }

                int rowsUsed = Mathf.CeilToInt((float)filteredItems.Count / columns);
                bannerY += (rowsUsed * (cardHeight + 10f)) + 15f; // Отступ перед следующей категорией
            }
        }
        else
        {
            // Обычное отображение карточек сеткой для всех остальных вкладок
            for (int i = 0; i < activeList.Count; i++)
            {
                ShopEntry entry = activeList[i];
                if (entry == null || entry.itemData == null) continue;

                // Without banners, the grid index comes straight from the list position.
                int gridCol = i % columns;
                int gridRow = i / columns;

                float itemX = gridCol * (cardWidth + 8f);
                float itemY = gridRow * (cardHeight + 10f);

                DrawShopCard(entry, itemX, itemY, cardWidth, cardHeight, i);
            }
        }

        GUI.EndScrollView();

        // === ПРАВАЯ ПАНЕЛЬ: МАНИФЕСТ КОРЗИНЫ ===
        float cartX = shopX + shopW + 15f;
        float cartY = shopY;
        float cartW = catW;
        float cartH = shopH;

        GUI.Box(new Rect(cartX, cartY, cartW, cartH), "", _panelBgStyle);

        GUI.Box(new Rect(cartX + 10, cartY + 10, cartW - 20, 32), $"MANIFEST CART ({_cart.Count})", _cartHeaderStyle);

        float cSlotH = 42f;
        // Each cart line takes 42 units plus a 6-unit gap.
        float cartContentH = _cart.Count * (cSlotH + 6f);

        _cartScrollPos = GUI.BeginScrollView(new Rect(cartX + 10, cartY + 48, cartW - 20, cartH - 180), _cartScrollPos, new Rect(0, 0, cartW - 35, cartContentH));
        // Rebuilt on every pass from live dynamic prices, so the total follows distance changes
        // until the order is confirmed.
        int totalCost = 0;
        
        for (int i = 0; i < _cart.Count; i++)
        {
            CartItem cItem = _cart[i];
            float slotY = i * (cSlotH + 6f);

            GUI.Box(new Rect(0, slotY, cartW - 35, cSlotH), "", _cartSlotStyle);
            GUI.Label(new Rect(8f, slotY + 4f, 180f, 18f), cItem.entry.itemData.itemName, _textStyle);
            GUI.Label(new Rect(8f, slotY + 22f, 120f, 16f), $"QTY: x{cItem.quantity}", _descStyle);

            int cPriceDynamic = GetDynamicPrice(cItem.entry);
            int cSubTotal = cItem.quantity * cPriceDynamic;
            GUI.Label(new Rect(cartW - 125f, slotY + 12f, 60f, 20f), $"${cSubTotal}", _subtitleStyle);
            totalCost += cSubTotal;

            if (DrawBtn(new Rect(cartW - 60f, slotY + 8f, 22f, 24f), "X", _backBtnStyle, $"btn_rm_{i}"))
            {
                // Removing shifts the later lines, so the loop stops at once; the remaining lines
                // are drawn again on the next GUI pass.
                _cart.RemoveAt(i);
                break;
            }
        }
        GUI.EndScrollView();

        GUI.Box(new Rect(cartX + 10, cartY + cartH - 122f, cartW - 20, 112f), "", _cardHeaderStyle);
        
        if (HighwayManager.Instance != null)
        {
            // Uses the same step count as GetDynamicPrice; at 1% per step, the number of steps
            // equals the percentage.
            int distSteps = Mathf.FloorToInt(HighwayManager.Instance.localDistance / 15f);
            GUI.Label(new Rect(cartX + 20f, cartY + cartH - 116f, cartW - 40f, 18f), $"DISTANCE INFLATION: +{distSteps}%", _descStyle);
        }

        GUI.Label(new Rect(cartX + 20f, cartY + cartH - 96f, cartW - 40f, 26f), $"TOTAL: <color=#FFC107>${totalCost}</color>", _titleStyle);

        if (DrawBtn(new Rect(cartX + 15f, cartY + cartH - 62f, cartW - 30f, 44f), "CONFIRM ORDER", _btnPrimaryStyle, "btn_confirm"))
        {
            // An empty cart or insufficient funds only shows a notice and, for funds, plays the
            // error sound.
            if (_cart.Count == 0) { Notify("CART IS EMPTY"); }
            else if (playerFunds < totalCost) { Notify("INSUFFICIENT FUNDS"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Error); }
            else
            {
                // Money is taken on the client before the RPC is sent; without an EconomyManager
                // instance, the static profile is edited and saved directly.
                if (EconomyManager.Instance != null) EconomyManager.Instance.RemoveMoneyLocal(totalCost);
                else { EconomyManager.Profile.totalMoney -= totalCost; EconomyManager.SaveProfile(); }

                // Parallel arrays: position s in tabs, idxs, qtys and the skin list all describe
                // cart line s, and the server depends on that alignment.
                int[] tabs = new int[_cart.Count];
                int[] idxs = new int[_cart.Count];
                int[] qtys = new int[_cart.Count];
                List<string> skins = new List<string>();
                
                for (int s = 0; s < _cart.Count; s++) 
                {
                    tabs[s] = _cart[s].tabIndex; 
                    idxs[s] = _cart[s].itemIndex; 
                    qtys[s] = _cart[s].quantity;
                    
                    string purchasedSkin = "weapon_default";
                    if (_cart[s].entry.itemData is WeaponData wd) {
                        // Weapons carry the player's equipped skin id for that weapon name; every
                        // other line sends weapon_default so the skin list stays aligned with the
                        // arrays.
                        purchasedSkin = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wd.itemName) : "weapon_default";
                    }
                    skins.Add(purchasedSkin);
                }
                
                // Joined into one string for the RPC and split on ';' by the server, so a skin id
                // containing ';' would produce extra entries and shift the alignment.
                string serializedSkins = string.Join(";", skins);
                
                // The cart is cleared right after sending, without waiting for any reply from the
                // server.
                BuyCartServerRpc(tabs, idxs, qtys, serializedSkins, NetworkManager.LocalClientId);
                _cart.Clear();
                Notify("ORDER PLACED. AWAIT AIRDROP.");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
            }
        }

        // The notice stays for three seconds after Notify.
        if (Time.time < _notifTimer) GUI.Label(new Rect(x + 35f, y + h - 45f, 800f, 25f), ">> " + _notification, _subtitleStyle);
    }

    /// <summary>
    /// Sets the message and restarts its three-second display window.
    /// </summary>
    private void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }

    /// <summary>
    /// Runs on the server. It spawns one crate in front of and above this object, then fills its
    /// LootContainer line by line, resolving each line with GetEntry so unknown indices are
    /// skipped. Lines are read up to tabIndices.Length, so itemIndices and qtys must be at least
    /// that long.
    /// </summary>
    [Rpc(SendTo.Server)]
    private void BuyCartServerRpc(int[] tabIndices, int[] itemIndices, int[] qtys, string serializedSkins, ulong clientId)
    {
        if (deliveryCratePrefab == null) return;

        // An empty string yields no skins, and every line then falls back to weapon_default.
        string[] skins = string.IsNullOrEmpty(serializedSkins) ? new string[0] : serializedSkins.Split(';');

        // The crate appears 2 units ahead of and 4 above this player object, and is spawned on the
        // network before its contents are filled in.
        Vector3 dropPos = transform.position + transform.forward * 2f + Vector3.up * 4f;
        GameObject crateObj = Instantiate(deliveryCratePrefab, dropPos, Quaternion.identity);
        crateObj.GetComponent<NetworkObject>().Spawn();

        LootContainer cont = crateObj.GetComponent<LootContainer>();
        if (cont != null)
        {
            cont.containerName = "MIL-TEC DELIVERY";
            // isSearchable is a network variable and is set through .Value after the spawn.
            cont.isSearchable.Value = true;

            for (int i = 0; i < tabIndices.Length; i++)
            {
                ShopEntry entry = GetEntry(tabIndices[i], itemIndices[i]);
                int qty = qtys[i];

                if (entry != null)
                {
                    // Skin ids are matched to lines by position; missing ones default to
                    // weapon_default.
                    string skinId = (skins != null && i < skins.Length) ? skins[i] : "weapon_default";

                    if (entry.itemData.type == ItemType.AmmoBox)
                    {
                        int remaining = qty;
                        while (remaining > 0)
                        {
                            // Ammo is split into packs of at most maxCapacity: 75 units with a
                            // capacity of 30 become 30, 30 and 15. A capacity below 1 is treated
                            // as 1, and a quantity of 0 or less adds nothing.
                            int packSize = Mathf.Min(remaining, Mathf.Max(1, entry.itemData.maxCapacity));
                             cont.AddGuaranteedDrop(entry.itemData, packSize, -1, "", skinId);
                            remaining -= packSize;
                        }
                    }
                    else if (entry.itemData is WeaponData)
                    {
                        // Each weapon is its own drop with amount 1 and passes -2 where the other
                        // branches pass -1.
                        for (int k = 0; k < qty; k++) cont.AddGuaranteedDrop(entry.itemData, 1, -2, "", skinId);
                    }
                    else if (entry.itemData.type == ItemType.Magazine)
                    {
                        // Magazines are added one drop per unit with an amount of 0.
                        for (int k = 0; k < qty; k++) cont.AddGuaranteedDrop(entry.itemData, 0, -1, "", skinId);
                    }
                    else if (entry.itemData.type == ItemType.Medkit ||
                             entry.itemData.type == ItemType.Armor ||
                             entry.itemData.type == ItemType.Food ||
                             entry.itemData.type == ItemType.Drink ||
                             entry.itemData.type == ItemType.Other)
                    {
                        // These types arrive one drop per unit, each with its full maxCapacity.
                        for (int k = 0; k < qty; k++) cont.AddGuaranteedDrop(entry.itemData, entry.itemData.maxCapacity, -1, "", skinId);
                    }
                    else
                    {
                        // Any other type is added one drop per unit with an amount of 1.
                        for (int k = 0; k < qty; k++) cont.AddGuaranteedDrop(entry.itemData, 1, -1, "", skinId);
                    }
                }
            }
        }
    }
}
