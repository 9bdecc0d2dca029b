/*
 * A projectile that, one second after spawning, leaves a short-lived Water effect at its
 * horizontal position and destroys itself; Bot applies its Damage.
 */
using System;
using UnityEngine;
using Tools;
using UniRx;

public class Missile : MonoBehaviour {

    public float Damage;
    public GameObject Explosion;
    public GameObject Water;

    public GameObject owner;

    void Start() {
        Observable.Timer(TimeSpan.FromSeconds(1)).Subscribe(_ => {
            Destroy(Instantiate(Water, transform.position.Horizontal(), Quaternion.identity),1);
            Destroy(gameObject);
        }).AddTo(this);
    }
}
