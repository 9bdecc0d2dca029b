/*
 * Runs one level: at Start it freezes time behind a loading panel, finds the ground centre and
 * corners by raycasting from the screen, and moves eight cameras around that area so the field
 * appears to wrap. The player's position stream picks which cameras are active and teleports the
 * player across the corner bounds. Timers count seconds into the saved record, raise difficulty
 * and spawn bots at random dummies, favouring later prefabs as difficulty rises. Money changes add
 * up into a per-level reward shown in two texts, and a player entering this object's trigger ends
 * the run.
 */
using System;
using System.Collections.Generic;
using SaveGame;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using UnityEngine.SceneManagement;
using JetBrains.Annotations;
using Random = UnityEngine.Random;
using Tools;
using Screen = UnityEngine.Screen;

public class LevelController : MonoBehaviour
{
    /// <summary>
    /// Set in Start with FindObjectOfType; the wrap subscriptions and Lose use it, so it is null
    /// until a LevelController has started.
    /// </summary>
    public static Player player;
    [HeaderAttribute("Dificulty")]
    [SerializeField]
    private int difficultyLevel = 0;
    [SerializeField]
    private List<Bot> _botPrefabs;
    [SerializeField]
    private List<Bot> _bots;
    [SerializeField]
    private AudioClip loseSound;

    [SerializeField]
    private Camera mainCam;
    [SerializeField]
    private List<Camera> _cameras;
    [SerializeField]
    private GameObject _foodDummiesContainer;

    [HeaderAttribute("UI")]
    public Text MoneyText;
    public Text RewardText;
    public Text RewardTextLW;
    private int reward = 0;
    public Text TimeText;
    public Text RecordText;
    public GameObject lodingPanel;
    public GameObject tutor;
    public GameObject LoseWindow;
    
    private int timer;

    /// <summary>
    /// Bots counted toward the cap of four; ClearBot removes from here to free a slot.
    /// </summary>
    private readonly List<Bot> _activeBots = new List<Bot>();
    
    /// <summary>
    /// Assigned in Start; the static RandomDummy and ClearBot read it, so they must not be called
    /// before Start.
    /// </summary>
    private static LevelController Instance { get; set; }

    private Vector3 levelCenter;
    /// <summary>
    /// Ground hits under the bottom-left (0) and top-right (1) screen corners; the wrap rules use
    /// their x and z as minimum and maximum bounds.
    /// </summary>
    public static Vector3[] levelConstraints = new Vector3[2];

    public static Transform RandomDummy()
    {
        return Instance._foodDummiesContainer.transform.RandomChild();
    }

    /// <summary>
    /// Eight pixel positions from the bottom-left origin, running along the bottom, up the right,
    /// across the top and down the left edge; each trailing number is the camera index it drives.
    /// </summary>
    private IEnumerable<Vector3> ScreenPos()
    {
        yield return Vector3.zero; // 0
        yield return Screen.width / 2f * Vector3.right; //1
        yield return Screen.width * Vector3.right; //2
        yield return Screen.width * Vector3.right + Screen.height / 2f * Vector3.up; //3
        yield return Screen.width * Vector3.right + Screen.height * Vector3.up; // 4
        yield return Screen.width / 2f * Vector3.right + Screen.height * Vector3.up; //5
        yield return Screen.height * Vector3.up; //6
        yield return Screen.height / 2f * Vector3.up; //7
    }

    private void Start()
    {
        Instance = this;
        
        // The game starts frozen, so the loading timer uses a scheduler that ignores time scale
        // and still fires after 5 seconds.
        Time.timeScale = 0;
		Observable.Timer(TimeSpan.FromSeconds(5), Scheduler.MainThreadIgnoreTimeScale).Subscribe(a => {
            lodingPanel.SetActive(false);
            tutor.SetActive(true);

        });
        player = FindObjectOfType<Player>();
        
        {
            // Integer division, so an odd width or height rounds the centre down by half a pixel.
            var faceCenter = new Vector3(Screen.width / 2, Screen.height/2);
            RaycastHit hit;
            if (faceCenter.RaycastFromScreen(mainCam, out hit))
            {
                levelCenter = hit.point;
            }
        }
        {
            // Starts at -1 and is incremented before the raycast check, so a missed ray still uses
            // up its camera index.
            var i = -1;
            foreach (var pos in ScreenPos())
            {
                i++;
                RaycastHit hit;
                if (!pos.RaycastFromScreen(mainCam, out hit, 500, 1 << LayerMask.NameToLayer("Ground"))) continue;
                // Moves a camera by twice the vector from centre to that edge hit, e.g. a hit 10
                // units right of centre shifts it 20 units right, giving a neighbouring copy of
                // the view.
                _cameras[i].transform.position += (hit.point - levelCenter)*2;
                if (i == 0) levelConstraints[0] = hit.point;
                if (i == 4) levelConstraints[1] = hit.point;

            }
        }
        // On every player move, cameras are sorted by horizontal squared distance to the player
        // and only the four nearest stay enabled.
        Player.ObservablePosition.Subscribe(pos =>
        {
            _cameras.Sort((v1, v2) =>
            {
                var d1 = (v1.transform.position.Horizontal() - pos).sqrMagnitude;
                var d2 = (v2.transform.position.Horizontal() - pos).sqrMagnitude;
                return d1 < d2 ? -1 : 1;
            });
            foreach (var v in _cameras)
            {
                v.gameObject.SetActive(_cameras.IndexOf(v) < 4);
            }
        }).AddTo(this);

        #region Poisition constrait subscription

        Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1)).Subscribe(_ =>
        {
            timer++;
            // Record's setter keeps only larger values, so reading it back gives the best time so
            // far rather than this timer.
            SaveProfileManager.Record.Value = timer;
            var record = SaveProfileManager.Record.Value;
            // Minutes and seconds with no padding: 65 shows as 1:5.
            RecordText.text = $"{record / 60}:{record % 60}";
            TimeText.text = $"{timer / 60}:{timer % 60}";
        }).AddTo(this);

        // Four wrap rules: passing one bound teleports the player to the opposite bound on that
        // axis, keeping the other coordinates; these are tied to the player's lifetime, not this
        // controller's.
        Player.ObservablePosition
            .Where(pos => pos.x > levelConstraints[1].x)
            .Subscribe(pos => player.Teleport(new Vector3(levelConstraints[0].x,pos.y,pos.z)))
            .AddTo(player);

        Player.ObservablePosition
            .Where(pos => pos.x < levelConstraints[0].x)
            .Subscribe(pos => player.Teleport(new Vector3(levelConstraints[1].x,pos.y,pos.z)))
            .AddTo(player);

        Player.ObservablePosition
            .Where(pos => pos.z > levelConstraints[1].z)
            .Subscribe(pos => player.Teleport(new Vector3(pos.x,pos.y,levelConstraints[0].z)))
            .AddTo(player);

        Player.ObservablePosition
            .Where(pos => pos.z < levelConstraints[0].z)
            .Subscribe(pos => player.Teleport(new Vector3(pos.x,pos.y,levelConstraints[1].z)))
            .AddTo(player);
        
        #endregion






        // Polled every frame; Pairwise skips the first value, so reward adds up only changes after
        // the level starts, e.g. 100 to 130 adds 30.
        this.ObserveEveryValueChanged(self => SaveProfileManager.Money.Value)
                .TakeUntilDestroy(this)
                .DistinctUntilChanged()
                .Pairwise()
                .Subscribe(pair => reward += pair.Current - pair.Previous)
                .AddTo(this);

        this.ObserveEveryValueChanged(self => SaveProfileManager.Money.Value)
            .SubscribeToText(MoneyText)
            .AddTo(this);

        this.ObserveEveryValueChanged(self => reward)
            .SubscribeToText(RewardText)
            .AddTo(this);

        this.ObserveEveryValueChanged(self => reward)
            .SubscribeToText(RewardTextLW)
            .AddTo(this);

        InitializeSpawn();
    }



    private void InitializeSpawn()
    {
        var interval = TimeSpan.FromSeconds(10);
        // The first tick is immediate, so from a starting 0 difficulty becomes 1 at once and
        // reaches 8 after another 210 seconds.
        Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(30))
            .Where(_ => difficultyLevel < 8)
            .Subscribe(_ => difficultyLevel++)
            .AddTo(this);
        // First spawn after 10 seconds, then one every 10 seconds while fewer than four bots are
        // active.
        Observable.Timer(interval, interval)
            .Where(_ => _activeBots.Count < 4)
            .Subscribe(_ => SpawnBot())
            .AddTo(this);
    }

    /// <summary>
    /// Returns whether the bot was counted as active.
    /// </summary>
    public static bool ClearBot(Bot bot)
    {
        return Instance._activeBots.Remove(bot);
    }

    private void SpawnBot()
    {
        // Prefab i-1 is picked with probability i/(1+2+…+d), so later prefabs grow likelier. With
        // d = 3 the total is 6 and the cumulative thresholds are 1/6, 3/6 and 1; value 0.4 gives i
        // = 2, prefab 1.
        var value = Random.value;
        var totalSum = (1f + difficultyLevel) * difficultyLevel / 2f;
        var sum = 0f;
        var dummy = RandomDummy();
        for (var i = 1; i <= difficultyLevel; i++)
        {
            sum += i / totalSum;
            if (value >= sum) continue;
            _bots.Add(Instantiate(_botPrefabs[i-1],
                dummy.position,
                Quaternion.LookRotation(dummy.DirectionTo(levelCenter).Horizontal().normalized, Vector3.up),
                transform));
            _activeBots.Add(_bots[_bots.Count - 1]);
            return;
        }
        // Reached when difficulty is 0, so the loop never runs, or when value is not below the
        // final rounded sum; both fall back to prefab 0.
        _bots.Add(Instantiate(_botPrefabs[0],
            dummy.position,
            Quaternion.LookRotation(dummy.DirectionTo(levelCenter).Horizontal().normalized, Vector3.up),
            transform));
        _activeBots.Add(_bots[_bots.Count - 1]);
    }

    /// <summary>
    /// true freezes time and shows the pause view; false resumes at normal speed.
    /// </summary>
    public void Pause(bool show)
    {
        if (show)
        {
            Time.timeScale = 0f;
            MZOLLJfoT4532IU9603pSV9353Wd.Instance.Show("pause");
            hD7379He94326479YEBkYtMVuScc.Instance.pSetEventStr("Pause");
        }
        else
        {
            Time.timeScale = 1f;
            hD7379He94326479YEBkYtMVuScc.Instance.pSetEventStr("Tap Resume PW");
        }

    }

    private void OnDestroy()
    {
        _bots.Clear();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.GetComponent<Player>())
        {
            Lose();
        }
    }
    
    public void Lose()
    {
        // Freezes the game, plays the lose sound through the player's AudioSource and opens
        // LoseWindow.
        Time.timeScale = 0;
        player.GetComponent<AudioSource>().PlayOneShot(loseSound);
        MZOLLJfoT4532IU9603pSV9353Wd.Instance.Show("lose");
        LoseWindow.SetActive(true);
    }

    public void OnDrawGizmos()
    {
        // Editor aid: draws a cyan sphere of radius 1 at every spawn dummy.
        for(var i = 0; i < _foodDummiesContainer.transform.childCount; i++)
        {
            using (new GizmoSetup(Color.cyan))
            {
                var dummy = _foodDummiesContainer.transform.GetChild(i);
                Gizmos.DrawSphere(dummy.position, 1.0f);
            }
        }
    }
}
