using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SaveGame;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test loads the level through the example's own scene and drives it with the commands a user types.
/// </summary>
public class LevelTests
{
    readonly StringWriter output = new StringWriter();

    public LevelTests()
    {
        // Sound, ad, event and scene calls are checked as lines of this console output, so each
        // test gets its own fresh writer.
        Console.SetOut(output);
        // Prefs, the save profile, the skin, the shop flag and the random seed are static. Tests
        // run one at a time, so each test starts from the same state and the spawn rolls repeat.
        PlayerPrefs.DeleteAll();
        SaveProfileManager.ResetTrigger();
        SaveProfileManager.skin.Number = 0;
        ShopForward.goShop = false;
        UnityEngine.Random.InitState(1);
    }

    static Player Ship => Level.player;
    static LevelController Controller => Level.controller;

    /// <summary>A run after the tutorial was seen, played until time runs.</summary>
    static void Play()
    {
        // Without this flag the tutorial holds the time scale at 0 until it has been tapped
        // through.
        PlayerPrefs.SetInt("TutorialWasShown", 1);
        Host.Start();
        // The level stays frozen behind the loading panel until after 5 seconds (see the first
        // test), so 5.1 is the earliest time at which it runs.
        Host.PlayTo(5.1);
    }

    static void Wait(double seconds) => Host.PlayTo(Host.Seconds + seconds);
    static void Do(string command) => Host.Run($"{Host.Seconds} {command}");

    static void Tap(Vector3 world)
    {
        Do($"down {(world.x + 20) * 10} {(world.z + 40) * 10}");
        Wait(0.04);
        Do("up");
        Wait(0.04);
    }

    static void Touch(Component thing)
    {
        // Only x and z are copied. The wait lets the contact be processed.
        Ship.transform.position = new Vector3(thing.transform.position.x, 0, thing.transform.position.z);
        Wait(0.04);
    }

    /// <summary>
    /// Names must match the private field names exactly as they are spelled.
    /// </summary>
    static T Get<T>(object target, string name) => (T)Level.Field(target.GetType(), name).GetValue(target);
    static void Set(object target, string name, object value) => Level.Set(target, name, value);

    static T Spawn<T>(Vector3 position, float velocity = 0, bool inLevel = false) where T : Bot
    {
        // Uses the first prefab of type T. With inLevel the bot is parented under the controller,
        // like the bots the controller spawns itself.
        var bot = Object.Instantiate(Get<List<Bot>>(Controller, "_botPrefabs").OfType<T>().First(), position, Quaternion.identity,
            inLevel ? Controller.transform : null);
        bot.velocity = velocity;
        return bot;
    }

    /// <summary>
    /// Gives degrees measured from +z toward +x: 0 faces +z and 90 faces +x.
    /// </summary>
    static float Heading(Transform t) => MathF.Atan2(t.forward.x, t.forward.z) * 180 / MathF.PI;
    static int LoyaltySlotsLit => Enumerable.Range(0, 10).Count(i => Ship.LoyalityBar.transform.GetChild(i).GetComponent<Image>().enabled);
    static IntReactiveProperty Loyalty => Get<IntReactiveProperty>(Ship, "Loyality");
    /// <summary>
    /// A loss needs both the window to be shown and time to be stopped.
    /// </summary>
    static bool Lost => Level.loseWindow.activeSelf && Time.timeScale == 0;

    [Fact]
    public void LevelStartsFrozenBehindTheLoadingPanelAndKeepsTheNearestFourCamerasOn()
    {
        PlayerPrefs.SetInt("TutorialWasShown", 1);
        Host.Start();
        Host.PlayTo(4.9);
        Assert.Equal(0, Time.timeScale);
        Assert.True(Level.loadingPanel.activeSelf);
        Host.PlayTo(5.1);
        Assert.False(Level.loadingPanel.activeSelf);
        Assert.Equal(1, Time.timeScale);
        Assert.Equal("(-20.0, -1.0, -40.0) (20.0, -1.0, 40.0)", string.Join(" ", LevelController.levelConstraints));

        var cameras = Get<List<Camera>>(Controller, "_cameras");
        // Camera positions are sorted by x and then z, and rounded, so the string compares
        // independently of list order and float noise.
        string On() => string.Join(" ", cameras.Where(c => c.gameObject.activeSelf).Select(c => c.transform.position).OrderBy(p => p.x).ThenBy(p => p.z)
            .Select(p => $"{(int)MathF.Round(p.x)},{(int)MathF.Round(p.z)}"));
        Assert.Equal("-40,0 0,-80 0,80 40,0", On());
        Ship.transform.position = new Vector3(19, 0, 39);
        Wait(0.04);
        // Moving to the corner swaps the camera at 0,-80 for the one at 40,80.
        Assert.Equal("-40,0 0,80 40,0 40,80", On());
    }

    [Fact]
    public void TutorialPagesOnEachTapThenTimeRunsAndLaterRunsSkipIt()
    {
        Host.Start();
        Host.PlayTo(5.1);
        for (var panel = 0; panel < 3; panel++)
        {
            Assert.Equal(panel, Level.tutorPanels.FindIndex(p => p.activeSelf));
            Assert.Equal(0, Time.timeScale);
            Tap(Vector3.zero);
            Wait(0.04);
        }
        Assert.False(Level.tutor.activeSelf);
        Assert.Equal(1, Time.timeScale);

        // The tutorial flag saved by the first run stays set, so this run skips the tutorial.
        Host.Start();
        Host.PlayTo(5.1);
        Assert.False(Level.tutor.activeSelf);
        Assert.DoesNotContain(Level.tutorPanels, p => p.activeSelf);
        Assert.Equal(1, Time.timeScale);
    }

    [Fact]
    public void ShipSailsAtItsSpeedTurnsRightReleasedLeftPressedAndWraps()
    {
        Play();
        var (start, heading) = (Ship.transform.position, Heading(Ship.transform));
        Wait(1);
        // One second of sailing covers about 8 units.
        Assert.InRange((Ship.transform.position - start).magnitude, 7.8f, 8.2f);
        // Released, the ship turns right at about 8 degrees a second. Held down, it turns left at
        // the same rate and cancels that turn.
        Assert.Equal(heading + 8, Heading(Ship.transform), 1);
        Do("down 200 790");
        Wait(1);
        Assert.Equal(heading, Heading(Ship.transform), 1);
        Do("up");
        Ship.transform.position = new Vector3(20.5f, 0, 20);
        Wait(0.04);
        // Crossing the x = 20 border brings the ship back in at the opposite side.
        Assert.InRange(Ship.transform.position.x, -20, -19.5f);
    }

    [Fact]
    public void TapFiresAMissileThatSplashesAfterASecondOrHurtsTheBotItHits()
    {
        Play();
        Tap(new Vector3(10, 0, 30));
        var missile = Object.FindObjectOfType<Missile>();
        var toTarget = (new Vector3(10, 0, 30) - missile.transform.position).normalized;
        Assert.InRange((missile.GetComponent<Rigidbody>().velocity / Ship.missileVelocity - toTarget).magnitude, 0, 0.05f);
        Wait(1.1);
        Assert.False(missile);

        var police = Spawn<PoliceShip>(Ship.transform.position + new Vector3(0, 0, 6));
        Tap(police.transform.position);
        Wait(0.5);
        Assert.Equal(50, Get<FloatReactiveProperty>(police, "Health").Value);
        Assert.DoesNotContain(Object.FindObjectsOfType<Missile>(), m => m.owner == Ship.gameObject);
    }

    [Fact]
    public void SavedSkinPicksTheShipsModelHealthDamageAndSpeed()
    {
        SaveProfileManager.skin.Number = 1;
        Play();
        Assert.Equal("Cruiser", Ship.transform.GetChild(1).gameObject.name);
        Assert.Equal(12, Ship.velocity);
        Assert.Equal(100, Get<float>(Ship, "Damage"));
        Ship.SufferDamage(50);
        Wait(0.04);
        // The Cruiser has 200 health, so 50 damage leaves 1 - 50/200 = 0.75 of the bar.
        Assert.Equal(0.75f, Ship.HealthBar.fillAmount);
    }

    [Fact]
    public void HealthAndLoyaltyBarsFollowAndLoyaltyRunningOutLoses()
    {
        Play();
        Ship.SufferDamage(30);
        // The default ship has 100 health, so 30 damage leaves 0.7.
        Assert.Equal(0.7f, Ship.HealthBar.fillAmount, 3);
        Assert.Equal(6, LoyaltySlotsLit);
        Wait(10);
        Assert.Equal(5, LoyaltySlotsLit);
        Loyalty.Value = 0;
        Assert.False(Lost);
        Wait(10);
        Assert.True(Lost);
    }

    [Fact]
    public void LoyaltyBarLightsSlotsOnARiseAndDarkensThemOnAFall()
    {
        Play();
        Loyalty.Value = 2;
        // The bar lights one slot more than the loyalty value: 2 lights 3 slots and 4 lights 5.
        Assert.Equal(3, LoyaltySlotsLit);
        Loyalty.Value = 4;
        Assert.Equal(5, LoyaltySlotsLit);
    }

    [Fact]
    public void BotsSpawnEveryTenSecondsFromTheSpawnPointsAtMostFourActive()
    {
        Play();
        // The ship is disabled so that no bot can reach it and end the run.
        Ship.gameObject.SetActive(false);
        Wait(10);
        var bot = Assert.Single(Object.FindObjectsOfType<Bot>());
        Assert.IsType<Citizen>(bot);
        Assert.Same(Controller.transform, bot.transform.parent);
        var spawns = Get<GameObject>(Controller, "_foodDummiesContainer").transform;
        Assert.Contains(Enumerable.Range(0, 4), i => (spawns.GetChild(i).position - bot.transform.position).magnitude < 0.5f);
        // Fifty seconds gives five spawn ticks, but no more than four bots are active.
        Wait(40);
        Assert.Equal(4, Object.FindObjectsOfType<Bot>().Length);
    }

    [Fact]
    public void SpawnWeightGrowsWithDifficulty()
    {
        Play();
        Ship.gameObject.SetActive(false);
        var spawn = typeof(LevelController).GetMethod("SpawnBot", BindingFlags.Instance | BindingFlags.NonPublic);
        Set(Controller, "difficultyLevel", 1);
        for (var i = 0; i < 10; i++) spawn.Invoke(Controller, null);
        Assert.All(Get<List<Bot>>(Controller, "_bots"), b => Assert.IsType<Citizen>(b));
        Set(Controller, "difficultyLevel", 2);
        for (var i = 0; i < 60; i++) spawn.Invoke(Controller, null);
        // The first ten bots were spawned at difficulty 1 and are skipped. The range of 30..50
        // police out of 60 relies on the fixed seed set in the constructor.
        Assert.InRange(Get<List<Bot>>(Controller, "_bots").Skip(10).Count(b => b is PoliceShip), 30, 50);
    }

    [Fact]
    public void CitizensWanderAndGiveTheirMoneyOnceThenATouchLosesUnlessShielded()
    {
        Play();
        var citizen = Spawn<Citizen>(new Vector3(10, 0, -20), 3);
        Set(citizen, "propability10Percent", 10);
        Wait(0.1);
        Assert.Equal(45, MathF.Abs(Heading(citizen.transform)), 3);
        Wait(6);
        Assert.Contains(MathF.Round(Heading(citizen.transform)), new[] { 0f, 90f, -90f });

        Touch(citizen);
        Assert.Equal(1, SaveProfileManager.Money.Value);
        Assert.False(citizen.moneyVisualTransform);
        // Moving the ship away first makes the next Touch a new contact instead of a continued
        // one.
        Ship.transform.position = Vector3.zero;
        Ship.hasBonus = true;
        Wait(0.04);
        Touch(citizen);
        Assert.False(Lost);
        Ship.transform.position = Vector3.zero;
        Ship.hasBonus = false;
        Wait(0.04);
        Touch(citizen);
        // Money is paid only on the first touch.
        Assert.Equal(1, SaveProfileManager.Money.Value);
        Assert.True(Lost);
    }

    [Fact]
    public void PoliceShipsChaseAndShootThePlayer()
    {
        Play();
        Ship.hasBonus = true;
        Ship.GetComponent<Rigidbody>().velocity = Vector3.zero;
        var police = Spawn<PoliceShip>(Ship.transform.position + new Vector3(12, 0, 0), 4);
        Wait(3.2);
        // A cross product of at most 0.2 means the police heading points at the ship within about
        // 11.5 degrees (asin 0.2).
        Assert.InRange(Vector3.Cross(police.transform.forward, (Ship.transform.position - police.transform.position).normalized).magnitude, 0, 0.2f);
        Wait(2);
        Assert.True(Ship.HealthBar.fillAmount < 1);
        Assert.Equal(100, Get<FloatReactiveProperty>(police, "Health").Value);
    }

    [Fact]
    public void PoliceShipsLeaveAfterThirtySecondsUnprovokedAndFreeTheirPlace()
    {
        Play();
        Ship.gameObject.SetActive(false);
        Ship.transform.position = new Vector3(-19, 0, 0);
        var active = Get<List<Bot>>(Controller, "_activeBots");
        Set(Controller, "difficultyLevel", 8);
        // At difficulty 8, spawning repeats until the newest active bot is a police ship, up to 20
        // tries.
        for (var i = 0; i < 20 && !(active.LastOrDefault() is PoliceShip); i++) typeof(LevelController).GetMethod("SpawnBot", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Controller, null);
        var police = (PoliceShip)active.Last();
        Wait(29.9);
        Assert.False(Get<BoolReactiveProperty>(police, "_leaveBattlefield").Value);
        // The police ship starts leaving between 29.9 and 30.1 seconds after it spawns.
        Wait(0.2);
        Assert.True(Get<BoolReactiveProperty>(police, "_leaveBattlefield").Value);
        Wait(20);
        Assert.DoesNotContain(police, active);
    }

    [Fact]
    public void PoliceShotDownLeaveSinkingDebrisThatHealsAndPays()
    {
        Play();
        Loyalty.Value = 3;
        Ship.SufferDamage(50);
        Ship.GetComponent<Rigidbody>().velocity = Vector3.zero;
        var police = Spawn<PoliceShip>(Ship.transform.position + new Vector3(0, 0, 6));
        Tap(police.transform.position);
        Wait(0.3);
        // Each hit takes 50 of the police ship's 100 health, so two hits sink it.
        Tap(police.transform.position);
        Wait(0.3);
        Assert.False(police);
        var debris = Object.FindObjectOfType<Collectible>();
        Assert.Equal(3, debris.value);
        var depth = debris.transform.position.y;
        Wait(0.04);
        Assert.True(debris.transform.position.y < depth);

        var health = Ship.HealthBar.fillAmount;
        Touch(debris);
        Assert.Contains("sound: pillage", output.ToString());
        Wait(0.04);
        Assert.Equal(3, SaveProfileManager.Money.Value);
        // Picking up debris heals a quarter of the bar.
        Assert.Equal(health + 0.25f, Ship.HealthBar.fillAmount, 3);
        // Debris raises loyalty from 3 to 4, which lights 5 slots.
        Assert.Equal(5, LoyaltySlotsLit);
        Wait(0.5);
        Assert.False(debris);
    }

    [Fact]
    public void ShieldProtectsFromBotContactsForThreeSeconds()
    {
        Play();
        Touch(Level.shield.transform);
        Assert.True(Ship.hasBonus);
        Spawn<PoliceShip>(Ship.transform.position + new Vector3(0, 0, 2));
        Wait(2.7);
        Assert.False(Lost);
        Assert.True(Ship.hasBonus);
        Assert.False(Level.shield);
        // The shield object is gone by 2.7 seconds, and its protection ends at 3 seconds.
        Wait(0.3);
        Assert.False(Ship.hasBonus);
    }

    [Fact]
    public void BordersAndLevelGeometryLoseEvenShielded()
    {
        Play();
        Ship.hasBonus = true;
        Touch(Level.border.transform);
        Assert.True(Lost);

        Play();
        Ship.hasBonus = true;
        Touch(Spawn<Citizen>(new Vector3(0, 0, 30), inLevel: true));
        Assert.True(Lost);
    }

    [Fact]
    public void ClockCountsAndBestTimeIsKeptAcrossRunsWithMoneyAndReward()
    {
        Play();
        Wait(3);
        // The clock shows minutes and seconds without zero padding.
        Assert.Equal("0:4", Controller.TimeText.text);
        SaveProfileManager.Money.Value += 4;
        Wait(0.04);
        Assert.Equal(("4", "4", "4"), (Controller.MoneyText.text, Controller.RewardText.text, Controller.RewardTextLW.text));

        Play();
        Wait(1);
        // The record and money carry over from the last run, while the reward starts again from 0.
        Assert.Equal(("0:2", "0:4", "4", "0"), (Controller.TimeText.text, Controller.RecordText.text, Controller.MoneyText.text, Controller.RewardText.text));

        // 200 damage is enough to sink either skin.
        Ship.SufferDamage(200);
        Do("replay");
        // 8.1 seconds covers the 5 frozen loading seconds plus the run time.
        Wait(8.1);
        Assert.Equal(("0:4", "0:4"), (Controller.TimeText.text, Controller.RecordText.text));
    }

    [Fact]
    public void LosingStopsTimePlaysTheSoundShowsTheAdAndTheWindow()
    {
        Play();
        Ship.SufferDamage(100);
        Assert.True(Lost);
        // The lose sound is played before the ad.
        Assert.Contains("sound: lose\nad: lose", output.ToString().Replace("\r", ""));
        var position = Ship.transform.position;
        var clock = Controller.TimeText.text;
        Wait(2);
        Assert.Equal((position, clock), (Ship.transform.position, Controller.TimeText.text));
    }

    [Fact]
    public void PauseStopsTimeAndResumeStartsItTrackingBoth()
    {
        Play();
        Do("pause");
        var position = Ship.transform.position;
        Wait(1);
        Assert.Equal(position, Ship.transform.position);
        Assert.Contains("ad: pause\nevent: Pause", output.ToString().Replace("\r", ""));
        Do("resume");
        Wait(1);
        Assert.NotEqual(position, Ship.transform.position);
        Assert.Contains("event: Tap Resume PW", output.ToString());
    }

    [Fact]
    public void PopUpButtonsLoadTheirScenesAndAreTrackedByWindow()
    {
        Play();
        Do("pause");
        Do("menu");
        Wait(0.04);
        // Going to the menu unloads the level, so the controller is destroyed.
        Assert.False(Controller);
        Assert.False(ShopForward.goShop);

        Play();
        Ship.SufferDamage(100);
        Do("shop");
        Wait(0.04);
        Assert.True(ShopForward.goShop);

        Play();
        Ship.SufferDamage(100);
        var first = Controller;
        Do("replay");
        Wait(0.04);
        Assert.NotSame(first, Controller);
        Assert.True(Level.loadingPanel.activeSelf);
        // The menu and shop buttons load scene 0, and replay loads scene 1.
        Assert.Contains("event: Tap Menu PW\nscene: load 0", output.ToString().Replace("\r", ""));
        Assert.Contains("event: Tap Shop LW\nscene: load 0", output.ToString().Replace("\r", ""));
        Assert.Contains("event: Tap Replay LW\nscene: load 1", output.ToString().Replace("\r", ""));
    }

    [Fact]
    public void SaveProfileKeepsMoneyRecordAndChosenItems()
    {
        SaveProfileManager.Money.Value = 12;
        SaveProfileManager.Record.Value = 90;
        // The record keeps the higher value, so 60 does not replace 90.
        SaveProfileManager.Record.Value = 60;
        SaveProfileManager.hat.Number = 2;
        SaveProfileManager.sash.Number = 3;
        Assert.Equal((12, 90, 2, 3), (PlayerPrefs.GetInt("Money"), PlayerPrefs.GetInt("Record"), SaveProfileManager.hat.Number, PlayerPrefs.GetInt("SelectedSash")));
    }

    [Fact]
    public void BoughtItemsAreBitsWithItemZeroOwned()
    {
        Assert.True(SaveProfileManager.bootsData.IsBought(0));
        Assert.False(SaveProfileManager.bootsData.IsBought(2));
        SaveProfileManager.bootsData.OnBuy(2);
        Assert.True(SaveProfileManager.bootsData.IsBought(2));
        // Ownership is stored as bits. Item 0 is owned from the start (bit value 1), and buying
        // item 2 adds bit value 4, so the total is 5.
        Assert.Equal(5, PlayerPrefs.GetInt("BootsData"));
    }

    [Fact]
    public void ResetLoadAndSaveActOnAllValuesAtOnce()
    {
        SaveProfileManager.Money.Value = 7;
        SaveProfileManager.Record.Value = 9;
        SaveProfileManager.hat.Number = 2;
        SaveProfileManager.bootsData.OnBuy(2);
        SaveProfileManager.ResetTrigger();
        Assert.Equal((0, 0, 0), (SaveProfileManager.Money.Value, SaveProfileManager.Record.Value, SaveProfileManager.hat.Number));
        Assert.Equal((true, false), (SaveProfileManager.bootsData.IsBought(0), SaveProfileManager.bootsData.IsBought(2)));
        PlayerPrefs.SetInt("Money", 11);
        PlayerPrefs.SetInt("Record", 13);
        SaveProfileManager.LoadTrigger();
        Assert.Equal((11, 13), (SaveProfileManager.Money.Value, SaveProfileManager.Record.Value));
        PlayerPrefs.DeleteAll();
        // Prefs were wiped just before, so these values can only come from the in-memory profile.
        SaveProfileManager.SaveTrigger();
        // Only item 0 is owned after the reset, so the sashes bits save as 1.
        Assert.Equal((11, 1), (PlayerPrefs.GetInt("Money"), PlayerPrefs.GetInt("SashesData")));
    }

    [Fact]
    public void FirstBuyIsTrueOnlyOnce()
    {
        Assert.True(SaveProfileManager.IsFirstBuy());
        Assert.False(SaveProfileManager.IsFirstBuy());
    }

    [Fact]
    public void MissilesNeverHurtTheirOwner()
    {
        Play();
        Tap(Ship.transform.position + new Vector3(0, 0, -10));
        Wait(0.5);
        Assert.Equal(1, Ship.HealthBar.fillAmount);
    }

    [Fact]
    public void TapsAreIgnoredDuringRecharge()
    {
        Play();
        Tap(new Vector3(0, 0, 30));
        Tap(new Vector3(0, 0, 30));
        Assert.Single(Object.FindObjectsOfType<Missile>());
        // A tap made during the recharge fires nothing. After this pause, a tap fires again.
        Wait(0.2);
        Tap(new Vector3(0, 0, 30));
        Assert.Equal(2, Object.FindObjectsOfType<Missile>().Length);
    }

    [Fact]
    public void SpawnPointsShowAsCyanSpheres()
    {
        Host.Start();
        PlayerLoop.DrawGizmos();
        Assert.Equal(4, output.ToString().Split('\n').Count(l => l.StartsWith("gizmo: sphere") && l.Contains("r=1 RGBA(0.000, 1.000, 1.000, 1.000)")));
        // Drawing restores the gizmo colour to white.
        Assert.Equal(Color.white.ToString(), Gizmos.color.ToString());
    }
}
