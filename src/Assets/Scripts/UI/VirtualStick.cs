using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The on-screen stick: a ring with a knob. It rests at <see cref="IdleInset"/> from the bottom-left
    /// corner and jumps to where a finger grabs it.</summary>
    public class VirtualStick : VisualElement
    {
        /// <summary>Radius of the ring in px.</summary>
        public float Radius = 56f;
        /// <summary>Radius of the knob in px.</summary>
        public float Knob = 24f;
        /// <summary>Centre of the idle stick, in px from the left and bottom edges.</summary>
        public Vector2 IdleInset = new Vector2(96f, 96f);

        readonly VisualElement ring, knob;

        public VirtualStick()
        {
            AddToClassList("t-stick");
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            ring = Ui.In(K.Box("t-stick__ring"), this);
            knob = Ui.In(K.Box("t-stick__knob"), ring);
            ring.style.position = knob.style.position = Position.Absolute;
            ring.pickingMode = knob.pickingMode = PickingMode.Ignore;
            RegisterCallback<AttachToPanelEvent>(_ => Release());
        }

        /// <summary>The stick's centre at <paramref name="localOrigin"/>, the knob pushed by <paramref name="offset"/>
        /// (held inside the ring).</summary>
        public void Set(Vector2 localOrigin, Vector2 offset)
        {
            if (offset.magnitude > Radius) offset = offset.normalized * Radius;
            Place(localOrigin, offset, true);
        }

        /// <summary>Back to rest.</summary>
        public void Release()
        {
            float height = resolvedStyle.height;
            var idle = new Vector2(IdleInset.x, (float.IsNaN(height) ? 0f : height) - IdleInset.y);
            Place(idle, Vector2.zero, false);
        }

        void Place(Vector2 centre, Vector2 offset, bool active)
        {
            ring.style.width = ring.style.height = Radius * 2;
            ring.style.left = centre.x - Radius;
            ring.style.top = centre.y - Radius;
            knob.style.width = knob.style.height = Knob * 2;
            knob.style.left = Radius - Knob + offset.x;
            knob.style.top = Radius - Knob + offset.y;
            EnableInClassList("t-stick--on", active);
        }
    }
}
