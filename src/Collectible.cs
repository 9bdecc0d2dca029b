/*
 * Turns a touched pickup into a reward. It plays the pickup sound at once, then hands itself to
 * the player's Pillage on the next frame.
 */
using UnityEngine;
using System;
using UniRx;

public class Collectible: PowerUp
{
    public AudioClip pillageSound;
    public int value;

    protected override IDisposable GetEffect(Collider other)
    {
        var player = other.GetComponent<Player>();
        return Observable.Timer(TimeSpan.Zero)//as soon as possible
            .Subscribe(_ =>
            {
                player.GetComponent<AudioSource>().PlayOneShot(pillageSound);
                Observable.NextFrame()
                .Subscribe(__=>player.Pillage(this));

            });
    }
}
