/*
 * Spins a pickup 30 degrees per second; its effect sets the player's hasBonus flag and clears it
 * after three seconds.
 */
using System;
using UnityEngine;
using UniRx;

public class Shield : PowerUp {
	
	// Update is called once per frame
	void Update ()
	{
		transform.rotation *= Quaternion.Euler(new Vector3(0,30* Time.deltaTime,0));
	}

	protected override IDisposable GetEffect(Collider other)
	{
	    var p = other.GetComponent<Player>();
        p.hasBonus = true;
		return Observable.Timer(TimeSpan.FromSeconds(3)).Subscribe(_ => p.hasBonus = false);
    }
}
