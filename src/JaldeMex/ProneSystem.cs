using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

namespace JaldeMex
{
    // Lie-down (swimming-style) movement.
    //
    // Every body part of the physics rig is matched by name, and the ones found are
    // pulled into a face-down layout around the hips, laid out along the way you face.
    public class ProneSystem
    {
        private readonly MelonLogger.Instance _log;

        public static bool IsProne { get; private set; }
        public static bool UsesRightStickDown { get; private set; } = true;

        private MelonPreferences_Entry<bool> _enabledPref;
        private bool _enabled = true;
        private ProneButton _button = ProneButton.RightStickDown;
        private float _holdSeconds = 3.0f;
        private float _crawlSpeed = 1.2f;
        private float _strength = 25f;

        private float _held;
        private bool _fired;

        private readonly List<Part>
            _parts = new List<Part>(); // each body part, with where it belongs relative to the hips

        private Rigidbody _pelvis;
        private Vector3 _facing = Vector3.forward; // which way across the ground you're lying, flattened
        private float _groundY;
        private float _groundTimer;
        private bool _warnedNoParts;

        private const float HipHeight = 0.14f; // how high the hips sit above the ground

        private class Part
        {
            public Rigidbody Rb;   // the body part
            public float Along;    // how far from the hips, along your facing (+ your head end, - your toe end)
            public float Lateral;  // 0 = on the spine line, or out to either side (shoulders or feet)
            public float Height;   // how high above the ground this part should lie
        }

        public ProneSystem(MelonLogger.Instance log)
        {
            _log = log;
        }

        public void BuildMenu(Page mobility)
        {
            // Only the Enabled flag is stored here. Button, hold time, crawl speed and strength
            // start from their field values each session.
            var cat = MelonPreferences.CreateCategory("JaldeMex_Prone");
            _enabledPref = cat.CreateEntry("Enabled", true);
            _enabled = _enabledPref.Value;
            SyncStatic();

            mobility.CreateBool("Prone ON / OFF", Color.green, _enabled, v =>
            {
                _enabled = v;
                _enabledPref.Value = v;
                MelonPreferences.Save();
                SyncStatic();
                if (!v && IsProne) StandUp();
                Popup(v ? "Prone ON" : "Prone OFF", v ? Color.green : Color.red,
                    v ? NotificationType.Success : NotificationType.Warning);
            });

            var page = mobility.CreatePage("Prone Settings", Color.cyan);
            page.CreateEnum("Prone Button (hold)", Color.white, _button, v =>
            {
                _button = (ProneButton)v;
                SyncStatic();
            });
            page.CreateFloat("Hold Time (s)", Color.yellow, _holdSeconds, 0.5f, 0.5f, 6f, v => _holdSeconds = v);
            page.CreateFloat("Crawl Speed (m/s)", Color.yellow, _crawlSpeed, 0.2f, 0.2f, 4f, v => _crawlSpeed = v);
            // The menu works in whole steps of 5 between 5 and 60, so _strength only ever holds
            // those values once changed here.
            page.CreateInt("Pose Strength", Color.yellow, (int)_strength, 5, 5, 60, v => _strength = v);
            page.CreateFunction("Go Prone / Stand Up", Color.green, Toggle);
        }

        private void SyncStatic()
        {
            // This is true only while the add-on is on and the right stick's down push is the
            // chosen button. It is static, so it can be read without holding this instance.
            UsesRightStickDown = _enabled && _button == ProneButton.RightStickDown;
        }

        private bool ReadButton()
        {
            try
            {
                var left = Player.LeftController;
                var right = Player.RightController;
                switch (_button)
                {
                    case ProneButton.RightStickDown:
                        // The stick must be pushed at least 80% of the way down, so a slight
                        // downward tilt while moving doesn't count.
                        return right != null && right.GetThumbStickAxis().y <= -0.8f;
                    case ProneButton.LeftStickDown:
                        return left != null && left.GetThumbStickAxis().y <= -0.8f;
                    case ProneButton.RightStickClick:
                        return right != null && right.GetThumbStick();
                    case ProneButton.LeftStickClick:
                        return left != null && left.GetThumbStick();
                    case ProneButton.A:
                        return right != null && right.GetAButton();
                    case ProneButton.B:
                        return right != null && right.GetBButton();
                    case ProneButton.X:
                        // X and Y are read as the left controller's A and B buttons.
                        return left != null && left.GetAButton();
                    case ProneButton.Y:
                        return left != null && left.GetBButton();
                }
            }
            catch
            {
            }

            return false;
        }

        public void Update()
        {
            if (!_enabled)
            {
                // Turning the add-on off while lying down also stands you up here, not only
                // through the menu callback.
                if (IsProne) StandUp();
                return;
            }

            // With MenuOnly set, no button is polled and the pose changes only through the menu
            // entry.
            if (_button == ProneButton.MenuOnly) return;

            bool pressed = ReadButton();
            if (pressed)
            {
                _held += Time.deltaTime;
                // _fired stays set until the button is released, so one long hold toggles only
                // once. With the 3 s default, holding for 7 s still gives a single toggle.
                if (!_fired && _held >= _holdSeconds)
                {
                    _fired = true;
                    Toggle(); // fires once per hold
                }
            }
            else
            {
                _held = 0f;
                _fired = false;
            }
        }

        public void FixedUpdate()
        {
            if (!IsProne) return;
            // A destroyed or missing pelvis ends the pose rather than letting Apply read a dead
            // body.
            if (_pelvis == null)
            {
                StandUp();
                return;
            }

            Apply();
        }

        private void Toggle()
        {
            if (!_enabled)
            {
                Popup("Prone is OFF", Color.yellow, NotificationType.Warning);
                return;
            }

            if (IsProne)
                StandUp();
            else
                StartProne();
        }

        private Rigidbody GetPelvis()
        {
            try
            {
                var rig = Player.PhysicsRig;
                if (rig != null && rig.m_pelvis != null)
                    return rig.m_pelvis.GetComponent<Rigidbody>();
            }
            catch
            {
            }

            return null;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        private static bool IsMine(Collider c)
        {
            try
            {
                return c.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null;
            }
            catch
            {
                return false;
            }
        }

        // How far below the hips is the ground. Casts down from above the hips so the ground
        // still gets counted even while you're already face-down and close to it. Falls back
        // to a point below the hips if nothing is found.
        private bool TryGetGround(Rigidbody pelvis, out float groundY)
        {
            groundY = pelvis.position.y - 0.9f;
            // The ray starts 0.5 m above the hips and runs 2.5 m, so it reaches 2.0 m below them.
            // The nearest hit that is not a trigger and not under any RigManager wins. If nothing
            // qualifies, the fallback of 0.9 m below the hips stays.
            var hits = Physics.RaycastAll(pelvis.position + Vector3.up * 0.5f, Vector3.down, 2.5f);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i].collider;
                if (c == null || c.isTrigger || IsMine(c)) continue;
                if (hits[i].distance < best)
                {
                    best = hits[i].distance;
                    groundY = hits[i].point.y;
                    found = true;
                }
            }

            return found;
        }

        private void StartProne()
        {
            var pelvis = GetPelvis();
            var head = Player.Head;
            if (pelvis == null || head == null)
            {
                _log.Warning("Couldn't find your pelvis body, so prone can't start. This needs a tweak for your game version.");
                return;
            }

            // Lock onto which way across the ground you're lying, from your facing then.
            _facing = Flat(head.forward);
            // Looking almost straight up or down leaves a near-zero flat vector. In that case the
            // pelvis forward is used, then world forward.
            if (_facing.sqrMagnitude < 0.01f) _facing = Flat(pelvis.transform.forward);
            if (_facing.sqrMagnitude < 0.01f) _facing = Vector3.forward;
            _facing.Normalize();

            // Cross(up, facing) points to your right, so a positive side means right of the spine.
            var rightOfSpine = Vector3.Cross(Vector3.up, _facing);
            // A miss is ignored here, so the 0.9 m fallback becomes the ground.
            TryGetGround(pelvis, out _groundY);

            _parts.Clear();
            try
            {
                foreach (var rb in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null || rb == pelvis) continue;
                    // The first name match wins. Arm-type names are dropped before any other
                    // check, and head is tested before neck.
                    string nm = rb.name.ToLowerInvariant();

                    // Arms, hands, elbows and wrists never take part.
                    if (nm.Contains("arm") || nm.Contains("hand") || nm.Contains("elbow") || nm.Contains("wrist")) continue;

                    // (along from hips: + head end / - toe end,  lie height off the ground,
                    //  how far out to either side: 0 = spine line, or shoulders or feet)
                    float along, height, lateral;
                    if (nm.Contains("head"))
                    {
                        along = 0.72f; height = 0.26f; lateral = 0f;
                    }
                    else if (nm.Contains("neck"))
                    {
                        along = 0.55f; height = 0.22f; lateral = 0f;
                    }
                    else if (nm.Contains("chest") || nm.Contains("spine") || nm.Contains("torso"))
                    {
                        along = 0.35f; height = 0.19f; lateral = 0f;
                    }
                    else if (nm.Contains("shoulder") || nm.Contains("clavicle"))
                    {
                        along = 0.45f; height = 0.20f; lateral = 0.18f;
                    }
                    else if (nm.Contains("foot") || nm.Contains("ankle") || nm.Contains("toe") || nm.Contains("heel"))
                    {
                        along = -0.95f; height = 0.07f; lateral = 0.10f;
                    }
                    else if (nm.Contains("knee") || nm.Contains("calf") || nm.Contains("shin"))
                    {
                        along = -0.60f; height = 0.10f; lateral = 0.10f;
                    }
                    else if (nm.Contains("thigh") || nm.Contains("upperleg") || nm.Contains("upper_leg"))
                    {
                        along = -0.25f; height = 0.12f; lateral = 0.10f;
                    }
                    else continue;

                    // Which side of your body this one is on, so the rig keeps
                    // its own width across instead of squeezing to centre.
                    float side = Vector3.Dot(rb.position - pelvis.position, rightOfSpine) >= 0f ? 1f : -1f;
                    // Lateral is stored signed. A foot on the left gets -0.10 and lies 0.10 m left
                    // of the spine line.
                    _parts.Add(new Part { Rb = rb, Along = along, Height = height, Lateral = side * lateral });
                }
            }
            catch
            {
            }

            // With no matches the pose never starts. The rig names are logged only once for this
            // instance.
            if (_parts.Count == 0)
            {
                if (!_warnedNoParts)
                {
                    _warnedNoParts = true;
                    _log.Warning("Couldn't match your body parts by name, so prone is skipped. The rig body names are listed below.");
                    var sb = new System.Text.StringBuilder();
                    try
                    {
                        foreach (var rb in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>())
                            if (rb != null) sb.Append(rb.name).Append(", ");
                    }
                    catch
                    {
                    }

                    _log.Msg("Rig bodies: " + sb);
                }

                return;
            }

            _pelvis = pelvis;
            _groundTimer = 0f;
            IsProne = true;
            Popup("Prone", Color.green, NotificationType.Success);
        }

        private void StandUp()
        {
            bool wasProne = IsProne;
            // Velocities are not reset, so parts keep whatever speed the last Apply gave them.
            IsProne = false;
            // Parts are left as-is and just rejoin your body.
            _parts.Clear();
            _pelvis = null;
            if (wasProne) Popup("Standing up", Color.white, NotificationType.Information);
        }

        private void Apply()
        {
            Vector3 hipPos = _pelvis.position;
            var head = Player.Head;

            // Which way across the ground you're lying, turning gradually so it doesn't jerk
            // when you change direction.
            if (head != null)
            {
                var f = Flat(head.forward);
                if (f.sqrMagnitude > 0.01f)
                    _facing = Vector3.Slerp(_facing, f.normalized, 0.04f).normalized;
            }

            _groundTimer -= Time.fixedDeltaTime;
            // The ground is re-cast only every 0.25 s. Between casts, _groundY holds the last
            // value, and a miss uses the fallback below the hips.
            if (_groundTimer <= 0f)
            {
                _groundTimer = 0.25f;
                TryGetGround(_pelvis, out _groundY);
            }

            var crossFacing = Vector3.Cross(Vector3.up, _facing);
            var vel = _pelvis.velocity;

            // Hips land on the ground plus the lie height, with an up-down push capped so
            // nothing overshoots.
            float liftSpeed = Mathf.Clamp((_groundY + HipHeight - hipPos.y) * 8f, -3f, 3f);

            // Side-to-side and forward speed still works over the flat ground, capped at crawl speed.
            var horiz = new Vector3(vel.x, 0f, vel.z);
            if (horiz.magnitude > _crawlSpeed) horiz = horiz.normalized * _crawlSpeed;

            // The pelvis's own vertical speed is discarded. Hips 0.5 m above their target give
            // (-0.5) × 8 = -4, which is clamped to -3 m/s downward.
            _pelvis.velocity = new Vector3(horiz.x, liftSpeed, horiz.z);

            // Each body part gets a target of its own around the hips, laid out along so your
            // lie matches your body from head to toe, on your facing, then pulled toward that
            // target with a capped speed, not a hard position. Lerping toward the part's own
            // current speed keeps a part from trying to hold itself still while the rest of
            // your body drags it along.
            float poseStrength = _strength * 0.4f;
            // The height of each target comes from the ground, not the hips, so the hips' own y is
            // dropped.
            var hipsFlat = new Vector3(hipPos.x, 0f, hipPos.z);
            foreach (var p in _parts)
            {
                if (p.Rb == null) continue;
                // For example, the head target sits 0.72 m ahead of the hips on the spine line and
                // 0.26 m above the ground. A foot target sits 0.95 m behind and 0.10 m to its
                // side.
                var target = hipsFlat + _facing * p.Along + crossFacing * p.Lateral;
                target.y = _groundY + p.Height;
                // At the default strength of 25 the gain is 10. A part 0.3 m off asks for 3 m/s,
                // and one 0.5 m off asks for 5 m/s, which is capped to 4.
                var bodyVel = (target - p.Rb.position) * poseStrength;
                if (bodyVel.magnitude > 4f)
                    bodyVel = bodyVel.normalized * 4f;
                // Each step closes 60% of the gap to the pull plus the hips' capped horizontal
                // speed, so parts move along with the crawl.
                p.Rb.velocity = Vector3.Lerp(p.Rb.velocity, bodyVel + new Vector3(horiz.x, 0f, horiz.z), 0.6f);
            }
        }

        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Prone", color, true),
                    Message = new NotificationText(text, color, true),
                    PopupLength = 1f,
                    ShowTitleOnPopup = true,
                    Type = type
                });
            }
            catch
            {
            }
        }
    }
}
