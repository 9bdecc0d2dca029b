/*
 * Holds a shared static PlayerProfit stream of integer values.
 */
using UnityEngine;
using UniRx;

public class UIManager : MonoBehaviour {
    public static System.IObservable<int> PlayerProfit;
}
