using System;
using UniRx;
using UnityEngine;

public static class TouchControls
{
    /// <summary>
    /// The screen position of each touch as it begins.
    /// </summary>
    public static IObservable<Vector3> ObservableClick { get; } = Observable.EveryUpdate()
        .Where(_ => Input.GetMouseButtonDown(0))
        .Select(_ => Input.mousePosition);

    /// <summary>
    /// Each fixed update, whether the screen is pressed.
    /// </summary>
    public static IObservable<bool> ObservablePress { get; } = Observable.EveryFixedUpdate()
        .Select(_ => Input.GetMouseButton(0));
}
