/*
 * Lets the player stick explosive charges to whatever their head is aimed at and set them all off
 * by tapping the right thumbstick a set number of times within a time window. BuildMenu loads a
 * saved on/off preference and adds the tuning controls. Update, called each frame, drops charges
 * whose holder was destroyed and blinks the LEDs. It then turns button and stick presses into
 * calls to PlaceCharge or into detonation taps. Placed charges live in _charges, oldest first,
 * each with the materials it made, so Cleanup can destroy them along with the holder.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JaldeMex
{
    /// <summary>
    /// Planted explosive charge. Place it on whatever you're looking at (door, wall), tap the right stick
    /// the tap count times to detonate.
    /// </summary>
    public class BreachingChargeSystem
    {
        /// <summary>
        /// Created in BuildMenu; the toggle callback writes to it and saves, so BuildMenu must run
        /// before that toggle can fire.
        /// </summary>
        private MelonPreferences_Entry<bool> _enabledPref;
        private PlaceButton _placeButton;
        /// <summary>
        /// Last frame's button and stick states, so an action fires only on the frame a press
        /// begins.
        /// </summary>
        private bool _prevPlace;
        private bool _prevStick;
        /// <summary>
        /// Taps counted in the current sequence and the time of its first tap; the window is
        /// measured from that first tap.
        /// </summary>
        private int _taps;
        private float _firstTap;
        /// <summary>
        /// Built on the first beep by PlayBeep.
        /// </summary>
        private AudioClip[] _beeps;
        private readonly MelonLogger.Instance _log;
        private bool _enabled = true;
        private int _tapsNeeded = 3;
        private float _window = 1f;
        private float _range = 3f;
        private int _maxCharges = 4;
        private float _radius = 5f;
        private float _force = 900f;
        private float _doorForce = 2500f;
        private readonly System.Collections.Generic.List<Charge> _charges = new System.Collections.Generic.List<Charge>();

        public BreachingChargeSystem(MelonLogger.Instance log) { _log = log; }

        public void BuildMenu(Page gear)
        {
            // The category and entry are loaded here, replacing the default _enabled with the
            // saved value.
            var cat = MelonPreferences.CreateCategory("JaldeMex_Breach");
            _enabledPref = cat.CreateEntry("Enabled", true);
            _enabled = _enabledPref.Value;

            gear.CreateBool("Breaching Charge ON / OFF", Color.green, _enabled, v =>
            {
                _enabled = v; _enabledPref.Value = v; MelonPreferences.Save();
                // Switching off destroys every placed charge without a blast.
                if (!v) RemoveAll();
                Popup(v ? "Breaching charge ON" : "Breaching charge OFF",
                      v ? Color.green : Color.red, v ? NotificationType.Success : NotificationType.Warning);
            });

            var wpn = gear.CreatePage("Breaching Charge", Color.red);
            wpn.CreateEnum("Place Button", Color.white, _placeButton, v => _placeButton = (PlaceButton)v);
            wpn.CreateFunction("Place Charge (where I'm looking)", Color.green, PlaceCharge);
            wpn.CreateFunction("Detonate All Now", Color.red, DetonateAll);
            wpn.CreateFunction("Remove All Charges", Color.grey, RemoveAll);
            // Value, step, minimum, maximum: taps range 2–5, the window 0.5–2.0 s in 0.1 s steps;
            // the integer sliders are cast back to float fields.
            wpn.CreateInt("Taps To Detonate", Color.yellow, _tapsNeeded, 1, 2, 5, v => _tapsNeeded = v);
            wpn.CreateFloat("Tap Window (s)", Color.yellow, _window, 0.1f, 0.5f, 2.0f, v => _window = v);
            wpn.CreateInt("Place Range (m)", Color.yellow, (int)_range, 1, 1, 10, v => _range = v);
            wpn.CreateInt("Max Charges", Color.yellow, _maxCharges, 1, 1, 10, v => _maxCharges = v);
            wpn.CreateInt("Blast Radius (m)", Color.yellow, (int)_radius, 1, 2, 12, v => _radius = v);
            wpn.CreateInt("Blast Force", Color.yellow, (int)_force, 100, 100, 3000, v => _force = v);
            wpn.CreateInt("Door Push Force", Color.yellow, (int)_doorForce, 250, 0, 6000, v => _doorForce = v);
        }

        public void Update()
        {
            if (!_enabled) return;

            // LED is lit for the first 0.2 s of each second: at Time.time 3.15 the remainder 0.15
            // is under 0.2 so it shows, at 3.5 it is hidden.
            bool blink = Mathf.Repeat(Time.time, 1f) < 0.2f;
            // Walk backwards so RemoveAt doesn't skip the next entry. A holder destroyed along
            // with the object it was parented to compares equal to null, and its charge is dropped
            // here with its materials.
            for (int i = _charges.Count - 1; i >= 0; i--)
            {
                var c = _charges[i];
                if (c.Root == null) { Cleanup(c); _charges.RemoveAt(i); continue; }
                if (c.Led != null) c.Led.SetActive(blink);
            }

            bool placeBtn = false, stick = false;
            // Any exception while reading controllers skips the rest of this frame, including the
            // previous-state updates.
            try
            {
                var left = Player.LeftController;
                var right = Player.RightController;
                switch (_placeButton)
                {
                    // X and Y map to the left controller's A and B buttons.
                    case PlaceButton.X: placeBtn = left != null && left.GetAButton(); break;
                    case PlaceButton.Y: placeBtn = left != null && left.GetBButton(); break;
                    case PlaceButton.A: placeBtn = right != null && right.GetAButton(); break;
                }
                stick = right != null && right.GetThumbStick();
            }
            catch { return; }

            if (placeBtn && !_prevPlace) PlaceCharge();
            _prevPlace = placeBtn;

            // Stick taps only count while at least one charge exists.
            if (stick && !_prevStick && _charges.Count > 0)
            {
                // With 3 taps and a 1 s window: taps at 10.0, 10.4 and 10.8 count 1, 2, 3 and
                // detonate; a third tap at 11.2 is 1.2 s after the first, so it starts a new count
                // of 1.
                if (_taps == 0 || Time.time - _firstTap > _window) { _taps = 1; _firstTap = Time.time; }
                else _taps++;

                if (_taps >= _tapsNeeded) { _taps = 0; DetonateAll(); }
                else PlayBeep(_taps - 1);
            }
            _prevStick = stick;
        }

        // anything belonging to a RigManager (the player's own body) is never a surface to stick to.
        private static bool IsMine(Collider c)
        {
            try
            {
                // Checks the collider's own object and its ancestors.
                return c.GetComponentInParent<RigManager>() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a colliderless primitive under parent in local space, with a new material added
        /// to mats so Cleanup can destroy it; returns null, creating nothing, when no shader is
        /// available.
        /// </summary>
        private GameObject MakePart(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Color color, System.Collections.Generic.List<Material> mats)
        {
            Shader shader = FireEffects.GetShader();
            if (shader == null) return null;
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var m = new Material(shader); m.color = color;
            go.GetComponent<Renderer>().material = m;
            mats.Add(m);
            return go;
        }

        private void PlaceCharge()
        {
            if (!_enabled) { Popup("Breaching charge is OFF", Color.yellow, NotificationType.Warning); return; }
            var head = Player.Head;
            if (head == null) return;

            // RaycastAll returns hits in no set order, so the loop picks the nearest one that
            // qualifies.
            var hits = Physics.RaycastAll(head.position, head.forward, _range);
            RaycastHit best = default(RaycastHit);
            float bestDist = float.MaxValue;
            bool found = false;
            foreach (var hit in hits)
            {
                var col = hit.collider;
                if (col == null || col.isTrigger) continue;
                if (IsMine(col)) continue;
                if (hit.distance < 0.1f) continue;
                if (hit.distance < bestDist) { bestDist = hit.distance; best = hit; found = true; }
            }
            // Once a surface is found, the oldest charges are removed without exploding until
            // there is room: with a limit of 4 and 4 placed, charge 0 goes.
            if (!found) { Popup("Nothing to stick it to", Color.yellow, NotificationType.Warning); return; }
            while (_charges.Count >= _maxCharges) RemoveCharge(_charges[0]);

            var c = new Charge();

            var holder = new GameObject("JaldeMex_BreachingCharge");
            c.Root = holder;

            // use the player's own up if the surface being stuck to is roughly horizontal - otherwise
            // world up is parallel to the surface normal and the rotation would be undefined.
            Vector3 up = Mathf.Abs(Vector3.Dot(best.normal, Vector3.up)) > 0.95f ? head.up : Vector3.up;
            // The back plate is 0.03 deep and centred on the holder, so it reaches 0.015 each way;
            // the 0.016 offset keeps it 1 mm off the surface.
            holder.transform.position = best.point + best.normal * 0.016f;
            // Holder forward points into the surface, so parts at negative local z (brick at
            // -0.012, LED at -0.026) sit on the outward face.
            holder.transform.rotation = Quaternion.LookRotation(-best.normal, up);

            // plastic back plate
            MakePart(PrimitiveType.Cube, holder.transform, Vector3.zero,
                     new Vector3(0.2f, 0.2f, 0.03f), new Color(0.10f, 0.10f, 0.10f), c.Mats);

            // camouflaged brick
            MakePart(PrimitiveType.Cube, holder.transform, new Vector3(0f, 0f, -0.012f),
                     new Vector3(0.17f, 0.17f, 0.02f), new Color(0.28f, 0.30f, 0.22f), c.Mats);

            // LED in the top-right corner - blinks while the charge is armed
            c.Led = MakePart(PrimitiveType.Sphere, holder.transform,
                             new Vector3(0.06f, 0.06f, -0.026f),
                             new Vector3(0.028f, 0.028f, 0.028f), new Color(1f, 0.1f, 0.1f), c.Mats);

            // On a rigidbody the holder is parented to it, keeping its world pose, so the charge
            // rides along with a swinging door; if that body is destroyed, Update drops the
            // charge.
            var rb = best.collider.attachedRigidbody;
            if (rb != null) holder.transform.SetParent(rb.transform, true);
            c.Target = rb;
            c.PushDir = -best.normal;

            _charges.Add(c);
            // Called after Add so the beep sounds at the new charge.
            PlayBeep(0);

            Popup($"Charge placed ({_charges.Count}). Tap right stick {_tapsNeeded}x to detonate",
                  Color.green, NotificationType.Success);
        }

        private void DetonateAll()
        {
            if (_charges.Count == 0) return;
            // The list is cleared only after the loop, because changing it inside foreach would
            // throw. Charges whose holder is already gone make no blast, but are cleaned up all the
            // same.
            foreach (var c in _charges)
            {
                // Blast radius and forces are read at detonation time, so changing the settings
                // affects charges already placed.
                if (c.Root != null) FireEffects.Breach(c.Root.transform.position, c.PushDir, c.Target, _radius, _force, _doorForce);
                Cleanup(c);
            }
            _charges.Clear();
        }

        private void RemoveCharge(Charge c)
        {
            Cleanup(c);
            _charges.Remove(c);
        }

        // removes every charge with no explosion at all - placed by mistake, or left armed.
        private void RemoveAll()
        {
            foreach (var c in _charges) Cleanup(c);
            _charges.Clear();
        }

        private void Cleanup(Charge c)
        {
            try
            {
                // Materials are destroyed one by one because destroying the holder does not
                // destroy materials made with new Material; exceptions are swallowed.
                foreach (var m in c.Mats) if (m != null) Object.Destroy(m);
                if (c.Root != null) Object.Destroy(c.Root);
            }
            catch { }
        }

        // ---- beeps ----
        private void PlayBeep(int index)
        {
            if (_beeps == null)
            {
                // rising three-note arming sequence
                _beeps = new[] { MakeBeep(900f), MakeBeep(1150f), MakeBeep(1450f) };
            }
            // Sound comes from the newest charge, else the head, else the world origin.
            var pos = _charges.Count > 0 && _charges[_charges.Count - 1].Root != null
                ? _charges[_charges.Count - 1].Root.transform.position
                : (Player.Head != null ? Player.Head.position : Vector3.zero);
            // Index is clamped to 0–2: with 5 taps needed, taps 3 and 4 both play the top note.
            try { AudioSource.PlayClipAtPoint(_beeps[Mathf.Clamp(index, 0, 2)], pos, 0.9f); } catch { }
        }

        private static AudioClip MakeBeep(float freq)
        {
            int n = 3969; // 90 ms at 44.1 kHz
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Fades in and out over 0.008 × 44100 ≈ 353 samples at each end: sample 176 gets
                // gain 0.5, the middle gets 1.
                float env = Mathf.Min(1f, Mathf.Min(i, n - i) / (44100f * 0.008f));
                data[i] = Mathf.Sin(2f * Mathf.PI * freq * i / 44100f) * 0.5f * env;
            }
            // Mono, 44.1 kHz, not streamed.
            var clip = AudioClip.Create("beep", n, 1, 44100, false);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            return clip;
        }

        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Breaching Charge", color, true),
                    Message = new NotificationText(text, color, true),
                    PopupLength = 1.5f, ShowTitleOnPopup = true, Type = type
                });
            }
            catch { }
        }

        /// <summary>
        /// One placed charge: its holder, parts, the body it rides on, and the push direction
        /// passed to FireEffects.Breach.
        /// </summary>
        private class Charge
        {
            public GameObject Root;       // holder object; every part is a child of it
            public GameObject Led;        // LED part
            public Rigidbody Target;      // body it's attached to (null if it's a static surface)
            public Vector3 PushDir;       // direction to push a door / moved impulse
            public readonly System.Collections.Generic.List<Material> Mats = new System.Collections.Generic.List<Material>();
        }
    }
}
