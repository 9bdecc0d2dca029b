/*
 * Base behaviour for bots. Start keeps the Rigidbody moving and turning at random. Trigger
 * contacts either end the level or subtract missile damage from the reactive Health. Subclasses
 * replace the strategy or Start and reuse this contact handling.
 */
using System;
using Tools;
using UniRx;
using UnityEngine;

public class Bot : MonoBehaviour {

    [Header("GameplayValues")]
    [SerializeField, Range(1,100)]
    protected float _aggroRadius;                                                       // Радиус видимости

    [SerializeField, Range(10, 1000)]
    protected float MaxHealth;                                                          //Максимальное ХП

    protected IDisposable _strategyHolder;

    protected FloatReactiveProperty Health = new FloatReactiveProperty();
    #region Gameplay

    public float velocity = 1.5f;          //Скорость

    protected virtual void StartWanderingStrategy(out IDisposable strategyHolder) {
        var rb = GetComponent<Rigidbody>();
        rb.velocity = transform.forward * velocity;

        // Fires at once and then every 6 seconds. Ticks are skipped while the component is
        // disabled, and the subscription ends with this object.
        strategyHolder = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(6))
            .Where(_ => enabled).Subscribe(_ => {
                // Integer Range excludes its upper bound, so this gives 0 or 1, which maps to -1
                // or +1 for a left or right 45° turn.
                var signature = UnityEngine.Random.Range(0, 2) * 2 - 1;
                var rotation = Quaternion.Euler(0, 45 * signature, 0);
                transform.rotation *= rotation;
                rb.velocity = rotation * rb.velocity;
            }).AddTo(this);
    }
    #endregion

    protected virtual void Start() {
        StartWanderingStrategy(out _strategyHolder);
    }

    protected virtual void OnTriggerEnter(Collider col) {
        var player = col.GetComponent<Player>();
        
        if (player && !player.hasBonus) {
            FindObjectOfType<LevelController>().Lose();
        }

        var missile = col.GetComponent<Missile>();
        // The owner check stops a ship's own missiles from hurting it. The explosion is parented
        // to the bot and removed after 1 second.
        if (missile && missile.owner != gameObject) {
            Health.Value -= missile.Damage;
            Destroy(Instantiate(missile.Explosion, col.transform.position, Quaternion.identity, transform),1);
            Destroy(missile.gameObject);
        }
    }
}
