/*
 * Drives the player, which always moves forward, turns with the touch press state, fires missiles
 * at tapped points and collects pickups. Awake loads the saved skin's model and stats, then
 * PlayerParamsInit builds reactive health and loyalty values. These values feed the UI bars and
 * call LevelController.Lose when health reaches zero or loyalty goes negative. Loyalty drops by
 * one every ten seconds and Pillage restores it, so pickups keep the player in the game. The
 * position is published each FixedUpdate through a static stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using SaveGame;
using Tools;

public class Player : MonoBehaviour
{
    [Header("Movement")]
    public float velocity = 15f;
    public float angularSpeed = 15f;

    [Header("GameplayValues")]
    [SerializeField, Range(10, 1000)] private float MaxHealth;
    [SerializeField, Range(1, 20)] private int MaxLoyality;
    [SerializeField, Range(1f, 100f)] private float Damage;
    public Image HealthBar;
    public HorizontalLayoutGroup LoyalityBar;
    private FloatReactiveProperty Health;
    private IntReactiveProperty Loyality;

    [Header("Shooting")]
    public AudioClip ShootingSound;
    public float missileVelocity = 15f;
    [SerializeField]
    private GameObject missilePrefab;
    public float rechargeTime = 0.25f;
    /// <summary>
    /// Non-null while reloading; the click filter drops taps until the timer clears it.
    /// </summary>
    private IDisposable recharge;
    public bool hasBonus = false;
    public GameObject shootingOriginationPoint;

    /// <summary>
    /// Shared stream of this player's position sampled each FixedUpdate, with one upstream
    /// subscription via Publish; each Awake replaces it.
    /// </summary>
    public static IObservable<Vector3> ObservablePosition { get; private set; }
    public static float Offset { get; private set; }
    private Collider _collider;
    private float _radius;

    [SerializeField]
    private PlayerSkinsSettings _skins;

    private void Awake()
    {
        LevelController.player = this;

        var positionStream = Observable.EveryFixedUpdate()
                .Select(_ => this.transform.position)
                .Publish();
        ObservablePosition = positionStream;
        positionStream.Connect().AddTo(this);
        _collider = GetComponent<Collider>();
        _radius = _collider.bounds.extents.magnitude;

        //add skin
        GameObject skinModel = Instantiate(_skins.Skins[SaveGame.SaveProfileManager.skin.Number].prefab, transform.position, Quaternion.identity);
        // Collider size is taken from the skin mesh extents; both casts need a CapsuleCollider, or
        // the property access throws.
        skinModel.transform.SetParent(transform);
        (_collider as CapsuleCollider).height = skinModel.GetComponent<MeshFilter>().mesh.bounds.extents.z * skinModel.transform.localScale.z * 1.5f;
        (_collider as CapsuleCollider).radius = skinModel.GetComponent<MeshFilter>().mesh.bounds.extents.x * skinModel.transform.localScale.z * 0.75f;

        //PlayerParams
        MaxHealth = _skins.Skins[SaveGame.SaveProfileManager.skin.Number].Health;
        Damage = _skins.Skins[SaveGame.SaveProfileManager.skin.Number].Damage;
        // Scales turning by the speed change, so it must run before velocity is overwritten:
        // velocity 15, angularSpeed 15 and skin Velocity 30 give angularSpeed 30.
        angularSpeed *= _skins.Skins[SaveGame.SaveProfileManager.skin.Number].Velocity / velocity;
        velocity = _skins.Skins[SaveGame.SaveProfileManager.skin.Number].Velocity;
        PlayerParamsInit();
        // The raycast fills this in one step and the later steps read it; that only works because
        // each tap runs through the chain synchronously.
        RaycastHit hres = new RaycastHit();

        // Taps are ignored during recharge, raycast up to 1000 units, and dropped if nothing is
        // hit.
        var pressObservable = TouchControls.ObservableClick
            .Where(_ => recharge == null)
            .Select(screenPos => new Vector3(screenPos.x, screenPos.y))
            .Select(screenPos => screenPos.RaycastFromScreen(Camera.main, out hres, 1000f))
            .Where(x => x);

        pressObservable
            .Where(x=>hres.collider.GetComponentInParent<LevelController>() || hres.collider.GetComponentInParent<Bot>()  ) // only shoot at the level or at bots
            .Select(_ => hres.point)
            .Subscribe(pos =>
            {
                // spawn and initialize missile
                var missileGO = Instantiate(missilePrefab, shootingOriginationPoint.transform.position, Quaternion.identity);
                var missile = missileGO.GetComponent<Missile>();
                missile.Damage = Damage;
                missile.owner = this.gameObject;
                var missileRigidbody = missileGO.GetComponent<Rigidbody>();

                missileRigidbody.velocity = missile.transform.DirectionTo(pos.Horizontal()) * missileVelocity;

                // Blocks further shots for rechargeTime seconds; the callback disposes and clears
                // the field so the next tap passes.
                recharge = Observable.Timer(TimeSpan.FromSeconds(rechargeTime))
                    .Subscribe(_ =>
                    {
                        recharge.Dispose(); recharge = null;
                    });// stop recharging

            }).AddTo(this);
    }

    private void PlayerParamsInit()
    {
        LevelController LC = FindObjectOfType<LevelController>();
        Health = new FloatReactiveProperty(MaxHealth);
        Loyality = new IntReactiveProperty(MaxLoyality);
        // Writes back the maximum whenever a change exceeds it, so Pillage bonuses are capped.
        Health.Where(h => h > MaxHealth)
            .Subscribe(_ =>
            {
                Health.Value = MaxHealth;
            }).AddTo(this);
        Loyality.Where(L => L > MaxLoyality)
            .Subscribe(_ =>
            {
                Loyality.Value = MaxLoyality;
            }).AddTo(this);
        Health.Subscribe(h => { HealthBar.fillAmount = h / MaxHealth; }).AddTo(this);//h for health

        List<Image> loyalityItems = new List<Image>();
        List<Image> loyalityIcons = new List<Image>();

        // Needs at least ten children in LoyalityBar, each with an icon Image as its first child.
        for (int i = 0; i < 10; i++)
        {
            loyalityItems.Add(LoyalityBar.transform.GetChild(i).GetComponent<Image>());
            loyalityIcons.Add(loyalityItems[i].transform.GetChild(0).GetComponent<Image>());
        }

        // Only values 0 to 9 reach the bar, and the first one only seeds Previous. Rising from 3
        // to 5 enables slots 3, 4 and 5; falling from 5 to 2 disables slots 5, 4 and 3.
        Loyality.Where(p => p < 10 && p >= 0)
            .Pairwise()
            .Subscribe(pair =>
            {
                if (pair.Previous < pair.Current)
                    for (int i = pair.Previous; i <= pair.Current; i++)
                    {
                        loyalityItems[i].enabled = true;
                        loyalityIcons[i].enabled = true;
                    }
                else
                    for (int i = pair.Previous; i > pair.Current; i--)
                    {
                        loyalityItems[i].enabled = false;
                        loyalityIcons[i].enabled = false;
                    };
            }).AddTo(this);

        // Both loss conditions use the LevelController found when this method ran.
        Health.Where(h => h <= 0)
            .Subscribe(_ => LC.Lose()).AddTo(this);

        Loyality.Where(l => l < 0)
            .Subscribe(_ => LC.Lose()).AddTo(this);

        TimeSpan time = TimeSpan.FromSeconds(10);

        // First decrement after ten seconds, then one every ten seconds while the player exists.
        Observable.Timer(time, time)
            .Do(_ => Debug.Log("loyality minus time"))
            .Subscribe(_ => Loyality.Value -= 1).AddTo(this);
    }

    private void OnEnable()
    {
        var rb = GetComponent<Rigidbody>();

        //Always goes forward with a constant speed
        rb.velocity = transform.forward * velocity;

        // Each press-state emission turns the body one fixed step, true one way and false the
        // other; both subscriptions end on disable and are rebuilt on the next enable.
        TouchControls.ObservablePress.Where(x => x).TakeUntilDisable(this)
            .Subscribe(_ => rb.Turn(Quaternion.Euler(0, -angularSpeed * Time.fixedDeltaTime, 0)))
                .AddTo(this);
       
        TouchControls.ObservablePress.Where(x => !x).TakeUntilDisable(this)
            .Subscribe(_ => rb.Turn(Quaternion.Euler(0, angularSpeed * Time.fixedDeltaTime, 0)))
                .AddTo(this);
    }

    public void Pillage(Collectible debris)
    {
        // Any overshoot in health and loyalty is trimmed by the clamp subscriptions in
        // PlayerParamsInit.
        Health.Value += 25f;
        Loyality.Value++;
        Debug.Log("loyality plus debris");
        SaveGame.SaveProfileManager.Money.Value += debris.value;
         // Removing the collider first stops repeat triggers before the object is destroyed 0.4
         // seconds later.
         Destroy(debris.GetComponent<Collider>());
         Destroy(debris.gameObject, 0.4f);
    }

    public void SufferDamage(float damage)
    {
        Health.Value -= damage;
    }

    public void Teleport(Vector3 posVector)
    {
        transform.position = posVector;
    }

    private void OnTriggerEnter(Collider other)
    {
        var missile = other.GetComponentInParent<Missile>();
        // Missiles owned by this player are ignored.
        if (missile && missile.owner != gameObject)
        {
            SufferDamage(missile.Damage);
            //Explode
            var explosionGO = Instantiate(missile.Explosion, other.transform.position, Quaternion.identity, transform);
            Destroy(explosionGO, 1);
             Destroy(missile.gameObject);
            return;
        }

        var level = other.GetComponentInParent<LevelController>();
        // Touching anything under a LevelController ends the round.
        if (level)
        {
            level.Lose();
        }
    }

    private void OnDestroy()
    {
        // Clears the static reference set in Awake.
        LevelController.player = null;
    }
}
