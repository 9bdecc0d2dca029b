/*
 * A police bot driven by one shared stream of squared distances to the player. Leaving the aggro
 * radius switches it to wandering, and entering it starts a delayed chase; each strategy disposes
 * the previous one through the shared holder field. Wandering arms a 30-second timer that, unless
 * the player comes close first, sends the ship away and removes it. A separate timer fires
 * missiles at a nearby player, and zero Health leaves sinking debris that carries the ship's
 * value.
 */
using System;
using Tools;
using UniRx;
using UnityEngine;


public class PoliceShip : Bot {


    #region Gameplay

    #region Shooting

    [Header("Shooting")]
    public float missileVelocity = 15;        //Скорость полета снаряда корабля

    [SerializeField]
    float _shootingDistance = 1;   //Дистанция на которой корабль может вести огонь

    public float rechargeTime = 0.25f;          //Время перезарядки

    [SerializeField, Range(1, 100)]
    float Damage;

    [SerializeField]
    GameObject nucleus;

    [SerializeField]
    Transform _coinsDummy;

    [SerializeField]
    Collectible _debris;

    IDisposable recharge;
    IDisposable turning;
    #endregion

    #region LifeStyle
    BoolReactiveProperty _leaveBattlefield = new BoolReactiveProperty(false);
    bool _debrisLeft;
    #endregion

    #region Rewards

    public int value = 3;           //Ценность корабля (как много дает очков его сбив)
    #endregion


    IObservable<float> ObservableSqrDistance;
    #endregion
    protected override void StartWanderingStrategy(out IDisposable strategyHolder) {
        // Each wandering start arms this timer. If the player enters the aggro radius within 30
        // seconds, the timer is cancelled; otherwise the ship leaves.
        var timeToLive = TimeSpan.FromSeconds(30);
        Observable.Timer(timeToLive).TakeUntil(ObservableSqrDistance.Where(b => b < _aggroRadius * _aggroRadius)).Subscribe(_ => {
            _leaveBattlefield.Value = true;
        }).AddTo(this);

        // _strategyHolder is also the out parameter here, so the old strategy is stopped before
        // its replacement is stored.
        if (_strategyHolder != null) {
            _strategyHolder.Dispose();
        }
        var rb = GetComponent<Rigidbody>();
        rb.velocity = transform.forward * velocity;

        // The first turn comes after 0 to 3 seconds, then repeats with a period between 3 and 6
        // seconds, chosen once per call.
        strategyHolder = Observable.Timer(TimeSpan.FromSeconds(3 * UnityEngine.Random.value), TimeSpan.FromSeconds(3 * (UnityEngine.Random.value + 1 ))).Subscribe(_ => {
            var signature = UnityEngine.Random.Range(0, 2) * 2 - 1;
            var rotation = Quaternion.Euler(0, 30 * signature, 0);
            rb.Turn(rotation);
        }).AddTo(this);
    }

    protected virtual void StartAgressiveStrategy(out IDisposable strategyHolder,Transform target) {
        if (_strategyHolder != null) {
            _strategyHolder.Dispose();
        }
        var rb = GetComponent<Rigidbody>();

        // After a 3-second delay, this waits for the first distance sample inside the aggro
        // radius. The filtered stream holds only true, so DistinctUntilChanged lets just that one
        // sample through.
        strategyHolder = Observable.Timer(TimeSpan.FromSeconds(3)).TakeUntilDisable(this).
            SelectMany(_ => ObservableSqrDistance.Select(f => f < _aggroRadius * _aggroRadius).Where(x => x).
            DistinctUntilChanged().TakeUntilDisable(this)).
            Subscribe(_ => {
                var directionToPlayer = target.PositionRelativeTo(transform);

                // With an aggro radius of 20, a player farther than 10 is chased head-on, while a
                // nearer one gets a random 30° turn.
                if (directionToPlayer.magnitude > _aggroRadius / 2) {
                    var dir = directionToPlayer.normalized;
                    transform.rotation = Quaternion.LookRotation(dir);
                    rb.velocity = dir * velocity;
                }
                else {
                    var signature = UnityEngine.Random.Range(0, 2) * 2 - 1;
                    var rotation = Quaternion.Euler(0, 30 * signature, 0);
                    rb.Turn(rotation);
                }
            }).AddTo(this);
    }



    protected override void Start() {
        // Replaces the base field so the subscription below watches a property that starts at
        // MaxHealth, which its Range keeps at 10 or more.
        Health = new FloatReactiveProperty(MaxHealth);
        Health.Where(h => h <= 0).Subscribe(_ => {
           LeaveDebris();
        });

        var sqrDistance = Player.ObservablePosition.Select(pos => (pos - transform.position).sqrMagnitude);

        // Publish shares one subscription to the player position among all listeners, and the
        // connection is disposed with this object.
        var connectableSqrDistance = sqrDistance.Publish();
        ObservableSqrDistance = connectableSqrDistance;
        connectableSqrDistance.Connect().AddTo(this);


        // DistinctUntilChanged passes the first sample, so the first player position already
        // chooses wandering or chase, since this Start never calls the base strategy.
        var fromAgressiveToWandering = ObservableSqrDistance.Select(rSqr => rSqr > _aggroRadius * _aggroRadius).
            DistinctUntilChanged();

        fromAgressiveToWandering.
            Where(r => r).
            Where(_ => !_leaveBattlefield.Value).
            Where(_ => enabled).
            Subscribe(_ => {
                StartWanderingStrategy(out _strategyHolder);
            }).AddTo(this);

        fromAgressiveToWandering.Where(r => !r).
            Where(_ => !_leaveBattlefield.Value).
            Subscribe(_ => {
            StartAgressiveStrategy(out _strategyHolder, LevelController.player.transform);
        }).AddTo(this);

       _leaveBattlefield.
            Where(b => b).
            Subscribe(b => {
                // Points the ship horizontally at a random dummy. After 20 seconds it unregisters
                // the ship, then destroys it 20 seconds later.
                var dummy = LevelController.RandomDummy();
                var rb = GetComponent<Rigidbody>();
                transform.forward = transform.DirectionTo(dummy).Horizontal().normalized;
                rb.velocity = transform.forward * velocity;
      
            Observable.Timer(TimeSpan.FromSeconds(20)).
                Subscribe(_ => {
                    LevelController.ClearBot(this);
                    Destroy(gameObject, 20);
                }).AddTo(this);
          
        }).AddTo(this);


        // Checks every rechargeTime seconds, starting at once; a value of 0.25 gives four checks a
        // second.
        Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(rechargeTime)).
            Select(_ => LevelController.player.transform.PositionRelativeTo(transform.position)).Where(rel => rel.sqrMagnitude < _shootingDistance * _shootingDistance).
            Subscribe(rel =>
            {
                var missile = Instantiate(nucleus, _coinsDummy.transform.position, Quaternion.identity);

                var rb = missile.GetComponent<Rigidbody>();
                var projectile = missile.GetComponent<Missile>();
                projectile.Damage = Damage;
                projectile.owner = gameObject;

                rb.velocity = rel.normalized * missileVelocity;

                recharge = Observable.Timer(TimeSpan.FromSeconds(rechargeTime),TimeSpan.FromSeconds(rechargeTime)).
                    TakeUntilDisable(this).Subscribe(_ => {
                    recharge.Dispose();
                    recharge = null;
            }).AddTo(this);

          }).AddTo(this);
    }

    private void LeaveDebris() {
        // Once only: another hit or touch can come before the destroy at the frame's end.
        if (_debrisLeft) return;
        _debrisLeft = true;
        var debris = Instantiate(_debris, transform.position, transform.rotation);
        debris.value = value;

        LevelController.ClearBot(this);

        // Sinks the debris at 2 units per second. This subscription ends with the debris, which is
        // destroyed after 10 seconds, about 20 units down.
        Observable.EveryFixedUpdate().Subscribe(_ => {
            debris.transform.position -= Vector3.up * 2 * Time.fixedDeltaTime;
        }).AddTo(debris);

        Destroy(debris.gameObject, 10);
        Destroy(gameObject);
    }

    protected override void OnTriggerEnter(Collider col) {
        // Base handling still applies player contact and missile damage, and touching anything
        // under a LevelController also wrecks the ship.
        base.OnTriggerEnter(col);
        var levelController = col.GetComponentInParent<LevelController>();
        if (levelController) {
            LeaveDebris();
        }
    }
}
