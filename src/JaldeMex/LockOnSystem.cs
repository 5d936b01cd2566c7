/*
 * Runs an aim-driven lock-on against vehicles and heavy physics bodies, and adds a menu for its
 * settings and for spawning vehicles. Update must be called every frame. It scans on a fixed
 * interval, with a sphere cast from the held gun's fire point or the head, and keeps the nearest
 * qualifying target. It moves a state through Idle, Tracking and Locked, with a grace period
 * before a lost target is released. Audio beeps faster while tracking and holds a looping tone
 * once locked. A LineRenderer diamond marks the target, or popups do when no shader is found.
 * Spawned vehicles are registered so they always count as targets, and other code reads the lock
 * through the public properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace JaldeMex
{
    public class LockOnSystem
    {
        /// <summary>
        /// Matched against a root object's name after it is lowercased and every run of non-letters
        /// becomes a space, so "Jeep_Blue(Clone)" becomes "jeep blue clone " and matches on jeep.
        /// </summary>
        public static readonly Regex VehicleRegex = new Regex(
            @"\b(car|cars|vehicle|truck|jeep|humvee|hummer|tank|plane|jet|aircraft|airplane|helicopter|heli|chopper|drone|apc|bike|motorcycle|boat|buggy|van|bus|tractor|quad|atv|fighter|bomber)\b",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Used only by IsAircraft, which also appends the picker title recorded for spawned
        /// objects.
        /// </summary>
        public static readonly Regex AircraftRegex = new Regex(
            @"\b(plane|jet|aircraft|airplane|helicopter|heli|chopper|copter|drone|bomber|fighter|uav|gunship|airship)\b",
            RegexOptions.IgnoreCase);

        private enum LockState { Idle, Tracking, Locked }

        /// <summary>
        /// A scan runs once at least this many seconds have built up, so lock progress advances by
        /// the real elapsed time, not by a fixed tick.
        /// </summary>
        private const float ScanInterval = 0.05f;
        /// <summary>
        /// Seconds a tracked or locked target may go unseen before Release drops it with the lost
        /// sound.
        /// </summary>
        private const float Grace = 0.35f;

        private readonly MelonLogger.Instance _log;
        /// <summary>
        /// Arguments are spawnable id, position, rotation and a callback that receives the spawned
        /// object, which may be null.
        /// </summary>
        private readonly Action<string, Vector3, Quaternion, Action<GameObject>> _spawn;
        /// <summary>
        /// Given the "list all" flag, returns (label, id) pairs for the vehicle picker.
        /// </summary>
        private readonly Func<bool, List<(string, string)>> _vehicleItems;

        private bool _enabled = true;
        private bool _requireGun = true;
        private LockGunMode _gunMode = LockGunMode.MarkedGunsOnly;
        /// <summary>
        /// Guns marked through the menu, compared with ==. Update prunes destroyed or inactive
        /// entries once per second.
        /// </summary>
        private readonly List<Gun> _allowedGuns = new List<Gun>();
        private float _cleanTimer = 1f;
        private bool _needLineOfSight = true;
        private float _range = 300f;
        /// <summary>
        /// Passed to SphereCastAll as the sphere radius.
        /// </summary>
        private float _width = 2.0f;
        private float _lockTime = 1.5f;
        private float _minMass = 250f;
        private float _volume = 0.7f;
        /// <summary>
        /// Half-size estimate of the current target, clamped to 0.8–8 in StartTracking. It sizes
        /// the reticle and is exposed as LockedExtent.
        /// </summary>
        private float _extent = 1f;

        /// <summary>
        /// Extra height added above the fixed 0.5 m when spawning.
        /// </summary>
        private float _spawnHeight;
        private LockState _state = LockState.Idle;
        private GameObject _currentGroup;
        /// <summary>
        /// Seconds of continuous aim at the current group. Reaching _lockTime moves Tracking to
        /// Locked.
        /// </summary>
        private float _progress;
        private float _lostTimer;
        private float _scanTimer;
        private float _nextBeep;
        /// <summary>
        /// Target bounds centre in the group's local space, so the reticle and LockedPoint follow a
        /// moving vehicle.
        /// </summary>
        private Vector3 _centerLocal;
        /// <summary>
        /// Root of the held gun, refreshed on every GetAim. IsMine uses it so the cast never hits
        /// the player's own gun.
        /// </summary>
        private Transform _heldGunRoot;

        /// <summary>
        /// Spawned objects always count as targets whatever their mass or name. Destroyed entries
        /// are removed lazily by FindRegistered.
        /// </summary>
        private readonly List<GameObject> _registered = new List<GameObject>();
        /// <summary>
        /// Picker label of each spawned object, read by IsAircraft.
        /// </summary>
        private readonly Dictionary<GameObject, string> _titles = new Dictionary<GameObject, string>();

        private string _selectedVehicle;
        private bool _showAll;
        private Picker _picker;
        private string _selectedTitle;

        private LineRenderer _line;
        /// <summary>
        /// Set once no shader can be found. After that the reticle is never retried, and popups
        /// announce locking and locked.
        /// </summary>
        private bool _reticleFailed;

        private GameObject _audioGo;
        private AudioSource _beepSrc;
        private AudioSource _toneSrc;
        private AudioClip _beepClip;
        private AudioClip _toneClip;
        private AudioClip _lockClip;
        private AudioClip _lostClip;

        public LockOnSystem(
            MelonLogger.Instance log,
            Action<string, Vector3, Quaternion, Action<GameObject>> spawn,
            Func<bool, List<(string, string)>> vehicleItems)
        {
            _log = log;
            _spawn = spawn;
            _vehicleItems = vehicleItems;
        }

        /// <summary>
        /// Each widget starts from the current field value and writes back through its closure. The
        /// int widgets truncate the float fields, and volume is shown as a percent, so 0.7 appears
        /// as 70 and a pick of 40 stores 0.4.
        /// </summary>
        public void BuildMenu(Page root)
        {
            Page page = root.CreatePage("Lock-On", Color.red);

            page.CreateBool("Lock-On Enabled", Color.green, _enabled, delegate(bool v) { _enabled = v; });
            page.CreateBool("Need Gun In Hand", Color.white, _requireGun, delegate(bool v) { _requireGun = v; });
            page.CreateEnum("Lock-On Guns", Color.white, _gunMode, delegate(Enum v) { _gunMode = (LockGunMode)v; });
            page.CreateFunction("Allow Lock-On On Held Gun", Color.green, delegate { AllowHeldGun(); });
            page.CreateFunction("Remove Lock-On From Held Gun", Color.red, delegate { RemoveHeldGun(); });
            page.CreateFunction("Remove Lock-On From ALL Guns", Color.red, delegate { RemoveAllGuns(); });
            page.CreateBool("Need Clear Line Of Sight", Color.white, _needLineOfSight, delegate(bool v) { _needLineOfSight = v; });
            page.CreateInt("Lock Range (m)", Color.yellow, (int)_range, 50, 50, 1000, delegate(int v) { _range = v; });
            page.CreateFloat("Aim Width (m)", Color.yellow, _width, 0.5f, 0.5f, 6f, delegate(float v) { _width = v; });
            page.CreateFloat("Lock Time (s)", Color.yellow, _lockTime, 0.5f, 0.5f, 5f, delegate(float v) { _lockTime = v; });
            page.CreateInt("Min Target Mass (kg)", Color.yellow, (int)_minMass, 50, 50, 2000, delegate(int v) { _minMass = v; });
            page.CreateInt("Volume %", Color.yellow, (int)(_volume * 100f), 10, 0, 100, delegate(int v) { _volume = v / 100f; });

            // A placeholder entry with no action. Its label is rewritten by OnPick to show the
            // chosen vehicle.
            FunctionElement sel = page.CreateFunction("Vehicle: none selected", Color.gray, delegate { });
            Page vehPage = page.CreatePage("Pick Vehicle", Color.green);
            // Items reads _showAll each time the picker refreshes, so the toggle below only has to
            // call Refresh.
            _picker = new Picker
            {
                Page = vehPage,
                Items = delegate { return _vehicleItems(_showAll); },
                OnPick = delegate(string label, string id)
                {
                    _selectedVehicle = id;
                    _selectedTitle = label;
                    sel.ElementName = "Vehicle: " + label;
                }
            };
            _picker.Refresh();
            page.CreateBool("List All Spawnables", Color.white, false, delegate(bool v)
            {
                _showAll = v;
                _picker.Refresh();
            });
            page.CreateInt("Spawn Height (m)", Color.yellow, (int)_spawnHeight, 5, 0, 100, delegate(int v) { _spawnHeight = v; });
            page.CreateFunction("Spawn Selected Vehicle", Color.green, delegate { SpawnSelected(); });
        }

        /// <summary>
        /// Lets outside code rebuild the vehicle list. It does nothing before BuildMenu has created
        /// the picker.
        /// </summary>
        public void RefreshPicker()
        {
            _picker?.Refresh();
        }

        /// <summary>
        /// Adds the held gun at most once. The message differs because marks only limit aiming in
        /// MarkedGunsOnly mode.
        /// </summary>
        private void AllowHeldGun()
        {
            Gun g = GetHeldGun();
            if (g == null)
            {
                Popup("Hold a gun first", Color.yellow, NotificationType.Warning);
                return;
            }

            if (!IsAllowed(g))
            {
                _allowedGuns.Add(g);
            }

            Popup(
                _gunMode == LockGunMode.MarkedGunsOnly
                    ? "Lock-on enabled on this gun"
                    : "Marked. Set Lock-On Guns to 'Marked Guns Only' to use your list",
                Color.green, NotificationType.Success);
        }

        private void RemoveHeldGun()
        {
            Gun g = GetHeldGun();
            if (g == null)
            {
                Popup("Hold a gun first", Color.yellow, NotificationType.Warning);
                return;
            }

            // Removes every entry equal to the held gun.
            _allowedGuns.RemoveAll(delegate(Gun a) { return a == g; });
            Popup("Lock-on removed from this gun", Color.white, NotificationType.Information);
        }

        private void RemoveAllGuns()
        {
            _allowedGuns.Clear();
            Popup("Lock-on removed from all guns", Color.white, NotificationType.Information);
        }

        private bool IsAllowed(Gun g)
        {
            for (int i = 0; i < _allowedGuns.Count; i++)
            {
                if (_allowedGuns[i] == g)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsLocked
        {
            get { return _state == LockState.Locked && _currentGroup != null; }
        }

        public GameObject LockedGroup
        {
            get { return IsLocked ? _currentGroup : null; }
        }

        /// <summary>
        /// Returns a point while Tracking too, since it only checks _currentGroup. It returns
        /// Vector3.zero with no group.
        /// </summary>
        public Vector3 LockedPoint
        {
            get { return _currentGroup != null ? _currentGroup.transform.TransformPoint(_centerLocal) : Vector3.zero; }
        }

        public float LockedExtent
        {
            get { return _extent; }
        }

        /// <summary>
        /// Combines the object name with any recorded title. For example, a name "Vehicle(Clone)"
        /// with title "Attack Heli" becomes "vehicle clone attack heli" and matches heli. Only
        /// registered spawns have titles.
        /// </summary>
        public bool IsAircraft(GameObject g)
        {
            if (g == null)
            {
                return false;
            }

            string s = g.name ?? "";
            string title;
            if (_titles.TryGetValue(g, out title) && title != null)
            {
                s = s + " " + title;
            }

            s = Regex.Replace(s.ToLowerInvariant(), "[^a-z]+", " ");
            return AircraftRegex.IsMatch(s);
        }

        /// <summary>
        /// Places the vehicle 8 m ahead on the horizontal plane and 0.5 m plus _spawnHeight above
        /// the head. With the head at (0,1.6,0) facing +z and a height of 10, pos is (0,12.1,8).
        /// </summary>
        private void SpawnSelected()
        {
            if (string.IsNullOrEmpty(_selectedVehicle))
            {
                _log.Warning("Pick a vehicle first (Lock-On > Pick Vehicle).");
                return;
            }

            Transform head = Player.Head;
            if (head == null)
            {
                return;
            }

            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking almost straight up or down leaves a near-zero horizontal projection, so the
            // raw forward is used instead.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = head.forward;
            }

            fwd.Normalize();
            Vector3 pos = head.position + fwd * 8f + Vector3.up * (0.5f + _spawnHeight);
            // Turns the vehicle to face back toward the player.
            Quaternion rot = Quaternion.LookRotation(-fwd, Vector3.up);
            // Captured now so a later pick cannot change the label stored when the spawn
            // completes.
            string title = _selectedTitle;
            _spawn(_selectedVehicle, pos, rot, delegate(GameObject go)
            {
                if (go != null)
                {
                    _registered.Add(go);
                    _titles[go] = title ?? "";
                }
            });
        }

        /// <summary>
        /// Disabling releases silently and hides the reticle. Otherwise the order is: prune guns,
        /// drop a destroyed target, scan, then drive audio and the reticle from the resulting
        /// state.
        /// </summary>
        public void Update()
        {
            if (!_enabled)
            {
                if (_state != LockState.Idle)
                {
                    Release(false);
                }

                HideReticle();
                return;
            }

            float dt = Time.deltaTime;

            _cleanTimer -= dt;
            if (_cleanTimer <= 0f)
            {
                _cleanTimer = 1f;
                _allowedGuns.RemoveAll(delegate(Gun a) { return a == null || !a.gameObject.activeInHierarchy; });
            }

            // The group was destroyed while tracked, so the lock is released without the lost
            // sound.
            if (_state != LockState.Idle && _currentGroup == null)
            {
                Release(false);
            }

            _scanTimer += dt;
            if (_scanTimer >= ScanInterval)
            {
                // Uses all accumulated time. At 72 fps a frame is about 0.0139 s, so the fourth
                // frame reaches 0.0556 and Scan gets 0.0556.
                float step = _scanTimer;
                _scanTimer = 0f;
                Scan(step);
            }

            TickAudio(dt);
            UpdateReticle();
        }

        /// <summary>
        /// GetAim short-circuits FindTarget, so no cast happens without a valid aim. Only Tracking
        /// can become Locked, and a lock persists while the same group stays found. Seeing a
        /// different group restarts tracking from zero, even from Locked.
        /// </summary>
        private void Scan(float step)
        {
            GameObject group = null;
            Vector3 origin, dir;
            bool target = GetAim(out origin, out dir) && FindTarget(origin, dir, out group);

            if (target)
            {
                _lostTimer = 0f;
                if (group != _currentGroup)
                {
                    StartTracking(group);
                }
                else
                {
                    // With _lockTime at 1.5 and scans near 0.05 s apart, a lock takes about 30
                    // consecutive scans on the same group.
                    _progress += step;
                }

                if (_state == LockState.Tracking && _progress >= _lockTime)
                {
                    EnterLocked();
                }
            }
            else if (_state != LockState.Idle)
            {
                _lostTimer += step;
                if (_lostTimer >= Grace)
                {
                    Release(true);
                }
            }
        }

        /// <summary>
        /// Checks the right hand first, then the left. Any exception from the lookup yields null.
        /// </summary>
        private Gun GetHeldGun()
        {
            try
            {
                Gun g = Player.GetComponentInHand<Gun>(Player.RightHand);
                if (g != null)
                {
                    return g;
                }

                g = Player.GetComponentInHand<Gun>(Player.LeftHand);
                if (g != null)
                {
                    return g;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Clears _heldGunRoot before deciding. An unmarked gun in MarkedGunsOnly mode blocks
        /// aiming entirely, without falling back to the head. The head is used only when no gun is
        /// held and _requireGun is off.
        /// </summary>
        private bool GetAim(out Vector3 origin, out Vector3 dir)
        {
            origin = default(Vector3);
            dir = default(Vector3);
            _heldGunRoot = null;

            Gun gun = GetHeldGun();
            if (gun != null && _gunMode == LockGunMode.MarkedGunsOnly && !IsAllowed(gun))
            {
                return false;
            }

            Transform src;
            if (gun != null)
            {
                src = gun.transform;
                try
                {
                    if (gun.firePointTransform != null)
                    {
                        src = gun.firePointTransform;
                    }
                }
                catch
                {
                }

                // The origin is pushed 0.3 m along the barrel, matching the 0.3 m near-hit cutoff
                // in FindTarget.
                origin = src.position + src.forward * 0.3f;
                dir = src.forward;
                _heldGunRoot = gun.transform.root;
                return true;
            }

            if (_requireGun)
            {
                return false;
            }

            src = Player.Head;
            if (src == null)
            {
                return false;
            }

            origin = src.position;
            dir = src.forward;
            return true;
        }

        /// <summary>
        /// Skips hits on the held gun's hierarchy and on anything with a RigManager among its
        /// parents. Errors count as not mine, so the hit is kept.
        /// </summary>
        private bool IsMine(Collider col)
        {
            try
            {
                if (_heldGunRoot != null && col.transform.root == _heldGunRoot)
                {
                    return true;
                }

                return col.GetComponentInParent<RigManager>() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. IsChildOf is also true for the
        /// object itself, so a hit on the spawned root matches.
        /// </summary>
        private GameObject FindRegistered(Transform t)
        {
            for (int i = _registered.Count - 1; i >= 0; i--)
            {
                GameObject g = _registered[i];
                if (g == null)
                {
                    _registered.RemoveAt(i);
                    continue;
                }

                if (t.IsChildOf(g.transform))
                {
                    return g;
                }
            }

            return null;
        }

        /// <summary>
        /// Registered spawns win first. Otherwise the hierarchy root becomes the group when the
        /// body is heavy enough or the root name matches VehicleRegex. For example, a 300 kg body
        /// with the 250 kg default qualifies whatever its name.
        /// </summary>
        private bool IsTarget(Rigidbody rb, out GameObject group)
        {
            group = FindRegistered(rb.transform);
            if (group != null)
            {
                return true;
            }

            GameObject root = rb.transform.root.gameObject;
            string n = Regex.Replace(root.name.ToLowerInvariant(), "[^a-z]+", " ");
            if (rb.mass >= _minMass || VehicleRegex.IsMatch(n))
            {
                group = root;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tracks the nearest target hit and the nearest other hit, which includes rigidbodies that
        /// fail IsTarget. With line of sight required, the target is rejected if another hit is
        /// more than 0.5 m nearer. A target at 40 m with a wall at 39.6 m passes, but a wall at 30
        /// m blocks it.
        /// </summary>
        private bool FindTarget(Vector3 origin, Vector3 dir, out GameObject group)
        {
            group = null;
            Il2CppStructArray<RaycastHit> hits = Physics.SphereCastAll(origin, _width, dir, _range);
            float bestEnv = float.MaxValue;
            float bestTarget = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                Collider col = h.collider;
                // Triggers, hits nearer than 0.3 m and the player's own colliders never count as
                // target or obstruction.
                if (col == null || col.isTrigger || h.distance < 0.3f || IsMine(col))
                {
                    continue;
                }

                Rigidbody rb = col.attachedRigidbody;
                GameObject g;
                if (rb != null && IsTarget(rb, out g))
                {
                    if (h.distance < bestTarget)
                    {
                        bestTarget = h.distance;
                        group = g;
                    }
                }
                else if (h.distance < bestEnv)
                {
                    bestEnv = h.distance;
                }
            }

            if (group == null)
            {
                return false;
            }

            if (_needLineOfSight && bestEnv < bestTarget - 0.5f)
            {
                group = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes a bounds box from the group's non-trigger colliders. A 4×2×6 box has extents
        /// (2,1,3), magnitude about 3.74, so _extent is about 1.87. With no colliders a 2 m cube
        /// gives about 0.87. An exception falls back to the local origin and 1.5.
        /// </summary>
        private void StartTracking(GameObject group)
        {
            if (_state == LockState.Locked)
            {
                StopTone();
            }

            _currentGroup = group;
            _progress = 0f;
            // Zero makes TickAudio beep on the next frame.
            _nextBeep = 0f;
            _state = LockState.Tracking;

            try
            {
                Il2CppArrayBase<Collider> cols = group.GetComponentsInChildren<Collider>();
                Bounds b = new Bounds();
                bool first = true;
                foreach (Collider c in cols)
                {
                    if (c == null || c.isTrigger)
                    {
                        continue;
                    }

                    if (first)
                    {
                        b = c.bounds;
                        first = false;
                    }
                    else
                    {
                        b.Encapsulate(c.bounds);
                    }
                }

                if (first)
                {
                    b = new Bounds(group.transform.position, Vector3.one * 2f);
                }

                _centerLocal = group.transform.InverseTransformPoint(b.center);
                _extent = Mathf.Clamp(b.extents.magnitude * 0.5f, 0.8f, 8f);
            }
            catch
            {
                _centerLocal = Vector3.zero;
                _extent = 1.5f;
            }

            if (_reticleFailed)
            {
                Popup("LOCKING...", Color.red, NotificationType.Warning);
            }
        }

        private void EnterLocked()
        {
            _state = LockState.Locked;
            // The lock chirp is built once and cached: 1200 Hz for 0.12 s, 0.04 s of silence, then
            // 1800 Hz for 0.16 s.
            PlayOnce(_lockClip ?? (_lockClip = MakeClip("lock", true,
                new float[] { 1200, 0.12f }, new float[] { 0, 0.04f }, new float[] { 1800, 0.16f })), 1f);
            StartTone();
            if (_reticleFailed)
            {
                Popup("LOCKED", Color.green, NotificationType.Success);
            }
        }

        /// <summary>
        /// The lost sound plays only when leaving Locked and the caller asks for it. _extent and
        /// _centerLocal keep their last values.
        /// </summary>
        private void Release(bool playLostSound)
        {
            bool wasLocked = _state == LockState.Locked;
            if (wasLocked && playLostSound)
            {
                PlayOnce(_lostClip ?? (_lostClip = MakeClip("lost", true,
                    new float[] { 500, 0.08f }, new float[] { 350, 0.14f })), 0.8f);
            }

            StopTone();
            _state = LockState.Idle;
            _currentGroup = null;
            _progress = 0f;
            _lostTimer = 0f;
        }

        /// <summary>
        /// Created once and kept across scene loads. Both sources are fully 2D: one for one-shot
        /// sounds and one looping the tone.
        /// </summary>
        private void EnsureAudio()
        {
            if (_audioGo != null)
            {
                return;
            }

            _audioGo = new GameObject("JaldeMex_LockAudio");
            UnityEngine.Object.DontDestroyOnLoad(_audioGo);
            _beepSrc = _audioGo.AddComponent<AudioSource>();
            _beepSrc.spatialBlend = 0f;
            _beepSrc.playOnAwake = false;
            _toneSrc = _audioGo.AddComponent<AudioSource>();
            _toneSrc.spatialBlend = 0f;
            _toneSrc.playOnAwake = false;
            _toneSrc.loop = true;
            _beepClip = MakeClip("beep", true, new float[] { 900, 0.07f });
            // Built without fade so the loop has no dips. One second at 1500 Hz is a whole number
            // of cycles, so the loop joins without a click.
            _toneClip = MakeClip("tone", false, new float[] { 1500, 1f });
            _toneSrc.clip = _toneClip;
        }

        /// <summary>
        /// The pitch is set on the shared one-shot source, so the lock, lost and beep sounds each
        /// set their own. _volume scales the shot.
        /// </summary>
        private void PlayOnce(AudioClip clip, float pitch)
        {
            EnsureAudio();
            if (clip == null || _beepSrc == null)
            {
                return;
            }

            _beepSrc.pitch = pitch;
            _beepSrc.PlayOneShot(clip, _volume);
        }

        private void StartTone()
        {
            EnsureAudio();
            if (_toneSrc == null)
            {
                return;
            }

            // The tone plays at 60% of the chosen volume. A tone already playing is not restarted.
            _toneSrc.volume = _volume * 0.6f;
            if (!_toneSrc.isPlaying)
            {
                _toneSrc.Play();
            }
        }

        private void StopTone()
        {
            if (_toneSrc != null && _toneSrc.isPlaying)
            {
                _toneSrc.Stop();
            }
        }

        /// <summary>
        /// Beeps only while Tracking. As progress rises the pitch climbs from 0.9 to 1.5 and the
        /// gap shrinks from 0.6 s to 0.1 s. With _lockTime 1.5 and progress 0.75, frac is 0.5,
        /// giving pitch 1.2 and a 0.35 s gap. The Max guards the division.
        /// </summary>
        private void TickAudio(float dt)
        {
            if (_state != LockState.Tracking)
            {
                return;
            }

            _nextBeep -= dt;
            if (_nextBeep > 0f)
            {
                return;
            }

            float frac = Mathf.Clamp01(_progress / Mathf.Max(0.1f, _lockTime));
            if (_beepClip == null)
            {
                EnsureAudio();
            }

            PlayOnce(_beepClip, Mathf.Lerp(0.9f, 1.5f, frac));
            _nextBeep = Mathf.Lerp(0.6f, 0.1f, frac);
        }

        /// <summary>
        /// Each part is {frequency Hz, duration s}, rendered as a mono 44.1 kHz sine at amplitude
        /// 0.5. A frequency of zero or less gives silence, and phase restarts in every part. For
        /// example, 900 Hz for 0.07 s gives 3087 samples.
        /// </summary>
        private static AudioClip MakeClip(string name, bool fade, params float[][] parts)
        {
            List<float> samples = new List<float>();
            foreach (float[] p in parts)
            {
                float freq = p[0];
                float dur = p[1];
                int n = (int)(44100 * dur);
                for (int i = 0; i < n; i++)
                {
                    // With fade on, each part ramps linearly over 8 ms, about 353 samples, at both
                    // its start and end.
                    float env = fade ? Mathf.Min(1f, Mathf.Min(i, n - i) / (44100 * 0.008f)) : 1f;
                    samples.Add(freq <= 0f ? 0f : Mathf.Sin(2 * Mathf.PI * freq * i / 44100f) * 0.5f * env);
                }
            }

            AudioClip clip = AudioClip.Create(name, samples.Count, 1, 44100, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }

        /// <summary>
        /// Tries the shader names in order and returns the first found, or null if none are.
        /// </summary>
        private static Shader FindShader()
        {
            string[] names = new string[] { "Sprites/Default", "UI/Default", "Unlit/Color", "Hidden/Internal-Colored" };
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null)
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs at most once to completion. A missing shader sets _reticleFailed permanently and
        /// logs a warning. The closed four-point loop draws a diamond, and render queue 4000 puts
        /// it in Unity's overlay queue.
        /// </summary>
        private void EnsureReticle()
        {
            if (_line != null || _reticleFailed)
            {
                return;
            }

            Shader shader = FindShader();
            if (shader == null)
            {
                _reticleFailed = true;
                _log.Warning("No shader available for the lock reticle on this device; using popups and sounds instead.");
                return;
            }

            GameObject go = new GameObject("JaldeMex_LockReticle");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _line = go.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.loop = true;
            _line.positionCount = 4;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Material mat = new Material(shader);
            mat.renderQueue = 4000;
            _line.material = mat;
        }

        private void HideReticle()
        {
            if (_line != null && _line.enabled)
            {
                _line.enabled = false;
            }
        }

        /// <summary>
        /// Draws a diamond facing the head around the target centre, pulled toward the viewer by
        /// the lesser of _extent and 40% of the distance. The radius never drops below 3% of
        /// distance. At 200 m with _extent 1.87, r is 6 and the line width is 0.48.
        /// </summary>
        private void UpdateReticle()
        {
            if (_state == LockState.Idle || _currentGroup == null)
            {
                HideReticle();
                return;
            }

            EnsureReticle();
            if (_line == null)
            {
                return;
            }

            Transform cam = Player.Head;
            if (cam == null)
            {
                HideReticle();
                return;
            }

            Vector3 center = _currentGroup.transform.TransformPoint(_centerLocal);
            Vector3 toC = center - cam.position;
            float dist = toC.magnitude;
            if (dist < 0.5f)
            {
                HideReticle();
                return;
            }

            Vector3 fwd = toC / dist;
            Vector3 rightV = Vector3.Cross(Vector3.up, fwd);
            // When the target is straight above or below, the cross product vanishes, so world
            // right is used.
            if (rightV.sqrMagnitude < 0.001f)
            {
                rightV = Vector3.right;
            }

            rightV.Normalize();
            Vector3 upV = Vector3.Cross(fwd, rightV);
            float r = Mathf.Max(_extent, dist * 0.03f);
            Vector3 c = center - fwd * Mathf.Min(_extent, dist * 0.4f);
            _line.SetPosition(0, c + upV * r);
            _line.SetPosition(1, c + rightV * r);
            _line.SetPosition(2, c - upV * r);
            _line.SetPosition(3, c - rightV * r);
            float w = r * 0.08f;
            _line.startWidth = w;
            _line.endWidth = w;
            // Red while Tracking and green once Locked.
            Color col = _state == LockState.Locked ? Color.green : Color.red;
            _line.startColor = col;
            _line.endColor = col;
            _line.material.color = col;
            _line.enabled = true;
        }

        /// <summary>
        /// Sends a one-second notification. Any exception from the notifier is swallowed, so a
        /// popup never breaks the lock logic.
        /// </summary>
        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Lock-On", color, true),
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
