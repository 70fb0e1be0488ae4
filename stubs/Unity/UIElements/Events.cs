// Stand-in for UnityEngine.UIElements events (UI Toolkit can't be had here): the event classes the
// UI registers for, callback registration on CallbackEventHandler, and dispatch through the element
// tree as UI Toolkit does it (trickle-down from the root, the target, bubble-up), with
// StopPropagation, pointer capture and KeyCode. Events are sent with SendEvent and, as in Unity,
// reach only elements on a panel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
}

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public long timestamp { get; } = (long)(Time.realtimeSinceStartupAsDouble * 1000);
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public abstract long eventTypeId { get; }

        public void StopPropagation() => isPropagationStopped = true;
        /// <summary>
        /// Does nothing in this stub, whereas in Unity disposing a pooled event returns it to its
        /// pool.
        /// </summary>
        public virtual void Dispose() { }

        static long _nextTypeId;
        internal static long NewTypeId() => ++_nextTypeId;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long Id = NewTypeId();
        public static long TypeId() => Id;
        public override long eventTypeId => Id;
        /// <summary>
        /// Each call builds a new event instead of taking one from a pool as Unity does, so the
        /// returned object is never reused.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int clickCount { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent, IPointerEventFeed where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = tricklesDown = true; }
        void IPointerEventFeed.Set(int id, int b, Vector3 pos, int clicks) { pointerId = id; button = b; position = pos; clickCount = clicks; }
        public int pointerId { get; internal set; }
        public int button { get; internal set; } = -1;
        public Vector3 position { get; internal set; }
        public Vector3 localPosition
        {
            // Offsets by the top-left of the current target's worldBound only, so any rotation or
            // scale on the element is ignored, unlike Unity, which maps the point through the
            // element's world-to-local transform.
            get { var o = currentTarget is VisualElement ve ? ve.worldBound.Position() : Vector2.zero; return new Vector3(position.x - o.x, position.y - o.y, position.z); }
        }
        public int clickCount { get; internal set; }
        public EventModifiers modifiers { get; internal set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;

        public static T GetPooled(IPointerEvent triggerEvent)
        {
            var e = GetPooled();
            // Only the pointer id, button, position and click count are copied, so the new event
            // keeps no modifiers, while Unity's overload also carries the trigger event's modifier
            // keys across.
            e.pointerId = triggerEvent.pointerId; e.button = triggerEvent.button;
            e.position = triggerEvent.position; e.clickCount = triggerEvent.clickCount;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        protected PointerCaptureEventBase() { bubbles = tricklesDown = true; }
        public IEventHandler relatedTarget { get; internal set; }
        public int pointerId { get; internal set; }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        protected MouseEventBase() { bubbles = tricklesDown = true; }
        public Vector2 mousePosition { get; internal set; }
        /// <summary>
        /// Like localPosition, this subtracts the worldBound origin and ignores element transforms,
        /// unlike Unity's world-to-local mapping.
        /// </summary>
        public Vector2 localMousePosition => mousePosition - (currentTarget is VisualElement ve ? ve.worldBound.Position() : Vector2.zero);
        public EventModifiers modifiers { get; internal set; }
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase() { bubbles = tricklesDown = true; }
        public char character { get; private set; }
        public KeyCode keyCode { get; private set; }
        public EventModifiers modifiers { get; private set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.character = c; e.keyCode = keyCode; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        protected FocusEventBase() { tricklesDown = true; }
        public Focusable relatedTarget { get; internal set; }
        internal static T Make(Focusable related) { var e = GetPooled(); e.relatedTarget = related; return e; }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; } }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        /// <summary>
        /// Nothing in this stub ever sets newRect, so handlers always read the default Rect, unlike
        /// Unity, where the event carries the element's new layout rectangle (and its old one).
        /// </summary>
        public Rect newRect { get; private set; }
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public interface IChangeEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public ChangeEvent() { bubbles = tricklesDown = true; }
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue; e.newValue = newValue;
            return e;
        }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(long type, Delegate key, TrickleDown phase, Action<EventBase> call)> _callbacks =
            new List<(long, Delegate, TrickleDown, Action<EventBase>)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            long type = EventBase<TEventType>.TypeId();
            if (_callbacks.Any(c => c.type == type && c.key == (Delegate)callback && c.phase == useTrickleDown)) return;
            _callbacks.Add((type, callback, useTrickleDown, e => callback((TEventType)e)));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            long type = EventBase<TEventType>.TypeId();
            _callbacks.RemoveAll(c => c.type == type && c.key == (Delegate)callback && c.phase == useTrickleDown);
            _callbacks.Add((type, callback, useTrickleDown, e => callback((TEventType)e, userArgs)));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            long type = EventBase<TEventType>.TypeId();
            _callbacks.RemoveAll(c => c.type == type && c.key == (Delegate)callback && c.phase == useTrickleDown);
        }


        /// <summary>Whether a click acts on the handler: it has a click, pointer down or pointer up callback.</summary>
        internal bool HasClickCallbacks => _callbacks.Any(c =>
            c.type == ClickEvent.TypeId() || c.type == PointerDownEvent.TypeId() || c.type == PointerUpEvent.TypeId());

        /// <summary>
        /// Dispatches at once: trickle-down from the root, the target, then bubble-up. As in Unity,
        /// an element that is on no panel gets no events.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            if (this is VisualElement ve && ve.panel == null) return;
            e.target ??= this;
            var target = PointerCapture.Redirect(e, this);
            var path = new List<CallbackEventHandler>();
            for (var h = (target as VisualElement)?.hierarchy.parent; h != null; h = h.hierarchy.parent) path.Add(h);
            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                    path[i].Invoke(e, PropagationPhase.TrickleDown);
            if (!e.isPropagationStopped) target.Invoke(e, PropagationPhase.AtTarget);
            if (e.bubbles)
                foreach (var h in path)
                {
                    if (e.isPropagationStopped) break;
                    h.Invoke(e, PropagationPhase.BubbleUp);
                }
            e.currentTarget = target;
            e.propagationPhase = PropagationPhase.DefaultAction;
            // Only this one default-action hook runs, after bubbling, for the dispatch target.
            target.ExecuteDefaultAction(e);
        }

        void Invoke(EventBase e, PropagationPhase phase)
        {
            e.currentTarget = this;
            e.propagationPhase = phase;
            foreach (var c in _callbacks.ToList())
            {
                if (c.type != e.eventTypeId) continue;
                if (phase == PropagationPhase.TrickleDown && c.phase != TrickleDown.TrickleDown) continue;
                if (phase == PropagationPhase.BubbleUp && c.phase != TrickleDown.NoTrickleDown) continue;
                c.call(e);
            }
        }

        protected virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    /// <summary>Which element holds each pointer; pointer events go to the element that captured the pointer.</summary>
    static class PointerCapture
    {
        static readonly Dictionary<int, IEventHandler> Held = new Dictionary<int, IEventHandler>();

        internal static CallbackEventHandler Redirect(EventBase e, CallbackEventHandler target) =>
            e is IPointerEvent p && !(e is PointerEnterEvent) && !(e is PointerLeaveEvent)
                && Held.TryGetValue(p.pointerId, out var h) && h is CallbackEventHandler c ? c : target;

        internal static bool Has(IEventHandler h, int pointerId) => Held.TryGetValue(pointerId, out var x) && x == h;

        internal static void Capture(IEventHandler h, int pointerId)
        {
            if (Has(h, pointerId)) return;
            if (Held.TryGetValue(pointerId, out var old)) Release(old, pointerId);
            Held[pointerId] = h;
            var e = PointerCaptureEvent.GetPooled();
            e.pointerId = pointerId;
            h.SendEvent(e);
        }

        internal static void Release(IEventHandler h, int pointerId)
        {
            if (!Has(h, pointerId)) return;
            Held.Remove(pointerId);
            var e = PointerCaptureOutEvent.GetPooled();
            e.pointerId = pointerId;
            h.SendEvent(e);
        }
    }

    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => PointerCapture.Has(handler, pointerId);
        public static void CapturePointer(this IEventHandler handler, int pointerId) => PointerCapture.Capture(handler, pointerId);
        public static void ReleasePointer(this IEventHandler handler, int pointerId) => PointerCapture.Release(handler, pointerId);
    }
}
