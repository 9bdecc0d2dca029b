/*
 * Skin entry: model prefab, stats and price; Player copies its stats in Awake.
 */
using UnityEngine;


[System.Serializable]
public class Skin
{
    public GameObject prefab;
    public float Damage;
    public float Health;
    public float Velocity;
    public int Price;
}
