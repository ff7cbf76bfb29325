/*
 * Provides the shared staging for enemy tests and checks single-enemy behaviours end to end.
 * EnemyTest places the player and optional cover, spawns cars and seated enemies, fires real
 * bullets at an enemy and waits on conditions frame by frame. The tests then read network
 * variables, loot containers, played sounds, money and screen text. Each car and enemy is spawned
 * as a network object before the enemy's state is set, and every enemy starts at its car's first
 * seat. One test joins as a client instead, to check that corpse money can be taken only once.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;
using static EnemyAI.ActionState;
using static EnemyAI.AIState;
using static EnemyAI.EnemyTier;

/// <summary>Staging shared by the enemy tests: cars and enemies placed as HighwayManager places them.</summary>
public abstract class EnemyTest : GameTest
{
    /// <summary>
    /// Created on the first Put that asks for cover and reused for the rest of the test.
    /// </summary>
    private GameObject _cover;

    protected static int Money => EconomyManager.Profile.totalMoney;

    /// <summary>HOST with no road traffic, so each test stages its own cars.</summary>
    protected void Begin()
    {
        Scene.highway.carChancePerLane = 0f;
        StartHost();
    }

    /// <summary>Places the player; with cover, inside a concrete box that stops enemy sight lines (not grenades).</summary>
    protected void Put(float x, float z, bool cover = false)
    {
        Player.transform.position = new Vector3(x, 0f, z);
        if (cover && _cover == null) (_cover = new GameObject("Cover")).AddComponent<BoxCollider>().size = Vector3.one * 3f;
        // Once the box exists, it follows every later Put, including calls that pass cover =
        // false. It is centred 1 m above the player's feet.
        if (_cover != null) _cover.transform.position = Player.transform.position + Vector3.up;
    }

    protected CarSeats Car(float x, float z)
    {
        GameObject car = Object.Instantiate(Scene.carPrefab, new Vector3(x, 0f, z), Quaternion.identity);
        // Spawned as a network object, like every car and enemy these helpers create.
        car.GetComponent<NetworkObject>().Spawn();
        return car.GetComponent<CarSeats>();
    }

    protected EnemyAI Seat(CarSeats car, EnemyAI.AIState a, EnemyAI.EnemyTier t, bool exploder = false)
    {
        // Every enemy starts at seat 0, so two enemies seated in one car share the same position.
        GameObject go = Object.Instantiate(Scene.enemyPrefab, car.seatPoints[0].position, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        EnemyAI e = go.GetComponent<EnemyAI>();
        // The state is applied only after the spawn above.
        e.SetState(a, t, exploder);
        return e;
    }

    protected EnemyAI Enemy(EnemyAI.AIState a, EnemyAI.EnemyTier t, float x, float z, bool exploder = false) => Seat(Car(x, z), a, t, exploder);

    /// <summary>The player fires bullets of the weapon (SR-25 by default) at the enemy's body until the condition holds.</summary>
    protected void Shoot(EnemyAI e, Func<bool> until, WeaponData w = null)
    {
        w ??= Scene.weapons[5];
        // Fires at most 30 bullets and stops as soon as the condition holds.
        for (int i = 0; i < 30 && !until(); i++)
        {
            // Each shot leaves from 1.6 m above the player's feet and aims 1.2 m above the
            // enemy's, at its body.
            Vector3 from = Player.transform.position + Vector3.up * 1.6f;
            GameObject b = Object.Instantiate(w.bulletPrefab, from, Quaternion.identity);
            b.GetComponent<PhysicalBullet>().Setup(e.transform.position + Vector3.up * 1.2f - from, w.bulletSpeed, w.bulletDrop, w.damage, w.armorPenetration,
                w.decalPrefab, w.decalScale, w.bloodPrefab, w.bloodScale, w.bulletScale, true, Player, w.bulletHitFlesh, w.bulletHitEnv);
            // Waits for this bullet to be destroyed before firing the next, so only one is in
            // flight at a time.
            Until(() => b == null, 5f);
        }
        // The test fails if 30 bullets were not enough.
        Assert.True(until());
    }

    protected static void Until(Func<bool> done, float seconds = 10f)
    {
        // The condition is checked before each step, so a condition that is already true costs no
        // frame. t counts simulated time in frames of Host.FrameTime.
        for (float t = 0f; !done(); t += Host.FrameTime)
        {
            Assert.True(t < seconds, "timed out");
            Host.Step();
        }
    }

    /// <summary>
    /// Picks the enemy's weapon among those of its own tier, by weaponIndex. Unarmed enemies hold
    /// -1, and ElementAt throws on that index.
    /// </summary>
    protected WeaponData WeaponOf(EnemyAI e) => Scene.weapons.Where(w => (int)w.weaponTier == (int)e.currentTier.Value).ElementAt(e.weaponIndex.Value);
    /// <summary>
    /// Counts only one-shots played from this enemy's own GameObject with exactly this clip.
    /// </summary>
    protected static int Sounds(EnemyAI e, AudioClip clip) => Host.OneShots.Count(s => s.source.gameObject == e.gameObject && s.clip == clip);
    /// <summary>
    /// Horizontal distance that ignores height, e.g. (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    protected static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
    /// <summary>
    /// Gives the Combat action state a name that does not clash with the Combat member the tests
    /// read player HP from.
    /// </summary>
    protected const EnemyAI.ActionState Fighting = EnemyAI.ActionState.Combat;
}

public class EnemyTests : EnemyTest
{
    [Fact] // Job 11
    public void TrafficSeatsEnemiesConfiguredByTierAndBiome()
    {
        StartHost();
        Put(200f, 2000f); // far off the road's side, deep in: the road catches up one chunk a frame
        // 0.7 s gives the road time to reach the player before anything is counted.
        Host.Run(0.7f);

        CarSeats[] cars = Object.FindObjectsByType<CarSeats>(FindObjectsSortMode.None);
        EnemyAI[] enemies = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None);
        // Equal counts, together with the one-to-one match below, mean each car carries exactly
        // one enemy.
        Assert.True(cars.Length > 5 && cars.Length == enemies.Length);
        Assert.True(enemies.Select(e => e.currentTier.Value).Distinct().Count() > 1);
        foreach (EnemyAI e in enemies)
        {
            // Each enemy must sit exactly on the first seat of one and only one car.
            CarSeats car = Assert.Single(cars, c => c.seatPoints[0].position == e.transform.position);
            EnemyAI.EnemyTier t = e.currentTier.Value;
            Assert.Equal(Seated, e.currentAction.Value);
            // The tier's value indexes the table: 0 gives 100, 1 gives 160, 2 gives 260.
            Assert.Equal(new[] { 100f, 160f, 260f }[(int)t], e.health.Value);
            BiomeData biome = Scene.highway.GetBiomeAtZ(car.transform.position.z);
            // Civilians use the biome's tier-1 skins and kamikazes its exploder skins; everyone
            // else uses the skins of their own tier.
            EnemySkinConfig[] skins = e.archetype.Value == Peaceful ? biome.biomeSkinsTier1 : e.archetype.Value == Kamikaze ? biome.biomeSkinsExploder
                : new[] { biome.biomeSkinsTier1, biome.biomeSkinsTier2, biome.biomeSkinsTier3 }[(int)t];
            Assert.Contains(skins, s => s.skinSprite == e.spriteRenderer.sprite);
            if (e.archetype.Value == Peaceful || e.archetype.Value == Kamikaze)
            {
                // Civilians and kamikazes carry no weapon, so WeaponOf is not called for them.
                Assert.Equal(-1, e.weaponIndex.Value);
                continue;
            }
            Assert.Equal(WeaponOf(e).icon, e.weaponSpriteRenderer.sprite.texture);
            EnemyAI.FirePattern f = e.firePattern.Value;
            // Scavengers fire single shots and elites fire on auto; mercenaries use any pattern
            // except single.
            Assert.True(t == Tier1_Scavenger ? f == EnemyAI.FirePattern.Single : t == Tier3_Elite ? f == EnemyAI.FirePattern.Auto : f != EnemyAI.FirePattern.Single);
        }
    }

    [Fact] // Job 12
    public void TwoLeaversTakeDifferentDoors()
    {
        Begin();
        // Hidden in cover, so the enemies leave the car without shooting.
        Put(0f, 10f, true);
        CarSeats car = Car(0f, 30f);
        EnemyAI[] two = { Seat(car, Aggressor, Tier3_Elite), Seat(car, Aggressor, Tier3_Elite) }; // both on the front bench
        Vector3?[] landed = new Vector3?[2];

        Until(() =>
        {
            // ??= keeps the position from the frame each enemy first reached Fighting.
            for (int i = 0; i < 2; i++) landed[i] ??= two[i].currentAction.Value == Fighting ? two[i].transform.position : null;
            return landed.All(p => p != null);
        }, 2f);

        // Sorted by x, the two landing points must be exits 0 and 1, which places exit 0 on the
        // lower-x side.
        Assert.Equal(new[] { car.exitPoints[0].position, car.exitPoints[1].position }, landed.Select(p => p.Value).OrderBy(p => p.x));
    }

    [Fact] // Job 13
    public void ProvokedEnemyLeavesItsCarAndFights()
    {
        Begin();
        Put(0f, 10f, true);
        CarSeats car = Car(0f, 30f);
        EnemyAI e = Seat(car, Aggressor, Tier2_Mercenary);
        LootContainer loot = car.GetComponent<LootContainer>();
        // The car's loot stays closed while someone is in it.
        Assert.False(loot.isSearchable.Value);

        Until(() => e.currentAction.Value == Fighting, 2f);

        // On entering Fighting, the enemy stands exactly on one of the car's exit points.
        Assert.Contains(car.exitPoints, p => p.position == e.transform.position);
        Assert.True(e.isWeaponDrawn.Value);
        Assert.True(loot.isSearchable.Value);
        Assert.Equal("ABANDONED CAR", loot.containerName);
    }

    [Fact] // Job 14
    public void ArmedEnemyShootsThePlayer()
    {
        Begin();
        Put(0f, 10f);
        EnemyAI e = Enemy(Aggressor, Tier2_Mercenary, 3f, 25f);
        WeaponData w = WeaponOf(e);

        // First waits for a bullet to exist, then for it to reach the player, who starts at 100
        // HP.
        Until(() => Object.FindObjectsByType<PhysicalBullet>(FindObjectsSortMode.None).Length > 0, 4f);
        Until(() => Combat.currentHP.Value < 100f, 4f);

        float lost = 100f - Combat.currentHP.Value;
        // The loss must be a whole multiple of the weapon's damage (checked to 3 decimals), so
        // every hit lands at full damage.
        Assert.Equal(0f, lost % w.damage, 3);
        Assert.True(Sounds(e, w.fireSound) > 0);
    }

    [Fact] // Job 15
    public void HitsKillAnEnemyThatPaysAndLeavesACorpse()
    {
        Begin();
        Put(0f, 10f, true);
        EnemyAI e = Enemy(Aggressor, Tier1_Scavenger, 3f, 22f);
        WeaponData w = WeaponOf(e);

        Shoot(e, () => e.health.Value < 100f);
        // One bullet takes the scavenger from 100 to 55, i.e. 45 damage.
        Assert.Equal(55f, e.health.Value);
        Shoot(e, () => e.currentAction.Value == Dead);

        // Money starts at 0, so the kill reward lies between 55 and 219.
        Assert.InRange(Money, 55, 219);
        LootContainer corpse = e.GetComponent<LootContainer>();
        Assert.True(corpse.isSearchable.Value);
        Assert.Equal("CORPSE", corpse.containerName);
        Assert.Contains(corpse.guaranteedDrops, d => d.item == w.defaultMagazine && d.amount == 1);
    }

    [Fact] // Job 16
    public void KamikazeRunsInAndBlowsUp()
    {
        Begin();
        Put(0f, 20f);
        EnemyAI k = Enemy(Aggressor, Tier3_Elite, 0f, 35f, exploder: true);
        EnemyAI civilian = Enemy(Peaceful, Tier1_Scavenger, -3f, 21f);
        // The exploder flag overrides the archetype that was asked for.
        Assert.Equal(Kamikaze, k.archetype.Value);

        Until(() => k.currentAction.Value == Dead, 8f);

        float d = Vector3.Distance(k.transform.position, Player.transform.position);
        // It blows up within 45% of the 6 m radius, i.e. 2.7 m.
        Assert.True(d <= 6f * 0.45f);
        // Damage falls off linearly to zero at 6 m from a peak of 150: at d = 2.4 it deals 150 ×
        // 0.6 = 90, leaving 10 HP.
        Assert.Equal(100f - 150f * (1f - d / 6f), Combat.currentHP.Value, 2);
        // The blast also hurts the nearby civilian.
        Assert.True(civilian.health.Value < 100f);
        LootContainer loot = k.GetComponent<LootContainer>();
        // A kamikaze leaves a corpse that cannot be searched and carries nothing.
        Assert.False(loot.isSearchable.Value);
        Assert.Empty(loot.guaranteedDrops);
    }

    [Fact] // Job 17
    public void EliteThrowsAGrenadeThatHurtsByDistance()
    {
        Begin();
        Put(0f, 20f, true);
        EnemyAI e = Enemy(Aggressor, Tier3_Elite, 2f, 38f);

        NetworkExplosive g = null;
        // The grenade is captured inside the condition the first time one exists.
        Until(() => (g = Object.FindFirstObjectByType<NetworkExplosive>()) != null, 8f);
        float thrown = Time.time;
        Vector3 start = g.transform.position, last = start, by = e.transform.position;
        // Tracks the grenade until it is destroyed, so last holds the position where it went off.
        Until(() => { if (g != null) last = g.transform.position; return g == null; }, 4f);

        // Fuse of 2.5 s, compared to one decimal place.
        Assert.Equal(2.5f, Time.time - thrown, 1);
        // Thrown from within 1 m of the elite and carried more than 6 m.
        Assert.True(Flat(start, by) < 1f && Flat(last, start) > 6f);
        float d = Vector3.Distance(last, Player.transform.position);
        // Linear falloff from 90 to zero at 6 m, with no reduction from the cover: at d = 3 it
        // deals 45, leaving 55 HP.
        Assert.Equal(100f - 90f * (1f - d / 6f), Combat.currentHP.Value, 2);
    }

    [Fact] // Job 18
    public void WoundedEnemyHealsInCoverAndFightsOn()
    {
        Begin();
        Put(0f, 20f, true);
        EnemyAI e = Enemy(Aggressor, Tier3_Elite, 0f, 35f);
        Until(() => e.currentAction.Value == Fighting, 2f);

        // 45% of 260 is 117, the health at which the enemy breaks off to heal.
        Shoot(e, () => e.health.Value <= 260f * 0.45f);
        Until(() => e.currentAction.Value == Healing, 1f);
        Vector3 from = e.transform.position;
        Until(() => e.currentAction.Value == Fighting, 10f);

        Assert.Equal(260f, e.health.Value);
        Assert.True(e.isWeaponDrawn.Value);
        // The enemy heals somewhere more than 5 m from where it was when healing began.
        Assert.True(Flat(from, e.transform.position) > 5f);
        Assert.Equal(1, Sounds(e, e.healSound));
    }

    [Fact] // Job 19
    public void TricksterHidesInACarOrTurnsAggressor()
    {
        Begin();
        // The player stands between the two cars: carA is 17 m behind on z, carB is 18 m ahead.
        Put(0f, 27f, true);
        CarSeats carA = Car(-5f, 10f), carB = Car(5f, 45f);
        EnemyAI a = Seat(carA, Trickster, Tier2_Mercenary), b = Seat(carB, Trickster, Tier2_Mercenary);
        Until(() => a.currentAction.Value == Fighting && b.currentAction.Value == Fighting, 2f);
        // b loses its car while standing outside it.
        carB.GetComponent<NetworkObject>().Despawn();

        Shoot(a, () => a.health.Value < 120f);
        // Once hurt below 120 of its 160, a trickster with a car goes back to a seat in that car.
        Until(() => a.currentAction.Value == Seated, 1f);
        Assert.Contains(carA.seatPoints, s => s.position == a.transform.position);

        Shoot(b, () => b.health.Value < 120f);
        // With no car to hide in, the hurt trickster turns into an aggressor and keeps fighting.
        Until(() => b.archetype.Value == Aggressor, 1f);
        Assert.Equal(Fighting, b.currentAction.Value);
    }

    [Fact] // Job 20
    public void HurtCivilianFleesAndIsRescued()
    {
        Begin();
        Put(0f, 12f);
        CarSeats car = Car(0f, 20f);
        EnemyAI c = Seat(car, Peaceful, Tier1_Scavenger);
        Host.Run(3f);
        // Unprovoked, the civilian stays in its car.
        Assert.Equal(Seated, c.currentAction.Value);

        Shoot(c, () => c.health.Value < 100f, Scene.weapons[0]);
        // Once hurt, it runs more than 5 m from the car within 5 s.
        Until(() => Flat(c.transform.position, car.transform.position) > 5f, 5f);
        Vector3 p = c.transform.position;
        // Standing 2 m beside the civilian puts them within rescue reach.
        Put(p.x + 2f, p.z);
        Host.Press(KeyCode.F);
        Host.Step();

        // The rescue pays between 60 and 79, and the exact amount is shown on screen.
        Assert.InRange(Money, 60, 79);
        Assert.Contains($">> SECURED CIVILIAN: +${Money}", Host.ScreenText);
        // A rescued civilian is moved to y = -1000 rather than destroyed.
        Assert.Equal(-1000f, c.transform.position.y);
        int paid = Money;
        c.RescueCivilianServerRpc(); // sent again: the civilian has gone
        Assert.Equal(paid, Money);
    }

    [Fact] // Job 21
    public void ClientTakesCorpseMoneyOnce()
    {
        // The corpse is set up before any session exists; it is marked Dead with its position
        // already synced.
        EnemyAI corpse = Object.Instantiate(Scene.enemyPrefab, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<EnemyAI>();
        corpse.netPosition.Value = corpse.transform.position;
        corpse.currentAction.Value = Dead;
        Host.Step();
        Host.Click("CLIENT");
        // The test now runs as a client, not as the server.
        Assert.True(corpse.IsSpawned && !corpse.IsServer);

        Host.Press(KeyCode.F);
        Host.Step();
        Assert.Equal(0, Money); // 5 m away
        // 3 m away, within reach.
        Put(0f, 2f);
        Host.Press(KeyCode.F);
        Host.Step();
        int found = Money;
        // Corpse money lies between 10 and 179, and the exact amount is shown on screen.
        Assert.InRange(found, 10, 179);
        Assert.Contains($">> FOUND ${found}", Host.ScreenText);
        Host.Press(KeyCode.F);
        Host.Step();
        // A second press on the same corpse pays nothing.
        Assert.Equal(found, Money);
    }
}
