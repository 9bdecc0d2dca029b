// The engine's part: builds the level in code as Unity would load it from its scene and prefabs,
// with blank art, and plays it from typed touches and buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Level
{
    /// <summary>
    /// Set anew by each Build and read by Host.Run and Host.Status between frames; Status checks it
    /// for null, since it is gone once another scene loads.
    /// </summary>
    public static LevelController controller;
    public static Player player;
    /// <summary>
    /// Kept so that Host can show, hide and report these objects; pauseWindow is not handed to the
    /// controller, so only Host's pause and resume commands change it.
    /// </summary>
    public static GameObject loadingPanel, tutor, loseWindow, pauseWindow, shield, border;
    public static List<GameObject> tutorPanels;

    /// <summary>A serialized field as the engine finds it: any access, declared here or in a base class.</summary>
    public static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? Field(type.BaseType, name);

    /// <summary>
    /// Goes up the base classes until it finds the field; a name that no class in the chain
    /// declares ends on a null type and throws.
    /// </summary>
    public static void Set(object target, string field, object value) => Field(target.GetType(), field).SetValue(target, value);

    /// <summary>
    /// The position is set after parenting, so it is a world position; under a parent at the
    /// origin, such as the ship, it equals the local one.
    /// </summary>
    static GameObject Make(string name, Transform parent = null, Vector3 position = default, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Every Box is a trigger, so any overlap with it raises OnTriggerEnter on both sides; the
    /// collider is added first, so it is already there when the script of type T is added.
    /// </summary>
    static T Box<T>(GameObject go, Vector3 size) where T : Component, new()
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        return go.AddComponent<T>();
    }

    static Text Label(string name, Transform parent = null) => Make(name, parent).AddComponent<Text>();
    static AudioClip Clip(string name) => new AudioClip { name = name };

    public static void Build()
    {
        // The prefab root is inactive, so the scene load never wakes the templates under it; they
        // only serve as the prefabs handed to the scripts below.
        var prefabs = Make("Prefabs", active: false).transform;
        // At height 50 and turned 90 degrees about x, the camera looks straight down;
        // orthographicSize 40 makes the view 80 units tall.
        var camera = Make("Main Camera", position: new Vector3(0, 50, 0));
        camera.tag = "MainCamera";
        camera.transform.rotation = Quaternion.Euler(90, 0, 0);
        var mainCam = camera.AddComponent<Camera>();
        mainCam.orthographicSize = 40;

        controller = Make("Level").AddComponent<LevelController>();
        // A 200 by 1 by 200 box centred at y -1.5 has its top face at y -1; it is on the Ground
        // layer, index 8, and it is not a trigger.
        var ground = Make("Ground", controller.transform, new Vector3(0, -1.5f, 0));
        ground.layer = LayerMask.NameToLayer("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        var spawns = Make("Spawns", controller.transform);
        // Four spawn points at x ±15 and z ±35; their parent is handed to the controller as
        // _foodDummiesContainer below.
        foreach (var (x, z) in new[] { (-15, -35), (15, -35), (-15, 35), (15, 35) }) Make("Spawn", spawns.transform, new Vector3(x, 0, z));

        var missile = Box<Missile>(Make("Missile", prefabs), new Vector3(0.5f, 0.5f, 0.5f));
        missile.gameObject.AddComponent<Rigidbody>();
        missile.Explosion = Make("Explosion", prefabs);
        missile.Water = Make("Water", prefabs);
        var debris = Box<Collectible>(Make("Debris", prefabs), Vector3.one);
        debris.pillageSound = Clip("pillage");
        var citizen = Box<Citizen>(Make("Citizen", prefabs), new Vector3(1, 1, 2));
        citizen.gameObject.AddComponent<Rigidbody>();
        citizen.velocity = 3;
        citizen.moneyVisualPrefab = Make("Coin", prefabs);
        citizen.moneyVisualTransform = Make("CoinSpot", citizen.transform).transform;
        // Fields that are not public are set by name through Set, as the scene's serialized values
        // would be.
        Set(citizen, "propability10Percent", 5);
        var police = Box<PoliceShip>(Make("PoliceShip", prefabs), new Vector3(1, 1, 2));
        police.gameObject.AddComponent<Rigidbody>();
        police.velocity = 4;
        Set(police, "_aggroRadius", 15f);
        Set(police, "MaxHealth", 100f);
        Set(police, "_shootingDistance", 10f);
        Set(police, "Damage", 10f);
        Set(police, "nucleus", missile.gameObject);
        Set(police, "_coinsDummy", Make("Gun", police.transform).transform);
        Set(police, "_debris", debris);
        // Even indexes give the citizen and odd ones the police ship, so the eight entries are
        // four of each, all pointing at the same two templates.
        Set(controller, "_botPrefabs", Enumerable.Range(0, 8).Select(i => i % 2 == 0 ? (Bot)citizen : police).ToList());
        Set(controller, "_bots", new List<Bot>());
        Set(controller, "loseSound", Clip("lose"));
        Set(controller, "mainCam", mainCam);
        // The eight extra cameras share the main camera's position but have no MainCamera tag, so
        // Camera.main still finds only "Main Camera".
        Set(controller, "_cameras", Enumerable.Range(0, 8).Select(i => Make("Camera " + i, position: camera.transform.position).AddComponent<Camera>()).ToList());
        Set(controller, "_foodDummiesContainer", spawns);

        var ui = Make("Canvas").transform;
        controller.MoneyText = Label("Money", ui);
        controller.RewardText = Label("Reward", ui);
        controller.TimeText = Label("Time", ui);
        controller.RecordText = Label("Record", ui);
        // The controller's panel and Level.loadingPanel are the same object, so Status reports
        // "loading" for as long as the controller leaves it active.
        controller.lodingPanel = loadingPanel = Make("Loading", ui);
        controller.tutor = tutor = Make("Tutor", ui, active: false);
        tutor.AddComponent<Image>();
        var tutorScript = tutor.AddComponent<Tutor>();
        // Three panels, "Panel 1" to "Panel 3", start inactive; Status lists each active one as
        // "tutorial 1" to "tutorial 3".
        tutorScript.panels = tutorPanels = Enumerable.Range(1, 3).Select(i => Make("Panel " + i, tutor.transform, active: false)).ToList();
        tutorScript.hotdog = Make("Hotdog", ui);
        controller.LoseWindow = loseWindow = Make("LoseWindow", ui, active: false);
        loseWindow.AddComponent<PopUpLose>();
        controller.RewardTextLW = Label("RewardLW", loseWindow.transform);
        pauseWindow = Make("PauseWindow", ui, active: false);
        pauseWindow.AddComponent<PopUpPause>();

        var ship = Make("Player");
        var capsule = ship.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        // Direction 2 lays the capsule along z; with the default radius 0.5 and height 2, its box
        // is 1 by 1 by 2, half = max(1, 0.5) = 1 on z.
        capsule.direction = 2;
        ship.AddComponent<Rigidbody>();
        ship.AddComponent<AudioSource>();
        player = ship.AddComponent<Player>();
        player.HealthBar = Make("HealthBar", ui).AddComponent<Image>();
        player.LoyalityBar = Make("LoyaltyBar", ui).AddComponent<HorizontalLayoutGroup>();
        // Ten loyalty slots, each an image with an icon image under it.
        for (var i = 0; i < 10; i++)
        {
            var slot = Make("Slot " + i, player.LoyalityBar.transform).AddComponent<Image>();
            Make("Icon", slot.transform).AddComponent<Image>();
            // The icon and the slot get the same flag; i from 0 to 5 is true, so six slots are lit
            // at the start and Status first reports loyalty 6.
            slot.enabled = slot.transform.GetChild(0).GetComponent<Image>().enabled = i <= 5;
        }
        // One unit ahead of the ship along z; the ship is still at the origin here, so this is
        // also its local offset.
        player.shootingOriginationPoint = Make("Gun", ship.transform, new Vector3(0, 0, 1));
        Set(player, "MaxLoyality", 5);
        Set(player, "missilePrefab", missile.gameObject);
        var skins = new PlayerSkinsSettings { Skins = new List<Skin>() };
        // Two skins, each with its own model, health, damage and speed; the model has a 1 by 1 by
        // 2 mesh bound.
        foreach (var (name, health, damage, speed) in new[] { ("Boat", 100f, 50f, 8f), ("Cruiser", 200f, 100f, 12f) })
        {
            var model = Make(name, prefabs);
            model.AddComponent<MeshFilter>().mesh.bounds = new Bounds(Vector3.zero, new Vector3(1, 1, 2));
            skins.Skins.Add(new Skin { prefab = model, Health = health, Damage = damage, Velocity = speed });
        }
        Set(player, "_skins", skins);

        // Shield and border are root objects outside the Level object, with trigger boxes 2 and 4
        // units wide at fixed points.
        shield = Box<Shield>(Make("Shield", position: new Vector3(3.5f, 0, 19.6f)), new Vector3(2, 2, 2)).gameObject;
        border = Box<BorderBuilding>(Make("Border", position: new Vector3(-10, 0, -25)), new Vector3(4, 4, 4)).gameObject;
    }
}

/// <summary>
/// Plays the level one frame at a time up to each command's time, printing a status line a second.
/// </summary>
public static class Host
{
    /// <summary>
    /// 0.02 seconds a frame is 50 frames a second.
    /// </summary>
    public const float FrameTime = 0.02f;
    /// <summary>
    /// Counts frames since Start; Seconds is derived from it, so the status time is always a whole
    /// number of frames.
    /// </summary>
    static long frames;
    public static double Seconds => frames * FrameTime;

    public static void Start()
    {
        // LoadScene only marks scene 1 as pending, and the zero-length frame builds and wakes it
        // at its end without advancing game time, so frames stays 0.
        SceneManager.scenes[1] = Level.Build;
        SceneManager.LoadScene(1);
        Input.touching = false;
        frames = 0;
        PlayerLoop.Frame(0);
    }

    public static void PlayTo(double seconds)
    {
        // The target is rounded to whole frames, so 1.013 s gives round(50.65) = 51 frames; a time
        // at or before the current one plays nothing.
        while (frames < Math.Round(seconds / FrameTime))
        {
            PlayerLoop.Frame(FrameTime);
            // (int)Math.Round(1 / 0.02) = 50, so a line is printed on every 50th frame, one per
            // whole second.
            if (++frames % (int)Math.Round(1 / FrameTime) == 0) Console.WriteLine(Status());
        }
    }

    /// <summary>Runs one input line, SECONDS COMMAND [ARGS]; false after "end".</summary>
    public static bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line or a time with no command is skipped, and the clock does not move.
        if (words.Length < 2) return true;
        // The clock is played up to the command's time before the command acts; a first word that
        // is not a number throws.
        PlayTo(double.Parse(words[0]));
        // The lose window is checked before the pause window; when neither is active, popUp is
        // null and menu, shop and replay do nothing.
        var popUp = new[] { Level.loseWindow, Level.pauseWindow }.FirstOrDefault(w => w && w.activeSelf)?.GetComponent<PopUp>();
        switch (words[1])
        {
            case "down":
                Input.touching = true;
                // The third and fourth words are the screen x and y; if either is missing, the
                // command throws.
                Input.mousePosition = new Vector3(float.Parse(words[2]), float.Parse(words[3]));
                break;
            case "up": Input.touching = false; break;
            // The controller is paused and the window is shown here, since the window is not
            // handed to the controller.
            case "pause": Level.controller.Pause(true); Level.pauseWindow.SetActive(true); break;
            case "resume": Level.controller.Pause(false); Level.pauseWindow.SetActive(false); break;
            case "menu": popUp?.GoToMenu(); break;
            case "shop": popUp?.GoToShop(); break;
            case "replay": popUp?.Replay(); break;
            // Only "end" stops the input loop; unknown commands still advance time and return
            // true.
            case "end": return false;
        }
        return true;
    }

    public static string Status()
    {
        var c = Level.controller;
        // Once the controller is destroyed, for example after the menu scene loads, only the time
        // is reported.
        if (!c) return $"[{Seconds:F0}s] no level";
        var ship = Level.player.transform;
        // The heading is in degrees clockwise from +z: forward (1, 0, 0) gives atan2(1, 0) = 90,
        // and (-1, 0, 0) gives -90, which adding 360 turns into 270.
        var heading = (Math.Atan2(ship.forward.x, ship.forward.z) * 180 / Math.PI + 360) % 360;
        // Counts the slot images that are enabled among the ten built in Level.Build.
        var lit = Enumerable.Range(0, 10).Count(i => Level.player.LoyalityBar.transform.GetChild(i).GetComponent<Image>().enabled);
        var bots = UnityEngine.Object.FindObjectsOfType<Bot>().Select(b => $"{b.GetType().Name} ({b.transform.position.x:F1}, {b.transform.position.z:F1})");
        // Names the loading panel, the two windows and the tutorial panels, and keeps those that
        // are active.
        var up = new[] { ("loading", Level.loadingPanel), ("lose window", Level.loseWindow), ("pause window", Level.pauseWindow) }
            .Concat(Level.tutorPanels.Select((p, i) => ($"tutorial {i + 1}", p))).Where(p => p.Item2.activeSelf).Select(p => p.Item1);
        return $"[{Seconds:F0}s] time {c.TimeText.text} record {c.RecordText.text} money {c.MoneyText.text} reward {c.RewardText.text}" +
               $" | health {Level.player.HealthBar.fillAmount:F2} loyalty {lit} | ship ({ship.position.x:F1}, {ship.position.z:F1}) heading {heading:F0}{(Level.player.hasBonus ? " shielded" : "")}" +
               $" | missiles {UnityEngine.Object.FindObjectsOfType<Missile>().Length} | bots: {string.Join(", ", bots)} | up: {string.Join(", ", up)}";
    }
}
