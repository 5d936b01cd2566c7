/*
 * Adds a timed, menu-toggled ground slide to the player's physics rig. Update reads the right
 * thumbstick each frame and calls TrySlide on a flick down. TrySlide checks prone state, cooldown,
 * ground and speed, then takes a snapshot of the rig's rigidbodies, the slide direction, the
 * ground height, the crouch targets and the feet. FixedUpdate then overwrites those bodies'
 * velocities on every physics step. That continues until the time fraction reaches 1, the pelvis
 * rises fast, or the pelvis is lost, and each of these paths ends in EndSlide. EndSlide clears the
 * snapshot and stamps the start of the cooldown.
 */
using MelonLoader;
using BoneLib;
using UnityEngine;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Page = BoneLib.BoneMenu.Page;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace JaldeMex
{
    /// <summary>
    /// Skater-style slide, switched on from the menu and only started while you're NOT prone.
    /// For a short burst it pushes your whole body along the direction you're moving, with a
    /// strength that fades over the slide. Bodies can be pulled down to a crouch height above
    /// the ground, and the two feet are driven into a slide pose. The direction comes from the
    /// pelvis velocity (or the head when standing still), and the ground is found by raycast.
    /// </summary>
    public class SlideSystem
    {
        /// <summary>
        /// The logger is used only for the one-time pelvis and feet warnings.
        /// </summary>
        public SlideSystem(MelonLogger.Instance log) { _log = log; }

        private readonly MelonLogger.Instance _log;
        /// <summary>
        /// Null until BuildMenu runs. Only the Enabled flag is persisted; every other setting below
        /// starts from its default each session.
        /// </summary>
        private MelonPreferences_Entry<bool> _enabledPref;

        private bool _enabled = true;
        /// <summary>
        /// Peak horizontal speed given to the non-foot bodies at the start of a slide. It fades to
        /// zero at the end.
        /// </summary>
        private float _boost = 8f;
        private float _duration = 0.9f;
        private float _cooldown = 1f;
        private float _minSpeed = 2f;
        private bool _needMove = true;
        private bool _sound = true;
        private bool _dust = true;
        private bool _pose = true;
        private float _poseStrength = 25f;
        private bool _crouch = true;
        private float _hipHeight = 0.4f;
        // Per-body target height above the ground while sliding: the hip height plus a fixed
        // offset for the upper body.
        private readonly System.Collections.Generic.Dictionary<Rigidbody, float> _lowTargets =
            new System.Collections.Generic.Dictionary<Rigidbody, float>();
        // Legs: which foot leads and the angle the lifted foot is raised by.
        private LeadLeg _lead = LeadLeg.Right;
        /// <summary>
        /// Starts at 0, so the lifted foot sits on the base arc in PoseLegs until the angle is
        /// raised from the menu.
        /// </summary>
        private float _legRaise;

        /// <summary>
        /// Starting far in the past means the first slide is never blocked by the cooldown, whose
        /// menu maximum is 5 s.
        /// </summary>
        private float _lastEnd = -10f;
        private float _dustTimer;
        private readonly System.Collections.Generic.List<Rigidbody> _bodies = new System.Collections.Generic.List<Rigidbody>();
        private Rigidbody _leadFoot, _trailFoot;
        /// <summary>
        /// -1 means no stick press is pending. ReadInput sets it to the press time in tap mode.
        /// </summary>
        private float _pushStart = -1f;

        private bool _sliding;
        private float _startTime;
        private Vector3 _dir;
        private Rigidbody _pelvis;
        private float _groundY;
        private float _prevStickY;
        /// <summary>
        /// Each warning is logged at most once per session, so a rig that never matches does not
        /// spam the log every attempt.
        /// </summary>
        private bool _warnedNoPelvis, _warnedNoFeet;
        private GameObject _audioGo;
        private AudioSource _src;
        private AudioClip _whoosh;

        public void BuildMenu(Page root)
        {
            MelonPreferences_Category cat = MelonPreferences.CreateCategory("JaldeMex_Slide");
            _enabledPref = cat.CreateEntry("Enabled", true);
            _enabled = _enabledPref.Value;
            // Turning the toggle off mid-slide ends the slide at once, saves the new value and
            // shows a popup.
            root.CreateBool("Slide ON / OFF", Color.green, _enabled, (v) =>
            {
                _enabled = v; _enabledPref.Value = v; MelonPreferences.Save();
                if (!v && _sliding) EndSlide();
                Popup(v ? "Slide ON" : "Slide OFF", v ? Color.green : Color.red, v ? NotificationType.Success : NotificationType.Warning);
            });
            Page p = root.CreatePage("Slide Settings", Color.cyan);
            // The menu works in whole numbers, so the float boost is truncated for display and set
            // from integer steps between 3 and 20.
            p.CreateInt("Slide Speed", Color.yellow, (int)_boost, 1, 3, 20, (v) => _boost = v);
            p.CreateFloat("Slide Time (s)", Color.yellow, _duration, 0.1f, 0.3f, 2f, (v) => _duration = v);
            p.CreateFloat("Cooldown (s)", Color.yellow, _cooldown, 0.25f, 0f, 5f, (v) => _cooldown = v);
            p.CreateInt("Min Speed To Start", Color.yellow, (int)_minSpeed, 1, 0, 10, (v) => _minSpeed = v);
            p.CreateBool("Need To Be Moving", Color.white, _needMove, (v) => _needMove = v);
            p.CreateBool("Slide Sound", Color.white, _sound, (v) => _sound = v);
            p.CreateBool("Dust Trail", Color.white, _dust, (v) => _dust = v);
            p.CreateBool("Slide Leg Pose", Color.white, _pose, (v) => _pose = v);
            p.CreateEnum("Lead Leg", Color.white, _lead, (v) => _lead = (LeadLeg)v);
            p.CreateInt("Pose Strength", Color.yellow, (int)_poseStrength, 5, 5, 60, (v) => _poseStrength = v);
            p.CreateInt("Leg Raise Angle (deg)", Color.yellow, (int)_legRaise, 5, 0, 80, (v) => _legRaise = v);
            p.CreateBool("Crouch During Slide", Color.white, _crouch, (v) => _crouch = v);
            // Shown in centimetres and converted back: 0.4 m appears as 40, moves in steps of 5
            // between 20 and 80, and 55 becomes 0.55 m.
            p.CreateInt("Crouch Hip Height (cm)", Color.yellow, (int)(_hipHeight * 100f), 5, 20, 80, (v) => _hipHeight = v / 100f);
        }

        public void Update()
        {
            // Ending an active slide here stops FixedUpdate from overwriting velocities after the
            // feature is switched off.
            if (!_enabled) { if (_sliding) EndSlide(); return; }
            ReadInput();
        }

        public void FixedUpdate()
        {
            if (!_sliding) return;
            if (_pelvis == null) { EndSlide(); return; }
            // t is the fraction of the slide elapsed. With a 0.9 s duration, 0.45 s in gives t =
            // 0.5. The 0.1 floor keeps the divisor above zero.
            float t = (Time.time - _startTime) / Mathf.Max(0.1f, _duration);
            if (t >= 1f) { EndSlide(); return; }
            // A fast upward pelvis speed, such as a jump, cancels the slide instead of pinning the
            // body to the ground.
            if (_pelvis.velocity.y > 2.5f) { EndSlide(); return; }
            // With a boost of 8 the push is 8 at t = 0, 8 × 0.5^1.5 ≈ 2.83 at t = 0.5, and 0 at t
            // = 1.
            float push = _boost * Mathf.Pow(1f - t, 1.5f);

            // Push every body except the feet along the slide; bodies above their crouch target are pulled down.
            for (int i = 0; i < _bodies.Count; i++)
            {
                Rigidbody b = _bodies[i];
                // The feet are skipped only when PoseLegs drives them. When they are null, because
                // the pose is off or was not found, the feet are pushed like every other body.
                if (b == null || b == _leadFoot || b == _trailFoot) continue;
                float vy = b.velocity.y;
                if (_crouch && _lowTargets.TryGetValue(b, out float low))
                {
                    float target = _groundY + low;
                    // Downward speed is proportional to the height above the target and clamped to
                    // -3..0. A body 0.2 above its target gets -1.6, and one 0.5 above gets -3.
                    // Bodies at or below the target keep their own vertical velocity.
                    if (b.position.y > target) vy = Mathf.Clamp((target - b.position.y) * 8f, -3f, 0f);
                }
                // Horizontal velocity is replaced, not added to, so the slide speed follows the
                // fading push exactly.
                b.velocity = new Vector3(_dir.x * push, vy, _dir.z * push);
            }

            if (_pose) PoseLegs(push);

            if (_dust)
            {
                // Counted in physics time, so one puff appears every 0.07 s whatever the fixed
                // step rate.
                _dustTimer -= Time.fixedDeltaTime;
                if (_dustTimer <= 0f)
                {
                    _dustTimer = 0.07f;
                    // The dust comes from the lead foot when it is posed, otherwise from 0.9 below
                    // the pelvis. Either point is moved 0.3 behind along the slide direction.
                    Vector3 at = (_pose && _leadFoot != null ? _leadFoot.position
                        : _pelvis.position + Vector3.down * 0.9f) - _dir * 0.3f;
                    FireEffects.Puff(at, new Color(0.7f, 0.65f, 0.55f, 0.6f));
                }
            }
        }

        private void ReadInput()
        {
            try
            {
                BaseController c = Player.RightController;
                if (c == null) return;
                Vector2 a = c.GetThumbStickAxis();
                float prev = _prevStickY;
                // These are edge triggers. Down fires once when the stick crosses -0.8 going down,
                // and up fires when it rises back past -0.4. The gap between the two thresholds
                // stops jitter near either one from retriggering.
                bool down = a.y <= -0.8f && prev > -0.8f;
                bool up = a.y > -0.4f && prev <= -0.4f;
                _prevStickY = a.y;
                // When ProneSystem.UsesRightStickDown is set, only a quick flick released within
                // 0.4 s slides, and a longer hold does not.
                if (ProneSystem.UsesRightStickDown)
                {
                    if (down) { _pushStart = Time.time; }
                    if (up)
                    {
                        // The positive check ignores a release that has no recorded press.
                        if (_pushStart > 0f && Time.time - _pushStart < 0.4f) TrySlide();
                        _pushStart = -1f;
                    }
                }
                else if (down) TrySlide();
            }
            catch { }
        }

        private Rigidbody GetPelvis()
        {
            try
            {
                PhysicsRig pr = Player.PhysicsRig;
                // Returns null on a missing rig or pelvis, or on any exception.
                if (pr != null && pr.m_pelvis != null) return pr.m_pelvis.GetComponent<Rigidbody>();
            }
            catch { }
            return null;
        }

        // Is this collider part of your avatar? Walk up its owner chain until we hit a RigManager.
        private bool IsMine(Collider col)
        {
            try { return col.GetComponentInParent<RigManager>() != null; }
            catch { return false; }
        }

        // Hit every collider below (ignoring your own body), nearest wins, works on modded maps.
        private bool TryGetGround(Rigidbody pelvis, out float groundY)
        {
            groundY = 0f;
            // The ray runs only 1.4 below the pelvis, so a player higher than that counts as
            // airborne and cannot slide. RaycastAll results are not sorted, which is why the loop
            // keeps the minimum distance.
            var hits = Physics.RaycastAll(pelvis.position, Vector3.down, 1.4f);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                Collider col = h.collider;
                if (col == null) continue;
                if (col.isTrigger) continue;
                // Any collider with a RigManager among its parents is skipped, so the rig's own
                // colliders are not taken as the ground.
                if (IsMine(col)) continue;
                if (h.distance < best) { best = h.distance; groundY = h.point.y; found = true; }
            }
            return found;
        }

        private void TrySlide()
        {
            if (_sliding) return;
            if (ProneSystem.IsProne) return;          // prone takes priority
            // The cooldown is measured from the last EndSlide, not from the start of that slide.
            if (Time.time - _lastEnd < _cooldown) return;
            Rigidbody pelvis = GetPelvis();
            if (pelvis == null)
            {
                if (!_warnedNoPelvis) { _warnedNoPelvis = true; _log.Warning("Couldn't find your pelvis body, so sliding can't start. This needs a tweak for your game version."); }
                return;
            }
            if (!TryGetGround(pelvis, out float ground)) return;

            Vector3 v = pelvis.velocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // For example, a pelvis velocity of (3, -1, 4) gives a flat speed of 5, which passes
            // the default minimum of 2, and a direction of (0.6, 0, 0.8).
            if (flat.magnitude >= _minSpeed) _dir = flat.normalized;
            else
            {
                // Falling back to the head direction happens only when Need To Be Moving is off.
                if (_needMove) return;
                Transform head = Player.Head;
                if (head == null) return;
                Vector3 f = Vector3.ProjectOnPlane(head.forward, Vector3.up);
                // Looking nearly straight up or down projects to an almost zero vector, which has
                // no usable direction, so the slide is refused.
                if (f.sqrMagnitude < 0.01f) return;
                _dir = f.normalized;
            }

            _bodies.Clear();
            try
            {
                // The body list is captured once per slide. Bodies added to the rig later are not
                // pushed.
                Il2CppArrayBase<Rigidbody> all = Player.PhysicsRig.GetComponentsInChildren<Rigidbody>();
                for (int i = 0; i < all.Length; i++) { Rigidbody b = all[i]; if (b != null) _bodies.Add(b); }
            }
            catch { _bodies.Add(pelvis); }
            // If the rig yields no bodies, the pelvis alone is driven.
            if (_bodies.Count == 0) _bodies.Add(pelvis);

            _pelvis = pelvis;
            _startTime = Time.time;
            _sliding = true;
            _groundY = ground;
            // This must follow the assignment of _pelvis, because BuildCrouchTargets identifies
            // the pelvis by reference.
            BuildCrouchTargets();
            _leadFoot = null;
            _trailFoot = null;
            // This needs _dir and _bodies already set, because FindFeet splits the feet by side of
            // the slide direction.
            if (_pose) FindFeet(pelvis);
            if (_sound) PlayWhoosh();
        }

        private void EndSlide()
        {
            _sliding = false;
            // Every ending, including disabling and losing the pelvis, restarts the cooldown.
            _lastEnd = Time.time;
            _bodies.Clear();
            _pelvis = null;
            _lowTargets.Clear();
            _leadFoot = null;
            _trailFoot = null;
        }

        // Target height above the ground for the pelvis and upper body while crouched:
        // the hip height plus a fixed offset per body part.
        private void BuildCrouchTargets()
        {
            _lowTargets.Clear();
            if (!_crouch) return;
            foreach (Rigidbody b in _bodies)
            {
                if (b == null) continue;
                // The name checks run in order and the first match wins, so a name containing both
                // "head" and "spine" gets the head offset.
                string n = b.name.ToLowerInvariant();
                float y = -1f;
                // With a hip height of 0.4, the targets above the ground are: pelvis 0.4, head
                // 0.9, neck 0.78, shoulders 0.75, chest and spine 0.62.
                if (b == _pelvis) y = _hipHeight;
                else if (n.Contains("head")) y = _hipHeight + 0.50f;
                else if (n.Contains("neck")) y = _hipHeight + 0.38f;
                else if (n.Contains("shoulder") || n.Contains("clavicle")) y = _hipHeight + 0.35f;
                else if (n.Contains("chest") || n.Contains("spine") || n.Contains("torso")) y = _hipHeight + 0.22f;
                // Unmatched bodies keep -1 and are left out, so they are not pulled down. The hip
                // height is at least 0.2, so every matched body passes this check.
                if (y > 0f) _lowTargets[b] = y;
            }
        }

        // The two foot bodies are the lowest foot-named body on each side of the slide direction.
        private void FindFeet(Rigidbody pelvis)
        {
            // up × dir points to the right of the slide. For a direction of (0, 0, 1) this gives
            // (1, 0, 0).
            Vector3 right = Vector3.Cross(Vector3.up, _dir);
            Rigidbody rightFoot = null, leftFoot = null;
            foreach (Rigidbody b in _bodies)
            {
                if (b == null) continue;
                string n = b.name.ToLowerInvariant();
                if (!n.Contains("foot") && !n.Contains("ankle") && !n.Contains("toe") && !n.Contains("heel")) continue;
                // A foot exactly on the centre line has a dot product of 0 and is counted as left.
                if (Vector3.Dot(b.position - pelvis.position, right) > 0f)
                { if (rightFoot == null || b.position.y < rightFoot.position.y) rightFoot = b; }
                else
                { if (leftFoot == null || b.position.y < leftFoot.position.y) leftFoot = b; }
            }
            // Both sides must be found. Otherwise both feet stay null, PoseLegs does nothing, and
            // the feet are pushed with the body.
            if (rightFoot == null || leftFoot == null)
            {
                if (!_warnedNoFeet)
                {
                    _warnedNoFeet = true;
                    _log.Warning("Couldn't find your feet by name, so the slide leg pose is skipped. The rig body names are listed below.");
                    var sb = new System.Text.StringBuilder();
                    foreach (Rigidbody b in _bodies) if (b != null) sb.Append(b.name).Append(", ");
                    _log.Msg("Rig bodies: " + sb);
                }
                return;
            }
            _leadFoot = (_lead == LeadLeg.Right) ? rightFoot : leftFoot;
            _trailFoot = (_lead == LeadLeg.Right) ? leftFoot : rightFoot;
        }

        // The lead foot is lifted on an arc ahead of the hips, raised by the leg raise angle;
        // the trail foot stays planted just ahead of the hips at ankle height. Both move along
        // with the slide speed.
        private void PoseLegs(float speed)
        {
            if (_leadFoot == null || _trailFoot == null || _pelvis == null) return;
            Vector3 hips = _pelvis.position;
            Vector3 side = Vector3.Cross(Vector3.up, _dir);
            float sign = (_lead == LeadLeg.Right) ? 1f : -1f;
            // The default strength of 25 gives a gain of 10, so a foot 0.1 off its target gets a 1
            // m/s correction.
            float k = _poseStrength * 0.4f;
            // Carrying the slide velocity lets the feet keep up with the body, so the correction
            // only has to close the offset.
            Vector3 common = new Vector3(_dir.x * speed, 0f, _dir.z * speed);

            // Lifted foot: placed on an arc in the vertical plane along the slide direction.
            const float ahead = 0.9f;
            const float below = 0.33f;
            const float reach = 0.96f;
            float raise = _legRaise * Mathf.Deg2Rad;
            // The base angle is atan2(-0.33, 0.9) ≈ -20°. With no raise, the foot lands about 0.90
            // ahead and 0.12 above the ground. A 30° raise gives about 10°, which puts it 0.95
            // ahead and 0.62 up.
            float phi = Mathf.Atan2(-below, ahead) + raise;
            Vector3 liftedFoot = new Vector3(hips.x, _groundY + 0.45f, hips.z)
                + _dir * (reach * Mathf.Cos(phi)) + Vector3.up * (reach * Mathf.Sin(phi))
                + side * (sign * 0.14f);
            // The floor keeps the lifted foot at least 0.12 above the ground.
            liftedFoot.y = Mathf.Max(liftedFoot.y, _groundY + 0.12f);

            // Planted foot: a little ahead of the hips, at ankle height.
            Vector3 plantedFoot = hips + _dir * 0.2f - side * (sign * 0.14f);
            // The height is fixed relative to the ground, not to the hips, so crouch depth does
            // not change it.
            plantedFoot.y = _groundY + 0.18f;

            DriveFoot(_leadFoot, liftedFoot, common, k);
            DriveFoot(_trailFoot, plantedFoot, common, k);
        }

        private static void DriveFoot(Rigidbody foot, Vector3 target, Vector3 common, float k)
        {
            Vector3 v = (target - foot.position) * k;
            // The correction is capped at 6, so a foot far from its target is not flung.
            if (v.magnitude > 6f) v = v.normalized * 6f;
            // Vertical velocity comes only from the correction, so gravity's effect on the foot is
            // replaced every step.
            foot.velocity = new Vector3(common.x + v.x, v.y, common.z + v.z);
        }

        private void PlayWhoosh()
        {
            try
            {
                // The audio object is created once and survives scene loads. A spatialBlend of 0
                // makes it play as 2D sound.
                if (_audioGo == null)
                {
                    _audioGo = new GameObject("JaldeMex_SlideAudio");
                    GameObject.DontDestroyOnLoad(_audioGo);
                    _src = _audioGo.AddComponent<AudioSource>();
                    _src.spatialBlend = 0f;
                    _src.playOnAwake = false;
                }
                // The clip is generated on the first slide and reused afterwards.
                if (_whoosh == null) _whoosh = MakeWhoosh();
                // The pitch varies by ±10% so that repeated slides do not sound identical.
                _src.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                _src.PlayOneShot(_whoosh, 0.6f);
            }
            catch { }
        }

        private static AudioClip MakeWhoosh()
        {
            int len = 30870; // 0.7s at 44100
            float[] data = new float[len];
            // The fixed seed makes the generated noise the same every time.
            var rng = new System.Random(7);
            float smooth = 0f;
            for (int i = 0; i < len; i++)
            {
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A one-pole filter moves 12% toward each new sample, which smooths the white
                // noise.
                smooth += (raw - smooth) * 0.12f; // low-pass for a soft whoosh
                float attack = Mathf.Min(1f, i / 2205f); // ~50ms fade in
                float decay = 1f - (float)i / len;        // fade out across the length
                // The envelope multiplies the attack by a linear decay. At i = 1102 that is 0.5 ×
                // 0.964, and it reaches zero at the last sample.
                data[i] = smooth * 1.6f * attack * decay;
            }
            // The clip is mono at 44100 Hz and is not streamed, so the SetData call below fills it
            // completely.
            AudioClip clip = AudioClip.Create("slide_whoosh", len, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                // Any failure to send the notification is swallowed, so toggling the slide still
                // works.
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Slide", color, true),
                    Message = new NotificationText(text, color, true),
                    PopupLength = 1f,
                    ShowTitleOnPopup = true,
                    Type = type
                });
            }
            catch { }
        }
    }
}
