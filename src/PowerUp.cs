using UnityEngine;
using System;
using UniRx;

public class PowerUp : MonoBehaviour
{
    /// <summary>
    /// Every subclass must override this, because the base throws.
    /// </summary>
    protected virtual IDisposable GetEffect(Collider other)
    {
        throw new NotImplementedException("AbstractEffect");
    }

    protected virtual void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponent<Player>();
        if (player) // check on not null value
        { 
            GetEffect(other)
                .AddTo(player); // the effect lives as long as the player
            // The pickup object is removed 0.2 s later. The effect subscription is owned by the
            // player.
            Destroy(gameObject, 0.2f);
        }
    }

}
