/*
 * Exercises EnemyAI's combat rules on a host session staged through EnemyTest: armour on hits,
 * kill rewards and penalties, corpse loot, provoke delays, car exit points, fire patterns,
 * movement by weapon category and gate keeper chases. Each test places its own cars and enemies
 * with Begin and Enemy. It then either calls EnemyAI methods directly or advances the game with
 * Host.Run and Until. Finally it reads network values, played one-shot sounds and the player's
 * money. Enemies sit at separate x or z positions so their cars never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;
using static EnemyAI.ActionState;
using static EnemyAI.AIState;
using static EnemyAI.EnemyTier;

public class EnemyRuleTests : EnemyTest
{
    /// <summary>
    /// 1000 damage is far above the highest starting health seen in these tests (260 for an elite),
    /// so one call always ends in Dead.
    /// </summary>
    private static void Kill(EnemyAI e) => e.TakeDamage(1000f, 100); // through any vest

    [Fact]
    public void ArmorAbsorbsHitsUntilItBreaks()
    {
        Begin(); // the vest takes 3 hits
        // The cars sit 10 m apart on x so the two enemies never share a car.
        EnemyAI elite = Enemy(Aggressor, Tier3_Elite, 0f, 200f), scav = Enemy(Aggressor, Tier1_Scavenger, 10f, 200f);

        // Traced: the elite starts at 260, so this first 40-point hit at penetration 2 is absorbed
        // in full. It also plays the armour sound once and provokes the enemy into leaving its
        // car.
        elite.TakeDamage(40f, 2);
        Assert.Equal(260f, elite.health.Value);
        Assert.Equal(1, Sounds(elite, elite.armorHitSound));
        Assert.Equal(Exiting, elite.currentAction.Value);
        elite.TakeDamage(40f, 2); // one layer left: half goes through
        // 20 of the 40 points get through: 260 - 20 = 240.
        Assert.Equal(240f, elite.health.Value);
        elite.TakeDamage(40f, 2);
        // The third hit passes in full: 240 - 40 = 200.
        Assert.Equal(200f, elite.health.Value);
        scav.TakeDamage(40f, 2); // a scavenger wears none
        // No reduction at all: 100 - 40 = 60.
        Assert.Equal(60f, scav.health.Value);
    }

    [Fact]
    public void KillsPayCiviliansCostAndTheChallengeIsLost()
    {
        Begin();
        // c1 starts as a civilian; c2 starts as an armed elite and is turned into one on the next
        // line.
        EnemyAI a = Enemy(Aggressor, Tier2_Mercenary, 0f, 200f), c1 = Enemy(Peaceful, Tier1_Scavenger, 10f, 200f), c2 = Enemy(Aggressor, Tier3_Elite, 20f, 200f);
        c2.SetState(Peaceful, Tier1_Scavenger, false); // an armed elite made a civilian keeps none of its kit

        Kill(c1);
        // Money starts at 0, so killing a civilian costs between 15 and 30; without the challenge
        // the match goes on.
        Assert.InRange(Money, -30, -15);
        Assert.False(PlayerCombat.IsMatchLost.Value);
        LootContainer corpse = c1.GetComponent<LootContainer>();
        // A civilian corpse gets its own name and carries no guaranteed drops.
        Assert.Equal("CIVILIAN CORPSE", corpse.containerName);
        Assert.Empty(corpse.guaranteedDrops);

        NetworkMenu.ChallengeNoCivilianCasualties = true;
        // Measured as a difference, because the earlier civilian kill left the total below zero.
        int before = Money;
        Kill(a);
        // The challenge changes nothing for hostile kills: an aggressor still pays between 55 and
        // 219.
        Assert.InRange(Money - before, 55, 219);
        Assert.False(PlayerCombat.IsMatchLost.Value);
        Kill(c2);
        // Under the challenge, one civilian kill loses the match at once.
        Assert.True(PlayerCombat.IsMatchLost.Value);
        Assert.Empty(c2.GetComponent<LootContainer>().guaranteedDrops);
    }

    [Fact]
    public void CorpseDropsFollowTheTier()
    {
        Begin();
        foreach (EnemyAI.EnemyTier t in new[] { Tier1_Scavenger, Tier2_Mercenary, Tier3_Elite })
        {
            // x = 0, 10 and 20 for the three tiers keeps each car apart from the others.
            EnemyAI e = Enemy(Aggressor, t, 10f * (int)t, 200f);
            // Read while the enemy is alive, so the expected magazine comes from the weapon it
            // carried.
            WeaponData w = WeaponOf(e);
            Kill(e);
            List<LootEntry> drops = e.GetComponent<LootContainer>().guaranteedDrops;
            // Elites drop two of their weapon's magazines; the other tiers drop one.
            Assert.Contains(drops, d => d.item == w.defaultMagazine && d.amount == (t == Tier3_Elite ? 2 : 1));
            // Scavengers may drop only weapon, magazine and medkit; higher tiers may also drop
            // grenade and vest. Every drop must belong to that set.
            ItemData[] carried = t == Tier1_Scavenger ? new ItemData[] { w, w.defaultMagazine, Scene.medkit } : new ItemData[] { w, w.defaultMagazine, Scene.medkit, Scene.grenade, Scene.vest };
            Assert.All(drops, d => Assert.Contains(d.item, carried));
        }
    }

    [Fact]
    public void ProvokeDelayFollowsTheTierAndAmbushersWait()
    {
        Begin();
        // The player stands in cover at z = 20, so no enemy can see them.
        Put(0f, 20f, true);
        // t1 and t2 are about 18 m ahead of the player; t3 is 18 m behind.
        EnemyAI t1 = Enemy(Aggressor, Tier1_Scavenger, -8f, 38f), t2 = Enemy(Aggressor, Tier2_Mercenary, 8f, 38f), t3 = Enemy(Aggressor, Tier3_Elite, 8f, 2f);
        // far is 25 m ahead; near is about 8.5 m off (6 m on x and 6 m on z).
        EnemyAI far = Enemy(Ambusher, Tier1_Scavenger, 0f, 45f), near = Enemy(Ambusher, Tier1_Scavenger, -6f, 26f);
        Func<EnemyAI, bool> seated = e => e.currentAction.Value == Seated;

        // After 0.3 s, only the elite and the nearby ambusher have left their cars.
        Host.Run(0.3f);
        Assert.False(seated(t3) || seated(near));
        Assert.True(seated(t2) && seated(t1) && seated(far));
        // At 0.45 s the mercenary still sits; by 0.75 s it has left.
        Host.Run(0.15f);
        Assert.True(seated(t2));
        Host.Run(0.3f);
        Assert.False(seated(t2));
        // At 2.4 s the scavenger still sits; by 2.8 s it has left.
        Host.Run(1.65f);
        Assert.True(seated(t1));
        Host.Run(0.4f);
        Assert.False(seated(t1));
        Assert.True(seated(far)); // 25 m off, the player behind it

        Put(0f, 60f, true); // the player passes it
        // Once the player is past it, the distant ambusher leaves within 0.3 s.
        Host.Run(0.3f);
        Assert.False(seated(far));
    }

    [Fact]
    public void ExitPointsAreClaimedFreedOrFallBack()
    {
        Begin();
        CarSeats car = Car(0f, 100f), other = Car(20f, 100f);
        // Two approach points 3 m to either side of the car, slightly ahead of its centre.
        Vector3 left = car.transform.position + new Vector3(-3f, 0f, 0.3f), right = car.transform.position + new Vector3(3f, 0f, 0.3f);
        // A claimed index must return exactly that exit point. An index of -1 means a fallback
        // point 2.2 to 3.2 m from the car's centre, on the same side as the caller.
        int Exit(CarSeats c, Vector3 from, bool fallback = false)
        {
            Vector3 p = c.GetValidFreeExitPosition(from, out int i);
            if (i >= 0) Assert.Equal(c.exitPoints[i].position, p);
            else Assert.True(Flat(p, c.transform.position) >= 2.2f && Flat(p, c.transform.position) <= 3.2f && (p.x < c.transform.position.x) == (from.x < c.transform.position.x));
            return i;
        }

        // Every call claims its point. The third left-side request therefore gets exit 2, and the
        // fourth finds none free and falls back.
        Assert.Equal(new[] { 0, 1, 2, -1 }, new[] { Exit(car, left), Exit(car, right), Exit(car, left), Exit(car, left) });
        Host.Run(1.7f);
        // Claims still hold after 1.7 s.
        Assert.Equal(-1, Exit(car, left));
        Host.Run(0.2f);
        // By 1.9 s the claims are released, so exit 0 is handed out again.
        Assert.Equal(0, Exit(car, left));

        // A plain collider standing on exit 0 makes that point unusable.
        new GameObject("Barrier").AddComponent<BoxCollider>().transform.position = other.exitPoints[0].position;
        Object.Instantiate(Scene.cratePrefab, other.exitPoints[1].position, Quaternion.identity); // loot does not block
        // With exit 0 blocked, the left-side request goes to exit 2.
        Assert.Equal(2, Exit(other, other.transform.position + new Vector3(-3f, 0f, 0.3f)));
        // The crate on exit 1 does not stop it from being claimed.
        Assert.Equal(1, Exit(other, other.transform.position + new Vector3(3f, 0f, 0.3f)));
    }

    [Fact]
    public void BurstAutoAndSingleFireWithAReload()
    {
        Begin();
        Put(0f, 10f);
        Combat.currentHP.Value = 1e5f; // a player who outlasts the magazine
        Scene.enemyPrefab.GetComponent<EnemyAI>().possibleExplosives = null; // no grenade breaks the fire
        EnemyAI e = Enemy(Aggressor, Tier2_Mercenary, 3f, 22f);
        e.firePattern.Value = EnemyAI.FirePattern.Burst;
        WeaponData w = WeaponOf(e);
        MagazineData mag = (MagazineData)w.defaultMagazine;
        List<float> shots = new List<float>();
        // Steps the game and records the current time whenever the enemy's fire-sound count
        // exceeds the shots recorded so far. It fails if the condition does not hold within 8 s.
        void Fire(Func<bool> until) => Until(() =>
        {
            if (Sounds(e, w.fireSound) > shots.Count) shots.Add(Time.time);
            return until();
        }, 8f);
        // Gives shots[i+1] - shots[i] for each i from 'from' up to 'to' - 1.
        float[] Gaps(int from, int to) => Enumerable.Range(from, to - from).Select(i => shots[i + 1] - shots[i]).ToArray();

        Fire(() => shots.Count == 6);
        float[] gaps = Gaps(0, 5); // two bursts of three
        // Within a burst, shots come less than 0.15 s apart; between the two bursts the pause is
        // at least 0.5 s.
        Assert.Equal(new[] { true, true, false, true, true }, gaps.Select(g => g < 0.15f));
        Assert.True(gaps[2] >= 0.5f);

        e.firePattern.Value = EnemyAI.FirePattern.Auto;
        // The magazine is not refilled when the pattern changes, so the six burst shots count
        // toward the reload below.
        Fire(() => Sounds(e, mag.reloadOutSound) == 1);
        // Burst and auto shots together empty exactly one magazine.
        Assert.Equal(mag.maxCapacity, shots.Count);
        // Starting at index 6 leaves out the gap between the last burst shot and the first auto
        // shot.
        Assert.All(Gaps(6, shots.Count - 1), g => Assert.InRange(g, w.fireRate, w.fireRate + 0.05f));

        e.firePattern.Value = EnemyAI.FirePattern.Single;
        Fire(() => shots.Count == mag.maxCapacity + 3);
        Assert.Equal(1, Sounds(e, mag.reloadInSound));
        // This is the single gap spanning the reload: the last shot of the magazine to the first
        // shot after it.
        Assert.True(Gaps(mag.maxCapacity - 1, mag.maxCapacity)[0] >= w.reloadTime);
        // Single shots fall between 0.25 and 0.62 s apart.
        Assert.All(Gaps(mag.maxCapacity, shots.Count - 1), g => Assert.InRange(g, 0.25f, 0.62f));
    }

    [Fact]
    public void MovementFollowsTheWeaponCategory()
    {
        Begin();
        Put(0f, 20f, true);
        Scene.enemyPrefab.GetComponent<EnemyAI>().possibleExplosives = null; // no grenade blasts send them to cover
        EnemyAI shotgun = Enemy(Aggressor, Tier1_Scavenger, -4f, 31f), marksman = Enemy(Aggressor, Tier3_Elite, 4f, 10f);
        foreach (EnemyAI e in new[] { shotgun, marksman })
        {
            // Index 1 selects the weapon whose category each tier is asserted to have below.
            e.weaponIndex.Value = 1;
            e.TakeDamage(1f); // stray hits get them out of their cars
        }
        Assert.Equal(WeaponCategory.Shotgun, WeaponOf(shotgun).category);
        Assert.Equal(WeaponCategory.Marksman, WeaponOf(marksman).category);

        // from about 12 and 10 m: the shotgun closes in, the marksman backs off
        Until(() => Flat(shotgun.transform.position, Player.transform.position) < 6f && Flat(marksman.transform.position, Player.transform.position) > 16f, 6f);
    }

    [Fact]
    public void GateKeeperChasesAndCountsKills()
    {
        // Traffic is turned off before the first frame, so no road cars appear.
        Scene.highway.carChancePerLane = 0f;
        Host.Step();
        // The mode is chosen from the menu before the host starts.
        Host.Click("GATE KEEPER MODE");
        StartHost();
        Put(0f, 20f);
        // 95 m off to the side of the player.
        EnemyAI a = Enemy(Aggressor, Tier1_Scavenger, 95f, 20f);
        a.TakeDamage(1f); // a stray hit gets it out of its car
        Until(() => a.currentAction.Value == Fighting, 1f);
        float d = Flat(a.transform.position, Player.transform.position);
        Host.Run(3f);
        // In gate keeper mode the enemy closes at least 8 m in 3 s.
        Assert.True(Flat(a.transform.position, Player.transform.position) < d - 8f);
        Kill(a);
        Assert.Equal(1, Scene.highway.enemiesKilled);

        // With the mode off, the kill counter below is not incremented either.
        NetworkMenu.IsGateKeeperMode = false;
        EnemyAI b = Enemy(Aggressor, Tier1_Scavenger, -95f, 20f);
        b.TakeDamage(1f);
        Until(() => b.currentAction.Value == Fighting, 1f);
        Vector3 p = b.transform.position;
        Host.Run(3f);
        Assert.Equal(p, b.transform.position); // out of sight range, no chase
        Kill(b);
        Assert.Equal(1, Scene.highway.enemiesKilled);
    }
}
