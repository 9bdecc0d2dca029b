// Stand-in for UniRx (reactive extensions for Unity, UniRx and UniRx.Triggers): only the members the
// scripts call, with the Rx work handed on to System.Reactive. Timers run on the engine stand-in's
// game-time clock, which stops while Time.timeScale is 0; frame streams come from its player loop.
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public static class Scheduler
    {
        public static IScheduler MainThreadIgnoreTimeScale => PlayerLoop.realClock;
    }

    public struct Pair<T>
    {
        public T Previous { get; }
        public T Current { get; }
        public Pair(T previous, T current) { Previous = previous; Current = current; }
    }

    /// <summary>Gives its value to each new subscriber, then each change.</summary>
    public class ReactiveProperty<T> : IObservable<T>
    {
        T value;
        readonly Subject<T> changes = new Subject<T>();
        public ReactiveProperty(T value = default) { this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                changes.OnNext(value);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            observer.OnNext(value);
            return changes.Subscribe(observer);
        }
    }

    public class FloatReactiveProperty : ReactiveProperty<float> { public FloatReactiveProperty(float value = 0) : base(value) { } }
    public class IntReactiveProperty : ReactiveProperty<int> { public IntReactiveProperty(int value = 0) : base(value) { } }
    public class BoolReactiveProperty : ReactiveProperty<bool> { public BoolReactiveProperty(bool value = false) : base(value) { } }

    public static class Observable
    {
        public static IObservable<long> Timer(TimeSpan dueTime) => Rx.Timer(dueTime, PlayerLoop.gameClock);
        public static IObservable<long> Timer(TimeSpan dueTime, IScheduler scheduler) => Rx.Timer(dueTime, scheduler);
        public static IObservable<long> Timer(TimeSpan dueTime, TimeSpan period) => Rx.Timer(dueTime, period, PlayerLoop.gameClock);
        /// <summary>
        /// Each subscriber here gets the player loop's shared frame count, not a count of its own
        /// from zero as UniRx gives; the fixed stream likewise carries the current frame number
        /// rather than a count of fixed steps.
        /// </summary>
        public static IObservable<long> EveryUpdate() => Rx.Defer(() => PlayerLoop.update);
        public static IObservable<long> EveryFixedUpdate() => Rx.Defer(() => PlayerLoop.fixedUpdate);
        public static IObservable<long> NextFrame() => Rx.Take(EveryUpdate(), 1);

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate) => Rx.Where(source, predicate);
        public static IObservable<R> Select<T, R>(this IObservable<T> source, Func<T, R> selector) => Rx.Select(source, selector);
        public static IObservable<R> SelectMany<T, R>(this IObservable<T> source, Func<T, IObservable<R>> selector) => Rx.SelectMany(source, selector);
        public static IObservable<T> Do<T>(this IObservable<T> source, Action<T> onNext) => Rx.Do(source, onNext);
        public static IObservable<T> DistinctUntilChanged<T>(this IObservable<T> source) => Rx.DistinctUntilChanged(source);
        public static IObservable<T> TakeUntil<T, U>(this IObservable<T> source, IObservable<U> other) => Rx.TakeUntil(source, other);
        public static IConnectableObservable<T> Publish<T>(this IObservable<T> source) => Rx.Publish(source);

        /// <summary>An exception in onNext is logged and ends this subscription, as Unity logs it and goes on.</summary>
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            var subscription = new SingleAssignmentDisposable();
            subscription.Disposable = ObservableExtensions.Subscribe(source, x =>
            {
                try { onNext(x); }
                catch (Exception e) { Debug.Log($"{e.GetType().Name}: {e.Message}"); subscription.Dispose(); }
            });
            return subscription;
        }

        /// <summary>Skips the first value, then gives each value with the one before it.</summary>
        public static IObservable<Pair<T>> Pairwise<T>(this IObservable<T> source) => Rx.Defer(() =>
        {
            var count = 0;
            var previous = default(T);
            return Rx.Where(Rx.Select(source, x =>
            {
                var pair = new Pair<T>(previous, x);
                previous = x;
                return (count++ > 0, pair);
            }), p => p.Item1).Select(p => p.pair);
        });

        /// <summary>Disposed when that component's object is destroyed.</summary>
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (!component) disposable.Dispose();
            else component.onDestroy.Subscribe(_ => disposable.Dispose());
            return disposable;
        }

        public static IObservable<T> TakeUntilDestroy<T>(this IObservable<T> source, Component component) => Rx.TakeUntil(source, component.onDestroy);
        public static IObservable<T> TakeUntilDisable<T>(this IObservable<T> source, Component component) =>
            Rx.TakeUntil(source, Rx.Merge(component.onDisable, component.onDestroy));

        /// <summary>Polled each frame; gives the first value, then each change.</summary>
        public static IObservable<R> ObserveEveryValueChanged<T, R>(this T source, Func<T, R> selector) =>
            Rx.DistinctUntilChanged(Rx.Defer(() => Rx.StartWith(Rx.Select(EveryUpdate(), _ => selector(source)), selector(source))));

        public static IDisposable SubscribeToText<T>(this IObservable<T> source, Text text) => source.Subscribe(x => text.text = x.ToString());
    }
}

namespace UniRx.Triggers
{
    public class ObservablePointerDownTrigger : MonoBehaviour, IPointerDownHandler
    {
        internal readonly Subject<PointerEventData> pointerDown = new Subject<PointerEventData>();
        public void OnPointerDown(PointerEventData eventData) => pointerDown.OnNext(eventData);
    }

    public static class ObservableTriggerExtensions
    {
        public static IObservable<PointerEventData> OnPointerDownAsObservable(this Component component) =>
            (component.GetComponent<ObservablePointerDownTrigger>() ?? component.gameObject.AddComponent<ObservablePointerDownTrigger>()).pointerDown;
    }
}
