/*
 * Tests the tactical shop through its screen: most tests open it with Tab and the inventory's SHOP
 * button, click labels, and check the money in EconomyManager.Profile, the saved profile.json, the
 * cart lines and the crate that a confirmed order fills. Rebuild starts the game again on the same
 * data folder, so saved money, settings and unlocks can be checked after a reload. Prices are
 * checked both as shown and through CalculateAutoBasePrice and GetDynamicPrice.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Jobs 22 (shop) and 23 (profile): the owner's Tab, the inventory's SHOP button, then clicks on the shop's screen.</summary>
public class ShopTests : GameTest
{
    /// <summary>Quiet road (no traffic), host started, money earned the game's way, Tab then SHOP.</summary>
    private void OpenShop(int money = 0)
    {
        // A lane car chance of zero keeps traffic off the road while the shop is used.
        Scene.highway.carChancePerLane = 0f;
        StartHost();
        // Money added through AddMoneyLocal also reaches the saved profile, as SavedMoney shows
        // later.
        if (money > 0) EconomyManager.Instance.AddMoneyLocal(money);
        // Tab opens the inventory; the step draws it so the SHOP button can be found, and the step
        // after the click draws the shop.
        Host.Press(KeyCode.Tab);
        Host.Step();
        Host.Click("SHOP");
        Host.Step();
    }

    /// <summary>A new start of the game on the same data folder: EconomyManager.Awake loads the saved profile.</summary>
    private void Rebuild()
    {
        // Exceptions raised so far are asserted here, before the new start.
        Assert.Empty(Host.Exceptions);
        NewStart();
    }

    private static string ProfileFile => Path.Combine(Host.DataPath, "profile.json");
    private static int SavedMoney => JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(ProfileFile)).totalMoney;
    /// <summary>
    /// SingleOrDefault gives null when no order has dropped a crate, and fails if two exist.
    /// </summary>
    private static LootContainer Crate => Object.FindObjectsByType<LootContainer>(FindObjectsSortMode.None).SingleOrDefault(c => c.containerName == "MIL-TEC DELIVERY");

    /// <summary>The given card titles on screen, in reading order.</summary>
    private static string Cards(params string[] names) =>
        string.Join(",", Host.Screen.Where(i => i.kind == "Label" && names.Contains(i.text)).OrderBy(i => i.rect.y).ThenBy(i => i.rect.x).Select(i => i.text));

    [Fact]
    public void TabShopConfirmPaysDropsTheCrateAndCloseReturns()
    {
        // $2500 buys the $1000 PM and leaves $1500, checked both in memory and in profile.json.
        OpenShop(2500);
        Assert.NotNull(Host.Find("FUNDS AVAILABLE: <color=#FFC107>$2500</color>"));

        Host.Click("ADD TO CART ($1000)"); // PM, the first weapon card
        Assert.NotNull(Host.Find("MANIFEST CART (1)"));
        Host.Click("CONFIRM ORDER");
        Host.Step();

        Assert.Equal(1500, EconomyManager.Profile.totalMoney);
        Assert.Equal(1500, SavedMoney);
        Assert.NotNull(Host.Find(">> ORDER PLACED. AWAIT AIRDROP."));
        Assert.Contains(Host.OneShots, o => o.clip.name == "ui_buy");
        Assert.NotNull(Host.Find("MANIFEST CART (0)"));
        LootContainer crate = Crate;
        Assert.True(crate.isSearchable.Value);
        // After 1.5 s of frames the crate must rest at y = 0, between 1 and 3 m from the player.
        Host.Run(1.5f); // the airdrop falls from 4 m
        Assert.Equal(0f, crate.transform.position.y);
        Assert.InRange(Vector3.Distance(crate.transform.position, Player.transform.position), 1f, 3f);
        LootEntry pm = Assert.Single(crate.guaranteedDrops);
        Assert.Equal((Scene.weapons[0], 1, -2, "weapon_default"), ((WeaponData)pm.item, pm.amount, pm.storedAmount, pm.skinId));

        // Closing the shop returns to the inventory, whose SHOP button is drawn again.
        Host.Click("CLOSE [ESC]");
        Host.Step();
        Assert.False(TacticalShopUI.IsLocalOpen);
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Assert.NotNull(Host.Find("SHOP"));
    }

    [Fact]
    public void QuantitiesAndCartAddUpAndAmmoArrivesInPacks()
    {
        OpenShop(5000);
        Host.Click("ARMOR");
        Host.Click("ADD TO CART ($750)");
        Host.Click("AMMO"); // first card: 9x19, 30 rounds at $15
        // From the default 30 rounds, the clicks give 30 + 10 + 10 - 10 + 1 + 1 - 1 = 41, which at
        // $15 each is $615.
        foreach (string b in new[] { "+10", "+10", "-10", "+", "+", "-" }) Host.Click(b);
        Assert.NotNull(Host.Find("41", "Label"));
        Host.Click("ADD TO CART ($615)");
        // The same ammo added again merges into one line of 82 rounds rather than a second line.
        Host.Click("ADD TO CART ($615)"); // the same line again: 82 rounds
        Host.Click("MEDKITS");
        Host.Click("ADD TO CART ($142)"); // WATER, from the provisions list
        Assert.NotNull(Host.Find("QTY: x82"));
        // Removing the $750 vest leaves two lines: ammo at $1230 and water at $142, $1372 in all.
        Host.Click("X"); // the vest goes
        Host.Step();
        Assert.NotNull(Host.Find("MANIFEST CART (2)"));
        Assert.NotNull(Host.Find("TOTAL: <color=#FFC107>$1372</color>"));

        Host.Click("CONFIRM ORDER");

        Assert.Equal(5000 - 1372, EconomyManager.Profile.totalMoney);
        // The 82 rounds arrive as packs of 30, 30 and 22, then the water.
        Assert.Equal("Caliber_9x19 AMMO 30,Caliber_9x19 AMMO 30,Caliber_9x19 AMMO 22,WATER 1",
            string.Join(",", Crate.guaranteedDrops.Select(d => d.item.itemName + " " + d.amount)));
    }

    [Fact]
    public void AutoPricesFollowTheItemKindUnlessOverridden()
    {
        StartHost();
        TacticalShopUI shop = Player.GetComponent<TacticalShopUI>();
        // Price wraps the item in a ShopEntry; fixedPrice with price sets the override that
        // bypasses the formula.
        int Price(ItemData d, bool fixedPrice = false, int price = 100) => shop.CalculateAutoBasePrice(new ShopEntry { itemData = d, overrideAutoPrice = fixedPrice, price = price });

        Assert.Equal(1000, Price(Scene.weapons[0])); // PM: 250 per tier + 4.5 x 40 dmg/s + 150 per AP + 12 per m
        Assert.Equal(661, Price(Scene.weapons[1])); // TOZ-34
        Assert.Equal(170, Price(Scene.weapons[0].defaultMagazine)); // 8 rounds x 15 + 50 (2 s reload)
        Assert.Equal(15, Price(Scene.weapons[0].ammoBoxTemplate)); // a round: 2 + 2.4, at least 15
        Assert.Equal(550, Price(Scene.medkit)); // 100 x 1.5 + 40 HP/s x 10
        Assert.Equal(750, Price(Scene.vest)); // 3 hits x 250
        Assert.Equal(348, Price(Scene.grenade)); // 90 x 1.2 + 6 m x 40
        Assert.Equal(200, Price(shop.attachmentsList[0].itemData)); // 120 + 20% less spread x 400
        // A bare item with capacity 20 prices at 200, and an empty one at 50.
        Assert.Equal(200, Price(new ItemData { maxCapacity = 20 }));
        Assert.Equal(50, Price(new ItemData()));
        Assert.Equal(250, Price(Scene.grenade, true, 250));
        // An override of 0 still yields 1.
        Assert.Equal(1, Price(Scene.grenade, true, 0));
        Assert.Equal(250, shop.GetDynamicPrice(shop.miscList[0])); // the scene's override, at 0 m
        // weaponsList must already be in ascending auto price, which puts the TOZ-34 ahead of the
        // PM.
        Assert.Equal(shop.weaponsList.OrderBy(shop.CalculateAutoBasePrice), shop.weaponsList); // sorted at spawn
        Assert.Equal(Scene.weapons[1], shop.weaponsList[0].itemData);
    }

    [Fact]
    public void PricesRiseOnePercentPer15MetresTheFurthestReached()
    {
        OpenShop();
        Assert.NotNull(Host.Find("DISTANCE INFLATION: +0%"));
        Assert.NotNull(Host.Find("$1000", "Box"));

        // 32 m at one percent per 15 m gives 2%, so $1000 becomes $1020.
        Walk(Player, 8f, 4f); // 32 m
        Assert.NotNull(Host.Find("DISTANCE INFLATION: +2%"));
        Assert.NotNull(Host.Find("$1020", "Box"));
        // At 16 m the rate alone would be 1%, but the price stays $1020 because the furthest
        // distance counts.
        Walk(Player, -8f, 2f); // back to 16 m: the furthest point counts
        Assert.NotNull(Host.Find("ADD TO CART ($1020)"));
        Host.Click("ADD TO CART ($1020)");
        Assert.NotNull(Host.Find("TOTAL: <color=#FFC107>$1020</color>"));
    }

    [Fact]
    public void LockedWeaponsShowOnlyOnceTheSavedProfileHoldsTheirSkin()
    {
        // Lock gives PM and MP5 a skin, which keeps them off the shop until the profile holds it.
        void Lock()
        {
            Scene.weapons[0].skins.Add(new WeaponSkin { skinId = "pm_tiger" });
            Scene.weapons[2].skins.Add(new WeaponSkin { skinId = "mp5_black" });
        }
        Lock();
        OpenShop(); // a new profile unlocks nothing
        Assert.Equal("", Cards("PM", "MP5"));
        // With PM locked no pistol is listed, so the shotgun category comes first.
        Assert.Equal(">> CATEGORY: SHOTGUN [1]", Host.Screen.First(i => i.text.StartsWith(">> CATEGORY")).text);

        // The saved profile holds PM's skin and MP5 by name.
        Directory.CreateDirectory(Host.DataPath);
        // PM unlocks by its skin id and MP5 by its weapon name.
        File.WriteAllText(ProfileFile, "{\"unlockedSkins\":[\"pm_tiger\",\"MP5\"]}");
        Rebuild();
        // Lock runs again on the weapons of the rebuilt scene.
        Lock();
        OpenShop();
        Assert.Equal("PM,MP5", Cards("PM", "MP5"));
    }

    [Fact]
    public void MedicalTabFiltersMedkitsAndProvisions()
    {
        OpenShop();
        Host.Click("MEDKITS");
        Assert.Equal("WATER,AI-2", Cards("WATER", "AI-2")); // both lists, by price
        // Two labels read MEDKITS; the last on screen is the filter under the tab, clicked by its
        // centre.
        Host.Click(Host.Screen.Last(i => i.text == "MEDKITS").rect.center); // the filter under the tab
        Assert.Equal("AI-2", Cards("WATER", "AI-2"));
        Host.Click("PROVISIONS");
        Assert.Equal("WATER", Cards("WATER", "AI-2"));
        Host.Click("CAPACITY");
        // The CAPACITY sort puts AI-2 ahead of WATER, the opposite of the price order.
        Assert.Equal("AI-2,WATER", Cards("WATER", "AI-2"));
        Host.Click("ALL ITEMS");
        Assert.Equal("WATER,AI-2", Cards("WATER", "AI-2"));
    }

    [Fact]
    public void WheelReachesTheAssaultCategoryWhereTheFiltersSortAndTheLastWeaponIsBought()
    {
        OpenShop(3000);
        Assert.Equal("", Cards("AK-74", "M4A1", "SR-25")); // below the first view
        Vector2 view = Host.Find(">> CATEGORY: PISTOL [1]").Value.rect.center;
        // Wheel scrolls of 60 over the list, at most 20, until the M4A1 card comes into view.
        for (int i = 0; i < 20 && Host.Find("M4A1", "Label") == null; i++) Host.Scroll(view, 60f);
        Assert.Equal("AK-74,M4A1", Cards("AK-74", "M4A1")); // PRICE: the cheaper first
        Host.Click("TOP STATS");
        Assert.Equal("M4A1,AK-74", Cards("AK-74", "M4A1")); // the stronger first
        Host.Click("PRICE: LOW TO HIGH");
        Assert.Equal("AK-74,M4A1", Cards("AK-74", "M4A1"));

        // One large scroll brings the last card, SR-25, into view.
        Host.Scroll(view, 10000f); // to the end
        Host.Click("ADD TO CART ($2835)"); // SR-25, the last card
        Host.Click("CONFIRM ORDER");
        Assert.Equal(3000 - 2835, EconomyManager.Profile.totalMoney);
        Assert.Equal(Scene.weapons[5], Assert.Single(Crate.guaranteedDrops).item);
    }

    [Fact]
    public void EmptyCartAndTooLittleMoneyAreRefusedWithoutCharge()
    {
        // $999 is one short of the PM, so the order is refused.
        OpenShop(999);
        Host.Click("CONFIRM ORDER");
        Assert.NotNull(Host.Find(">> CART IS EMPTY"));

        Host.Click("ADD TO CART ($1000)");
        // A refused order keeps the cart and charges nothing, in memory or on disk, and drops no
        // crate.
        Host.Click("CONFIRM ORDER");
        Assert.NotNull(Host.Find(">> INSUFFICIENT FUNDS"));
        Assert.Contains(Host.OneShots, o => o.clip.name == "ui_error");
        Assert.NotNull(Host.Find("MANIFEST CART (1)"));
        Assert.Equal(999, EconomyManager.Profile.totalMoney);
        Assert.Equal(999, SavedMoney);
        Assert.Null(Crate);
    }

    [Fact]
    public void MoneyEarnedAndSpentIsSavedAndLoadedAgain()
    {
        // The setting is saved before play, so the reload shows that a purchase keeps the
        // profile's other fields.
        EconomyManager.Profile.worldEnvVol = 0.25f; // a setting changed and saved
        EconomyManager.SaveProfile();
        OpenShop(1800); // earned
        Assert.Equal(1800, SavedMoney);
        Host.Click("ADD TO CART ($1000)");
        Host.Click("CONFIRM ORDER"); // spent

        Rebuild();
        Assert.Equal(800, EconomyManager.Profile.totalMoney);
        Assert.Equal(0.25f, EconomyManager.Profile.worldEnvVol);
        OpenShop();
        Assert.NotNull(Host.Find("FUNDS AVAILABLE: <color=#FFC107>$800</color>"));
    }

    [Fact]
    public void VolumeSettingsScaleEnemyAndWorldSounds()
    {
        PlayerProfile p = EconomyManager.Profile;
        (p.enemyMoveVol, p.enemyHitVol, p.enemyWpnVol, p.worldEnvVol) = (0.3f, 0.6f, 0.8f, 0.5f);
        StartHost();
        EnemyAI hurt = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).First();
        // Damage is dealt so that the enemy's hit sounds are heard as well.
        hurt.TakeDamage(5f); // the player's hit
        var enemySounds = Host.OneShots.Where(o => o.source.GetComponent<EnemyAI>() != null);
        float loop = 0f, side = 0f, hit = 0f;
        CharacterController cc = Player.GetComponent<CharacterController>();
        // Up to 1800 frames of walking at 3 m/s, until the wall ambience and a bullet hit have
        // played and the enemy sounds show all three volumes.
        for (int f = 0; f < 1800 && (side == 0f || hit == 0f || enemySounds.Select(o => o.volume).Distinct().Count() < 3); f++)
        {
            cc.Move(Vector3.forward * (3f * Host.FrameTime));
            Host.Step();
            foreach (AudioSource s in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (s.isPlaying && s.clip.name.EndsWith("_loop")) loop = s.volume; // biome loop
                if (s.gameObject.name == "Ambient_Outside_Wall_Sound") side = s.volume;
                if (s.gameObject.name == "One shot audio") hit = s.volume; // a bullet's hit
            }
        }

        // Clip name prefixes pick the movement or hit volume; any other enemy clip counts as a
        // weapon sound.
        float Expected(string clip) =>
            new[] { "step", "chatter", "vault", "panic" }.Any(clip.StartsWith) ? 0.3f :
            new[] { "hurt", "armor_hit", "death", "heal" }.Any(clip.StartsWith) ? 0.6f : 0.8f;
        Assert.All(enemySounds, o => Assert.Equal(Expected(o.clip.name), o.volume));
        Assert.Equal(new[] { 0.3f, 0.6f, 0.8f }, enemySounds.Select(o => o.volume).Distinct().OrderBy(v => v));
        // The biome loop plays at 40% and the wall ambience at 60% of the world volume 0.5, and a
        // bullet hit at the full 0.5.
        Assert.Equal((0.5f * 0.4f, 0.5f * 0.6f, 0.5f), (loop, side, hit));
    }
}
