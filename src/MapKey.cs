/*
 * Models one clickable key: pressing it shifts its nodes slightly and tells the runner, and
 * releasing restores them and tells the runner again.
 */
using UnityEngine;

namespace ModernMowCabMap
{
    /// <summary>A single key on the map: clicking it presses it and notifies the runner.</summary>
    public class MapKey : MonoBehaviour, IPickable
    {
        public CabMapRunner runner;
        public string carId;
        public string action;
        /// <summary>Nodes that move when the key is pressed.</summary>
        public Transform[] pressNodes = new Transform[0];
        /// <summary>
        /// Rest positions, captured once on the first press or release and indexed like pressNodes;
        /// null nodes keep a zero entry that is never read.
        /// </summary>
        private Vector3[] _rest;

        public float MaxPickDistance { get { return 4f; } }
        public int Priority { get { return 0; } }

        public TooltipInfo TooltipInfo { get { return runner != null ? runner.Tooltip(this) : TooltipInfo.Empty; } }

        public PickableActivationFilter ActivationFilter { get { return PickableActivationFilter.PointerDown; } }

        public void Activate(PickableActivateEvent evt)
        {
            SetPressed(true);
            if (runner != null) runner.Press(this);
        }

        public void Deactivate()
        {
            SetPressed(false);
            if (runner != null) runner.Release(this);
        }

        private void SetPressed(bool down)
        {
            if (_rest == null)
            {
                _rest = new Vector3[pressNodes.Length];
                for (int i = 0; i < pressNodes.Length; i++)
                    if (pressNodes[i] != null) _rest[i] = pressNodes[i].localPosition;
            }
            for (int i = 0; i < pressNodes.Length; i++)
            {
                Transform t = pressNodes[i]; if (t == null) continue;
                // Pressing offsets each node from its captured rest by 0.0025 units along its own
                // local down direction; releasing returns it to that rest, so repeated presses
                // never accumulate drift.
                t.localPosition = down
                    ? _rest[i] + t.localRotation * new Vector3(0f, -0.0025f, 0f)
                    : _rest[i];
            }
        }
    }
}
