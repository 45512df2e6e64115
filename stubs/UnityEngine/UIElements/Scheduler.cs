// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): scheduled items and the per-frame update of
// the panels (run from Host.FrameTicked): scheduled items, then GeometryChangedEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement element;
        public Scheduler(VisualElement element) { this.element = element; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(element, updateEvent);
            item.Resume();
            return item;
        }
    }

    /// <summary>An action run once (after its delay) or every interval, while its element is in a panel; the clock
    /// starts when the item is scheduled or its element joins a panel, as in Unity.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly VisualElement element;
        readonly Action action;
        long delayMs, intervalMs;
        double startMs = -1, lastMs = -1;

        public ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
        }

        bool isActive;

        internal void Resume()
        {
            isActive = true;
            startMs = lastMs = -1;
            UIRuntime.Add(this);
        }

        public void Pause() => isActive = false;

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            this.delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            return this;
        }

        /// <summary>Runs the action when due; false when the item is done.</summary>
        internal bool Tick(double nowMs)
        {
            if (!isActive) return false;
            if (element.panel == null)
            {
                startMs = lastMs = -1;
                return !element.orphaned;
            }
            if (startMs < 0) startMs = nowMs;
            if (lastMs < 0 ? nowMs - startMs < delayMs : nowMs - lastMs < intervalMs) return true;
            lastMs = nowMs;
            try { action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (intervalMs <= 0) isActive = false;
            return isActive;
        }
    }

    /// <summary>The frame update of every panel, hooked to Host.FrameTicked.</summary>
    internal static class UIRuntime
    {
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        static readonly List<VisualElement> watched = new List<VisualElement>();

        /// <summary>Subscribes the update to the host's frame (once).</summary>
        internal static void Hook()
        {
            Host.FrameTicked -= Tick;
            Host.FrameTicked += Tick;
        }

        internal static void Add(ScheduledItem item)
        {
            Hook();
            if (!items.Contains(item)) items.Add(item);
        }

        /// <summary>Sends <paramref name="element"/> a GeometryChangedEvent when its rectangle changes in a panel.</summary>
        internal static void Watch(VisualElement element)
        {
            Hook();
            if (!watched.Contains(element)) watched.Add(element);
        }

        static void Tick()
        {
            double now = Time.realtimeSinceStartup * 1000.0;
            foreach (var item in items.ToArray())
            {
                if (!item.Tick(now)) items.Remove(item);
            }
            foreach (var e in watched.ToArray())
            {
                if (e.panel == null)
                {
                    if (e.orphaned) watched.Remove(e);
                    continue;
                }
                Rect r = e.layout;
                if (e.sentLayout == r) continue;
                using var evt = GeometryChangedEvent.GetPooled();
                e.sentLayout = r;
                e.SendEvent(evt);
            }
        }
    }
}
