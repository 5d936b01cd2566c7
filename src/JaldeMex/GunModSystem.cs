/*
 * Adds three gun features driven by a BoneMenu page: procedural camo meshes parented to a held
 * gun, guided rounds that steer toward the target held by the LockOnSystem, and crash triggering
 * when a real gun hit lands on an aircraft. The constructor subscribes to BoneLib's post-fire
 * hook, which handles direct hits. Update is expected every frame: it polls the trigger to launch
 * guided rounds, advances them, and runs housekeeping once a second. Both hit paths share the
 * _hits counter, so hits from guided rounds and real bullets add up toward _hitsToExplode.
 * BuildMenu loads the saved ON/OFF preferences; until it runs, both switches keep their true
 * defaults.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;

namespace JaldeMex;

/// <summary>
/// Three things, each with its own button:
///   1. Gun camo - a procedural pattern over any gun you hold.
///   2. Homing rounds - pull the trigger while locked onto a target.
///      One shot per press, a trailing round tracks it until it hits, and what it hits
///      gets sent off, on fire, with a big explosion.
///   3. Put out all fires.
/// </summary>
public class GunModSystem
{
    // ---------------- settings ----------------
    private bool _camoOn = true;
    /// <summary>
    /// Gates PollTrigger in Update, so with this off no guided rounds are launched. Real-gun direct
    /// hits are governed only by the explode flags.
    /// </summary>
    private bool _homingOn = true;

    /// <summary>
    /// Blade count for the non-Ghillie styles. For Ghillie it scales strands per wrap as density ×
    /// amount × 3. Example: 250 gives 750 strands on the first wrap and (int)337.5 = 337 on each of
    /// the other two.
    /// </summary>
    private int _density = 250;
    /// <summary>
    /// Guided round speed in m/s. It also sets the per-frame step that widens the hit radius in
    /// UpdateRounds.
    /// </summary>
    private float _speed = 70f;
    /// <summary>
    /// Maximum steering rate of a guided round, in degrees per second.
    /// </summary>
    private float _turn = 540f;
    /// <summary>
    /// Impulse magnitude applied at the hit point. A value of 0 skips the push on both hit paths.
    /// </summary>
    private float _force = 300f;

    /// <summary>
    /// Master switch for crashing targets. It is checked on both the direct-hit path and the
    /// guided-round path.
    /// </summary>
    private bool _explode = true;
    /// <summary>
    /// Only the real-gun path reads this. OnPostFireGun returns at once when it is off.
    /// </summary>
    private bool _explodeOnDirectHit = true;
    /// <summary>
    /// When off, guided rounds still push any target but crash only what LockOnSystem reports as an
    /// aircraft.
    /// </summary>
    private bool _explodeAll = true;
    /// <summary>
    /// AnyGun lets every held gun launch guided rounds. Any other mode requires the gun's
    /// GunEntry.Homing flag.
    /// </summary>
    private HomingMode _homingMode = HomingMode.AnyGun;
    private bool _debug = true;
    /// <summary>
    /// Number of counted hits a target needs before it crashes. The count is kept per GameObject in
    /// _hits.
    /// </summary>
    private int _hitsToExplode = 1;
    /// <summary>
    /// Starts at the enum's zero value until the menu changes it.
    /// </summary>
    private CamoStyle _style;

    /// <summary>
    /// These five values are passed straight to FireEffects by TriggerCrash.
    /// </summary>
    private float _burnSeconds = 20f;
    private bool _crashSequence = true;
    private float _explodeDelay = 5f;
    private bool _alarm = true;
    private bool _despawn = true;

    /// <summary>
    /// Moves the direct-hit origin 8 cm forward of the fire point along the barrel.
    /// </summary>
    private const float SpawnForwardNudge = 0.08f;
    /// <summary>
    /// Squared distance, so only projectiles within 1.5 m of the muzzle are candidates.
    /// </summary>
    private const float BestCandidateDistanceSqr = 2.25f;
    private const float DirectShotSphereRadius = 0.06f;
    /// <summary>
    /// Dot-product floor. A candidate whose direction from the origin points more than slightly
    /// behind the muzzle plane is rejected.
    /// </summary>
    private const float RearwardDotReject = -0.1f;

    private MelonPreferences_Entry<bool> _camoPref;
    private MelonPreferences_Entry<bool> _homingPref;

    /// <summary>
    /// Trigger state from the previous poll, used so that holding the trigger launches only one
    /// round per press.
    /// </summary>
    private bool _prevTrigger;
    /// <summary>
    /// Countdown in seconds to the next Housekeeping. Starting at 1 delays the first pass by about
    /// a second.
    /// </summary>
    private float _nextClean = 1f;
    private readonly List<GunEntry> _guns = new List<GunEntry>();
    private readonly List<Round> _rounds = new List<Round>();
    /// <summary>
    /// Hit counts per target, shared by RegisterDirectShotHit and Impact. Entries are removed when
    /// a target crashes or when Housekeeping finds more than 20.
    /// </summary>
    private readonly Dictionary<GameObject, int> _hits = new Dictionary<GameObject, int>();
    /// <summary>
    /// Projectiles that already have a collision listener, so a second shot cannot attach another
    /// listener to the same projectile.
    /// </summary>
    private readonly HashSet<Projectile> _watchedProjectiles = new HashSet<Projectile>();
    private readonly MelonLogger.Instance _log;
    private readonly LockOnSystem _lock;

    /// <summary>
    /// Single generator shared by all camo and strand randomisation.
    /// </summary>
    private static readonly System.Random Rng = new System.Random();

    /// <summary>
    /// Subscribing here means direct-hit detection runs for every gun from construction until
    /// Dispose.
    /// </summary>
    public GunModSystem(MelonLogger.Instance log, LockOnSystem lockOn)
    {
        _log = log;
        _lock = lockOn;
        // firing is handled here instead of a patch, so it works with any gun
        BoneLib.Hooking.OnPostFireGun += OnPostFireGun;
    }

    /// <summary>
    /// Unsubscribes the hook and destroys live guided rounds. Camo objects listed in _guns are left
    /// in place.
    /// </summary>
    public void Dispose()
    {
        BoneLib.Hooking.OnPostFireGun -= OnPostFireGun;
        foreach (Round r in _rounds) EndRound(r);
        _rounds.Clear();
    }

    // ---------------- menu ----------------
    public void BuildMenu(Page root)
    {
        // Preference values replace the field defaults, so the two ON/OFF switches persist between
        // sessions.
        MelonPreferences_Category cat =
            MelonPreferences.CreateCategory("JaldeMex_GunMods");
        _camoPref = cat.CreateEntry("CamoEnabled", true);
        _homingPref = cat.CreateEntry("HomingEnabled", true);
        _camoOn = _camoPref.Value;
        _homingOn = _homingPref.Value;

        // The only two ON/OFF switches. Everything else lives on the pages below.
        root.CreateBool("Gun Camo ON / OFF", Color.green, _camoOn, v =>
        {
            _camoOn = v;
            _camoPref.Value = v;
            MelonPreferences.Save();
            // Toggling hides or shows camo that already exists without rebuilding it. Later builds
            // use SetActive(_camoOn) in ApplyCamoToHeld.
            foreach (GunEntry g in _guns)
                if (g.CamoRoot != null) g.CamoRoot.SetActive(v);
            Popup(v ? "Gun camo ON" : "Gun camo OFF", v ? Color.green : Color.red, v ? NotificationType.Success : NotificationType.Warning);
        });

        root.CreateBool("Homing Rounds ON / OFF", Color.red, _homingOn, v =>
        {
            _homingOn = v;
            _homingPref.Value = v;
            MelonPreferences.Save();
            Popup(v ? "Homing ON" : "Homing OFF", v ? Color.green : Color.red, v ? NotificationType.Success : NotificationType.Warning);
        });

        // ---- Gun Mods page ----
        Page gunPage = root.CreatePage("Gun Mods", Color.yellow);
        // BoneMenu hands back an Enum, which is cast to the field's type.
        gunPage.CreateEnum("Camo Style", Color.white, _style, v => _style = (CamoStyle)v);
        // Arguments after the start value are increment, minimum and maximum, so density moves in
        // steps of 50 between 50 and 600.
        gunPage.CreateInt("Camo Density", Color.white, _density, 50, 50, 600, v => _density = v);
        gunPage.CreateFunction("Apply Camo To Held Gun", Color.green, ApplyCamoToHeld);
        gunPage.CreateFunction("Remove Camo From Held Gun", Color.red, RemoveCamoFromHeld);
        gunPage.CreateFunction("Remove Camo From ALL Guns", Color.red, RemoveCamoFromAll);
        gunPage.CreateFunction("Apply Homing To Held Gun", Color.green, ApplyHomingToHeld);
        gunPage.CreateFunction("Remove Homing From Held Gun", Color.red, RemoveHomingFromHeld);
        gunPage.CreateFunction("Remove Homing From ALL Guns", Color.red, RemoveHomingFromAll);

        // ---- Homing & Explosion page ----
        Page hePage = root.CreatePage("Homing & Explosion", Color.red);
        // Float settings are shown as ints, and the callback's int is widened back to float.
        hePage.CreateInt("Round Speed (m/s)", Color.yellow, (int)_speed, 10, 20, 300, v => _speed = v);
        hePage.CreateInt("Turn Rate (deg/s)", Color.yellow, (int)_turn, 60, 120, 1440, v => _turn = v);
        hePage.CreateInt("Impact Force", Color.yellow, (int)_force, 50, 0, 2000, v => _force = v);
        hePage.CreateBool("Explode Locked Targets", Color.white, _explode, v => _explode = v);
        hePage.CreateBool("Aircraft Explode On Gun Hit", Color.white, _explodeOnDirectHit, v => _explodeOnDirectHit = v);
        hePage.CreateBool("Explode Non-Aircraft Too", Color.white, _explodeAll, v => _explodeAll = v);
        hePage.CreateInt("Hits To Explode", Color.white, _hitsToExplode, 1, 1, 10, v => _hitsToExplode = v);
        hePage.CreateInt("Burn Time (s)", Color.white, (int)_burnSeconds, 5, 5, 120, v => _burnSeconds = v);
        hePage.CreateEnum("Homing Works On", Color.white, _homingMode, v => _homingMode = (HomingMode)v);
        hePage.CreateBool("Crash Sequence (alarm, fire, boom)", Color.white, _crashSequence, v => _crashSequence = v);
        hePage.CreateInt("Explode Delay (s)", Color.yellow, (int)_explodeDelay, 1, 1, 30, v => _explodeDelay = v);
        hePage.CreateBool("Alarm Sound", Color.white, _alarm, v => _alarm = v);
        hePage.CreateBool("Despawn Into Pieces", Color.white, _despawn, v => _despawn = v);
        // The debris count lives statically on FireEffects, so this edits a value shared outside
        // this class.
        hePage.CreateInt("Debris Pieces", Color.yellow, FireEffects.DebrisCount, 20, 10, 300, v => FireEffects.DebrisCount = v);
        hePage.CreateBool("Debug Log", Color.white, _debug, v => _debug = v);
        hePage.CreateFunction("Test: Crash Locked Target", Color.red, TestExplode);
        hePage.CreateFunction("Put Out All Fires", Color.cyan, FireEffects.ClearAll);
    }

    // ---------------- per frame ----------------
    public void Update()
    {
        float dt = Time.deltaTime;
        // Trigger polling runs before UpdateRounds, so a round launched this frame moves within
        // the same frame.
        if (_homingOn) PollTrigger();

        if (_rounds.Count > 0) UpdateRounds(dt);

        // General housekeeping, throttled.
        _nextClean -= dt;
        // Resetting to a fixed 1 rather than adding lets a long frame skip time instead of
        // triggering catch-up runs.
        if (_nextClean <= 0f)
        {
            _nextClean = 1f;
            Housekeeping();
        }
    }

    /// <summary>
    /// Runs after any gun fires. Each shot tries to attach to the new projectile and falls back to
    /// a sphere cast. Exceptions are swallowed so a failure here cannot disturb the game's firing.
    /// </summary>
    private void OnPostFireGun(Gun gun)
    {
        if (!_explode || !_explodeOnDirectHit || gun == null) return;
        try
        {
            // Uses the gun's own transform when it has no fire point.
            Transform muzzle = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
            Vector3 direction = muzzle.forward.normalized;
            Vector3 origin = muzzle.position + direction * SpawnForwardNudge;

            // Prefer the game's own projectile collision event. This catches hits
            // that a simple ray can miss because projectiles have volume, travel forward,
            // or collide with proxy objects instead of exactly the ray path.
            if (WatchNearestProjectile(origin, direction, gun.transform.root)) return;
            // Reached only when no projectile could be watched, so a shot is handled by one path,
            // never both.
            CheckDirectShot(origin, direction, gun.transform.root);
        }
        catch { }
    }

    /// <summary>
    /// Searches every Projectile in the scene for the nearest unwatched one within 1.5 m that is
    /// not behind the muzzle. It then attaches a one-shot onCollision listener. Returning true
    /// tells the caller the hit will arrive later through the event.
    /// </summary>
    private bool WatchNearestProjectile(Vector3 origin, Vector3 direction, Transform gunRoot)
    {
        Projectile best = null; var bestDistance = BestCandidateDistanceSqr;
        try
        {
            foreach (Projectile p in UnityEngine.Object.FindObjectsOfType<Projectile>())
            {
                if (p == null || _watchedProjectiles.Contains(p)) continue;
                Vector3 delta = p.transform.position - origin;
                float d = delta.sqrMagnitude;
                // Keeps only the nearest candidate, because bestDistance shrinks with each
                // accepted projectile.
                if (d >= bestDistance) continue;
                // Skips the direction test when the projectile sits within 1 cm of the origin,
                // where the normalized delta is unreliable. Example: delta (1, 0, -0.2) against
                // forward +z gives a dot of about -0.196, which is below -0.1 and rejected.
                if (d > 0.0001f && Vector3.Dot(delta.normalized, direction) < RearwardDotReject) continue;
                best = p;
                bestDistance = d;
            }
        }
        catch { return false; }
        // A projectile without a collision event cannot be watched, so the sphere cast is used
        // instead.
        if (best == null || best.onCollision == null) return false;

        // Marked before subscribing, so a following shot's search in the same frame passes over
        // this projectile.
        _watchedProjectiles.Add(best);
        bool handled = false;
        // Declared before the callback so the closure can later remove this exact listener from
        // the event.
        UnityEngine.Events.UnityAction<Collider, Vector3, Vector3> listener = null;
        Action<Collider, Vector3, Vector3> callback = delegate(Collider collider, Vector3 point, Vector3 normal)
        {
            // Contacts with the shooter's own gun or rig are ignored without unsubscribing, so the
            // listener waits for a real target. The handled flag stops repeated events after the
            // first hit.
            if (handled || IsOwnCollider(collider, gunRoot)) return;
            handled = true;
            try { best.onCollision.RemoveListener(listener); } catch { }
            _watchedProjectiles.Remove(best);
            HandleAircraftImpact(collider, point, direction);
        };
        // Converts the managed delegate into the UnityAction type the projectile's event accepts.
        listener = (UnityEngine.Events.UnityAction<Collider, Vector3, Vector3>)callback;
        try
        {
            best.onCollision.AddListener(listener);
            return true;
        }
        catch
        {
            // Unmarks the projectile so the sphere-cast fallback handles this shot.
            _watchedProjectiles.Remove(best);
            return false;
        }
    }

    /// <summary>
    /// SphereCastAll returns hits in no set order, so the loop keeps the closest non-trigger hit
    /// that is not the shooter. Range is 500 m with a 6 cm radius.
    /// </summary>
    private void CheckDirectShot(Vector3 origin, Vector3 direction, Transform gunRoot)
    {
        var hits = Physics.SphereCastAll(origin, DirectShotSphereRadius, direction, 500f);
        Collider firstCollider = null; Vector3 firstPoint = Vector3.zero;
        float firstDistance = float.MaxValue;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit hit = hits[i];
            Collider collider = hit.collider;
            if (collider == null || collider.isTrigger) continue;
            if (IsOwnCollider(collider, gunRoot)) continue;
            if (hit.distance >= firstDistance) continue;
            firstDistance = hit.distance;
            firstCollider = collider;
            firstPoint = hit.point;
        }
        if (firstCollider != null) HandleAircraftImpact(firstCollider, firstPoint, direction);
    }

    /// <summary>
    /// Null counts as own so callers skip it. A collider also counts when it shares the gun's root
    /// or belongs to the player's RigManager.
    /// </summary>
    private static bool IsOwnCollider(Collider collider, Transform gunRoot)
    {
        if (collider == null) return true;
        if (gunRoot != null && collider.transform.root == gunRoot) return true;
        try
        {
            RigManager rig = Player.RigManager;
            if (rig != null && collider.GetComponentInParent<RigManager>() == rig)
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Walks up from the collider to the nearest ancestor LockOnSystem calls an aircraft. If none
    /// qualifies, it tries the root of the attached rigidbody, which can sit in another hierarchy.
    /// Hits on anything else are ignored.
    /// </summary>
    private void HandleAircraftImpact(Collider collider, Vector3 point, Vector3 direction)
    {
        if (collider == null) return;

        for (Transform t = collider.transform; t != null; t = t.parent)
        {
            if (_lock.IsAircraft(t.gameObject))
            {
                RegisterDirectShotHit(t.gameObject, point, direction);
                return;
            }
        }

        Rigidbody rb = collider.attachedRigidbody;
        if (rb != null && _lock.IsAircraft(rb.transform.root.gameObject))
            RegisterDirectShotHit(rb.transform.root.gameObject, point, direction);
    }

    /// <summary>
    /// Rechecks the flags because a watched projectile can collide after the settings have changed.
    /// Targets already burning are neither counted nor crashed again.
    /// </summary>
    private void RegisterDirectShotHit(GameObject target, Vector3 point, Vector3 direction)
    {
        if (target == null || !_explode || !_explodeOnDirectHit || !_lock.IsAircraft(target)) return;
        if (FireEffects.IsBurning(target)) return;

        // TryGetValue leaves count at 0 for a new target. Example with _hitsToExplode = 3: the
        // first two hits store 1 and 2, and the third reaches 3, clears the entry and crashes the
        // target.
        _hits.TryGetValue(target, out int count);
        count++;
        _hits[target] = count;
        if (count < _hitsToExplode) return;
        // Clearing the entry means a target that survives the crash needs a full new count.
        _hits.Remove(target);

        try
        {
            Rigidbody body = target.GetComponentInChildren<Rigidbody>();
            // The impulse goes to the first Rigidbody found under the target and uses the shot
            // direction.
            if (body != null && _force > 0f) body.AddForceAtPosition(direction.normalized * _force, point, ForceMode.Impulse);
        }
        catch { }

        if (_debug) _log.Msg("Direct gun hit on aircraft " + target.name + ".");
        TriggerCrash(target, point);
    }

    /// <summary>
    /// Drops entries whose gun is destroyed or inactive and destroys their camo. It iterates
    /// backward so RemoveAt does not skip items. Clearing _hits past 20 targets also discards
    /// partial counts. Destroyed projectiles compare equal to null, so RemoveWhere drops them.
    /// </summary>
    private void Housekeeping()
    {
        for (int i = _guns.Count - 1; i >= 0; i--)
        {
            GunEntry e = _guns[i];
            if (e.Gun == null || !e.Gun.gameObject.activeInHierarchy)
            {
                DestroyCamo(e);
                _guns.RemoveAt(i);
            }
        }
        if (_hits.Count > 20) _hits.Clear();
        _watchedProjectiles.RemoveWhere(projectile => projectile == null);
    }

    // ---------------- held gun ----------------
    private Gun GetHeldGun(out bool rightHand)
    {
        // The right hand wins when both hands hold guns. rightHand tells PollTrigger which
        // controller to read.
        rightHand = false;
        try
        {
            Gun right = Player.GetComponentInHand<Gun>(Player.RightHand);
            if (right != null)
            {
                rightHand = true;
                return right;
            }
            return Player.GetComponentInHand<Gun>(Player.LeftHand);
        }
        catch { return null; }
    }

    /// <summary>
    /// Linear search by reference, returning null when the gun has no entry.
    /// </summary>
    private GunEntry Find(Gun g)
    {
        for (int i = 0; i < _guns.Count; i++) if (_guns[i].Gun == g) return _guns[i];
        return null;
    }

    private GunEntry GetOrAdd(Gun g)
    {
        GunEntry e = Find(g);
        if (e == null) { e = new GunEntry { Gun = g }; _guns.Add(e); }
        return e;
    }

    /// <summary>
    /// Returns null after showing a warning, and every menu action stops on null.
    /// </summary>
    private Gun RequireHeldGun()
    {
        Gun g = GetHeldGun(out _);
        if (g == null) Popup("Hold a gun first", Color.yellow, NotificationType.Warning);
        return g;
    }

    /// <summary>
    /// Always rebuilds, so pressing again rerolls the pattern with the current style and density.
    /// Old camo is destroyed first, and visibility follows the main ON/OFF switch.
    /// </summary>
    private void ApplyCamoToHeld()
    {
        Gun g = RequireHeldGun();
        if (g == null) return;
        GunEntry e = GetOrAdd(g);
        DestroyCamo(e);
        e.CamoRoot = BuildCamo(g);
        // Camo is true only when a mesh was actually built, so Prune can drop entries whose build
        // failed and that have no homing.
        e.Camo = e.CamoRoot != null;
        if (e.CamoRoot != null) e.CamoRoot.SetActive(_camoOn);
        Popup(_camoOn ? "Camo applied to this gun" : "Applied, but Gun Camo is OFF in the main menu", Color.green, NotificationType.Success);
    }

    private void RemoveCamoFromHeld()
    {
        Gun g = RequireHeldGun();
        if (g == null) return;
        GunEntry e = Find(g);
        if (e == null) return;
        DestroyCamo(e);
        Popup("Camo removed from this gun", Color.white, NotificationType.Information);
        // Entries with neither camo nor homing are removed after each removal action.
        Prune();
    }

    private void RemoveCamoFromAll()
    {
        foreach (GunEntry e in _guns) DestroyCamo(e);
        Popup("Camo removed from all guns", Color.white, NotificationType.Information);
        Prune();
    }

    private void ApplyHomingToHeld()
    {
        Gun g = RequireHeldGun();
        if (g == null) return;
        // Creates an entry if needed. The flag only matters when the homing mode is not AnyGun.
        GetOrAdd(g).Homing = true;
        Popup(_homingOn ? "Homing applied to this gun" : "Applied, but Homing is OFF in the main menu", Color.green, NotificationType.Success);
    }

    private void RemoveHomingFromHeld()
    {
        Gun g = RequireHeldGun();
        if (g == null) return;
        GunEntry e = Find(g);
        if (e == null) return;
        e.Homing = false;
        Popup("Homing removed from this gun", Color.white, NotificationType.Information);
        Prune();
    }

    private void RemoveHomingFromAll()
    {
        foreach (GunEntry e in _guns) e.Homing = false;
        Popup("Homing removed from all guns", Color.white, NotificationType.Information);
        Prune();
    }

    private void Prune()
    {
        // Removes every entry whose Camo and Homing flags are both false.
        _guns.RemoveAll(e => !e.Camo && !e.Homing);
    }

    /// <summary>
    /// Mesh and material are destroyed explicitly along with the object. The flags are reset even
    /// if a Destroy call throws.
    /// </summary>
    private void DestroyCamo(GunEntry e)
    {
        try
        {
            if (e.CamoRoot != null)
            {
                // The mesh and material were made for this camo and don't go with its object.
                UnityEngine.Object.Destroy(e.CamoRoot.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(e.CamoRoot.GetComponent<MeshRenderer>().sharedMaterial);
                UnityEngine.Object.Destroy(e.CamoRoot);
            }
        }
        catch { }
        e.CamoRoot = null;
        e.Camo = false;
    }

    // ---------------- camo ----------------
    private static float R(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

    /// <summary>
    /// Returns a new colour array for the current style each call. Desert and the default style use
    /// four entries, Ghillie five.
    /// </summary>
    private Color[] Palette()
    {
        switch (_style)
        {
            case CamoStyle.Ghillie:
                return new[]
                {
                    new Color(0.2f, 0.3f, 0.12f), new Color(0.35f, 0.3f, 0.15f), new Color(0.45f, 0.4f, 0.2f),
                    new Color(0.12f, 0.2f, 0.08f), new Color(0.5f, 0.45f, 0.28f)
                };
            case CamoStyle.Desert:
                return new[]
                {
                    new Color(0.7f, 0.6f, 0.4f), new Color(0.6f, 0.5f, 0.32f), new Color(0.8f, 0.7f, 0.5f),
                    new Color(0.5f, 0.42f, 0.28f)
                };
            default:
                return new[]
                {
                    new Color(0.15f, 0.4f, 0.1f), new Color(0.25f, 0.5f, 0.15f), new Color(0.35f, 0.55f, 0.2f),
                    new Color(0.1f, 0.3f, 0.08f)
                };
        }
    }

    /// <summary>
    /// Measures the gun's combined renderer bounds and converts them into the gun's local space. It
    /// then builds a single vertex-coloured mesh, either blades scattered on the bounding box faces
    /// or Ghillie wraps. Returns null when no shader is available or no renderer can be measured.
    /// </summary>
    private GameObject BuildCamo(Gun gun)
    {
        Shader shader = FireEffects.GetShader();
        if (shader == null)
        {
            _log.Warning("No shader available for gun camo on this device.");
            return null;
        }

        Bounds bounds = default;
        bool empty = true;
        foreach (Renderer rend in gun.GetComponentsInChildren<Renderer>())
        {
            if (rend == null) continue;
            // The old camo is only gone at the end of the frame, so it must not be measured.
            if (rend.gameObject.name.Contains("JaldeMex_GunCamo")) continue;
            // The first renderer seeds the bounds, because encapsulating into a default Bounds
            // would pull the origin into the measurement.
            if (empty) { bounds = rend.bounds; empty = false; }
            else bounds.Encapsulate(rend.bounds);
        }
        if (empty)
        {
            _log.Warning("Couldn't measure this gun, so camo can't be added.");
            return null;
        }

        Transform gunTransform = gun.transform;
        Vector3 center = gunTransform.InverseTransformPoint(bounds.center);
        // Rotation or negative scale can flip the sign of the converted extents, so each axis is
        // made positive.
        Vector3 ext = gunTransform.InverseTransformVector(bounds.extents);
        ext = new Vector3(Mathf.Abs(ext.x), Mathf.Abs(ext.y), Mathf.Abs(ext.z));
        Color[] palette = Palette();
        // Multiplies blade length: 1.7 for Ghillie, 0.9 for Desert and 1 otherwise.
        float scale = _style == CamoStyle.Ghillie ? 1.7f : _style == CamoStyle.Desert ? 0.9f : 1f;

        var verts = new List<Vector3>();
        var cols = new List<Color>();
        var tris = new List<int>();

        if (_style == CamoStyle.Ghillie)
        {
            AddGhillie(center, ext, verts, cols, tris);
        }
        else
        {
            for (int i = 0; i < _density; i++)
            {
                // Picks one of the six box faces as an axis plus a sign, then snaps the random
                // point onto that face. Example: face 1 with sign -1 puts pos.y at center.y -
                // ext.y with a downward normal.
                int face = Rng.Next(3);
                float sign = Rng.Next(2) == 0 ? -1f : 1f;
                Vector3 pos = center + new Vector3(R(-ext.x, ext.x), R(-ext.y, ext.y), R(-ext.z, ext.z));
                Vector3 normal;
                switch (face)
                {
                    case 0:
                        pos.x = center.x + sign * ext.x;
                        normal = new Vector3(sign, 0f, 0f);
                        break;
                    case 1:
                        pos.y = center.y + sign * ext.y;
                        normal = new Vector3(0f, sign, 0f);
                        break;
                    default:
                        pos.z = center.z + sign * ext.z;
                        normal = new Vector3(0f, 0f, sign);
                        break;
                }

                Vector3 jitter = new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f));
                // Blends the face normal, random jitter and a slight downward pull, so blades
                // mostly stick out of their face and droop.
                Vector3 up = (normal * 0.6f + jitter * 0.5f + Vector3.down * 0.3f).normalized;
                float length = R(0.04f, 0.11f) * scale;
                float halfWidth = R(0.008f, 0.018f);
                // Crossing with a random vector gives a width direction perpendicular to the
                // blade. Near-parallel results fall back to Vector3.right.
                Vector3 side = Vector3.Cross(up, new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f)));
                if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
                side.Normalize();

                Color col = palette[Rng.Next(palette.Length)];
                int start = verts.Count;
                verts.Add(pos + side * halfWidth);
                verts.Add(pos - side * halfWidth);
                verts.Add(pos + up * length);
                // Base vertices are darkened to 60% and the tip keeps full colour, giving each
                // blade a gradient.
                cols.Add(col * 0.6f);
                cols.Add(col * 0.6f);
                cols.Add(col);
                tris.Add(start);
                tris.Add(start + 1);
                tris.Add(start + 2);
            }
        }

        // Colour multiplication also scales alpha, so col * 0.6f leaves 0.6. This pass sets every
        // alpha back to 1.
        for (int i = 0; i < cols.Count; i++)
        {
            Color c = cols[i];
            cols[i] = new Color(c.r, c.g, c.b, 1f);
        }

        Mesh mesh = new Mesh();
        mesh.vertices = verts.ToArray();
        mesh.colors = cols.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();

        GameObject go = new GameObject("JaldeMex_GunCamo");
        // Passing false gives the new object an identity local pose, so vertices built in
        // gun-local space line up with the gun.
        go.transform.SetParent(gunTransform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        // Each camo gets its own material instance, and DestroyCamo destroys it.
        mr.sharedMaterial = new Material(shader);
        mr.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    /// <summary>
    /// Places (along, u, v) so that "along" lies on axis ax. Example: ax 1 returns (v, along, u),
    /// putting along on y.
    /// </summary>
    private static Vector3 Make(int ax, float along, float u, float v)
    {
        switch (ax)
        {
            case 0: return new Vector3(along, u, v);
            case 1: return new Vector3(v, along, u);
            default: return new Vector3(u, v, along);
        }
    }

    /// <summary>
    /// Builds a strip from start to end whose half-width is width along widthDir, as four vertices
    /// and two triangles (0,1,2) and (0,2,3).
    /// </summary>
    private static void AddQuad(List<Vector3> verts, List<Color> cols, List<int> tris, Vector3 start, Vector3 end, Vector3 widthDir, float width, Color col)
    {
        int first = verts.Count;
        verts.Add(start - widthDir * width);
        verts.Add(start + widthDir * width);
        verts.Add(end + widthDir * width);
        verts.Add(end - widthDir * width);
        cols.Add(col);
        cols.Add(col);
        cols.Add(col);
        cols.Add(col);
        tris.Add(first);
        tris.Add(first + 1);
        tris.Add(first + 2);
        tris.Add(first);
        tris.Add(first + 2);
        tris.Add(first + 3);
    }

    /// <summary>
    /// Approximates an ellipse around the chosen axis with segment quads. Each quad's width runs
    /// along the axis, so the ring is a flat band. With 20 segments, each covers 18 degrees.
    /// </summary>
    private static void AddRing(int ax, Vector3 center, float along, float radiusU, float radiusV, int segments, List<Vector3> verts, List<Color> cols, List<int> tris, float width, Color col)
    {
        Vector3 axisDir = Make(ax, 1f, 0f, 0f);
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * 2f * Mathf.PI / segments;
            float a1 = (i + 1) * 2f * Mathf.PI / segments;
            Vector3 p0 = center + Make(ax, along, Mathf.Cos(a0) * radiusU, Mathf.Sin(a0) * radiusV);
            Vector3 p1 = center + Make(ax, along, Mathf.Cos(a1) * radiusU, Mathf.Sin(a1) * radiusV);
            AddQuad(verts, cols, tris, p0, p1, axisDir, width, col);
        }
    }

    /// <summary>
    /// Treats the longest local extent as the gun's length. The other two extents plus 2 cm, with a
    /// 5 cm minimum, become the elliptical radii of the sleeves.
    /// </summary>
    private void AddGhillie(Vector3 center, Vector3 ext, List<Vector3> verts, List<Color> cols, List<int> tris)
    {
        // Ties go to x first, then y.
        int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
        float halfLength = axis == 0 ? ext.x : axis == 1 ? ext.y : ext.z;
        float radiusU = Mathf.Max(0.05f, (axis == 0 ? ext.y : axis == 1 ? ext.z : ext.x) + 0.02f);
        float radiusV = Mathf.Max(0.05f, (axis == 0 ? ext.z : axis == 1 ? ext.x : ext.y) + 0.02f);

        // position along the gun, width, strand amount
        float[,] wraps = { { 0.18f, 0.44f, 1f }, { 0.62f, 0.12f, 0.45f }, { 0.88f, 0.14f, 0.45f } };
        // Fixed colours for cords, netting, cloth and strand tips. The style palette is not used
        // here.
        Color cord = new Color(0.16f, 0.17f, 0.07f, 1f);
        Color net = new Color(0.26f, 0.27f, 0.1f, 1f);
        Color[] cloth =
        {
            new Color(0.3f, 0.31f, 0.1f, 1f), new Color(0.36f, 0.36f, 0.13f, 1f),
            new Color(0.26f, 0.29f, 0.09f, 1f), new Color(0.42f, 0.4f, 0.16f, 1f)
        };
        Color[] tips =
        {
            new Color(0.55f, 0.55f, 0.25f, 1f), new Color(0.68f, 0.66f, 0.4f, 1f),
            new Color(0.86f, 0.86f, 0.72f, 1f), new Color(0.45f, 0.48f, 0.18f, 1f)
        };
        Vector3 axisDir = Make(axis, 1f, 0f, 0f);

        // Each wrap's mid point is a fraction of halfLength measured from the center, so all three
        // lie on the positive side. Example: halfLength 0.3 gives the first wrap a mid of 0.054
        // and a width of max(0.06, 0.264) = 0.264, spanning -0.078 to 0.186.
        for (int i = 0; i < wraps.GetLength(0); i++)
        {
            float mid = wraps[i, 0] * halfLength;
            float width = Mathf.Max(0.06f, wraps[i, 1] * halfLength * 2f);
            float start = mid - width * 0.5f;
            float end = mid + width * 0.5f;
            // Layers stack outward: cloth 2.5 cm beyond the radius, netting 1 cm beyond the cloth,
            // and cords 0.6 cm beyond the netting, so the layers do not overlap.
            float clothU = radiusU + 0.025f;
            float clothV = radiusV + 0.025f;
            float netU = clothU + 0.01f;
            float netV = clothV + 0.01f;

            // cloth sleeve
            for (int band = 0; band < 5; band++)
            {
                // The sleeve is 5 bands by 20 segments, and each quad gets its own random cloth
                // colour for a patchy look.
                float s0 = start + width * band / 5f;
                float s1 = start + width * (band + 1) / 5f;
                for (int seg = 0; seg < 20; seg++)
                {
                    float a0 = seg * 2f * Mathf.PI / 20f;
                    float a1 = (seg + 1) * 2f * Mathf.PI / 20f;
                    Color col = cloth[Rng.Next(cloth.Length)];
                    int first = verts.Count;
                    verts.Add(center + Make(axis, s0, Mathf.Cos(a0) * clothU, Mathf.Sin(a0) * clothV));
                    verts.Add(center + Make(axis, s0, Mathf.Cos(a1) * clothU, Mathf.Sin(a1) * clothV));
                    verts.Add(center + Make(axis, s1, Mathf.Cos(a1) * clothU, Mathf.Sin(a1) * clothV));
                    verts.Add(center + Make(axis, s1, Mathf.Cos(a0) * clothU, Mathf.Sin(a0) * clothV));
                    cols.Add(col);
                    cols.Add(col);
                    cols.Add(col);
                    cols.Add(col);
                    tris.Add(first);
                    tris.Add(first + 1);
                    tris.Add(first + 2);
                    tris.Add(first);
                    tris.Add(first + 2);
                    tris.Add(first + 3);
                }
            }

            // netting lines along the sleeve
            for (int seg = 0; seg < 20; seg++)
            {
                float angle = seg * 2f * Mathf.PI / 20f;
                Vector3 p0 = center + Make(axis, start, Mathf.Cos(angle) * netU, Mathf.Sin(angle) * netV);
                Vector3 p1 = center + Make(axis, end, Mathf.Cos(angle) * netU, Mathf.Sin(angle) * netV);
                // Derivative of the ellipse at this angle, so each net line lies flat on the
                // sleeve surface.
                Vector3 tangent = Make(axis, 0f, -Mathf.Sin(angle) * netU, Mathf.Cos(angle) * netV).normalized;
                AddQuad(verts, cols, tris, p0, p1, tangent, 0.005f, net);
            }

            // netting rings around the sleeve
            int rings = Mathf.Clamp((int)(width / 0.022f), 4, 14);
            for (int r = 0; r <= rings; r++)
                AddRing(axis, center, start + (end - start) * r / rings, netU, netV, 20, verts, cols, tris, 0.005f, net);

            // binding cords
            AddRing(axis, center, start, netU + 0.006f, netV + 0.006f, 20, verts, cols, tris, 0.008f, cord);
            AddRing(axis, center, mid, netU + 0.006f, netV + 0.006f, 20, verts, cols, tris, 0.008f, cord);
            AddRing(axis, center, end, netU + 0.006f, netV + 0.006f, 20, verts, cols, tris, 0.008f, cord);

            // loose strands
            int strands = (int)(_density * wraps[i, 2] * 3f);
            for (int j = 0; j < strands; j++)
            {
                float along = R(start, end);
                float angle = R(0f, 2f * Mathf.PI);
                Vector3 outward = Make(axis, 0f, Mathf.Cos(angle) * netU, Mathf.Sin(angle) * netV).normalized;
                // Strands pointing clearly downward are kept only about a quarter of the time,
                // thinning the underside.
                if (outward.y < -0.3f && Rng.NextDouble() > 0.25) continue;

                Vector3 root = center + Make(axis, along, Mathf.Cos(angle) * netU, Mathf.Sin(angle) * netV);
                Vector3 jitter = new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f));
                // Blends outward, a random lean along the gun, an upward bias and jitter, so
                // strands splay up and outward.
                Vector3 dir = (outward * 0.7f + axisDir * R(-0.6f, 0.6f) + Vector3.up * 0.5f + jitter * 0.3f).normalized;
                float length = R(0.05f, 0.18f);
                float halfWidth = R(0.008f, 0.02f);
                Vector3 side = Vector3.Cross(dir, new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f)));
                if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
                side.Normalize();

                Color baseCol = cloth[Rng.Next(cloth.Length)];
                Color tipCol = tips[Rng.Next(tips.Length)];
                int first = verts.Count;
                verts.Add(root + side * halfWidth);
                verts.Add(root - side * halfWidth);
                verts.Add(root + dir * length);
                cols.Add(baseCol);
                cols.Add(baseCol);
                cols.Add(tipCol);
                tris.Add(first);
                tris.Add(first + 1);
                tris.Add(first + 2);
            }
        }
    }

    // ---------------- homing ----------------
    private void PollTrigger()
    {
        // No held gun resets the edge state, so a trigger already held while picking up a gun
        // counts as a new press.
        Gun gun = GetHeldGun(out bool rightHand);
        if (gun == null)
        {
            _prevTrigger = false;
            return;
        }

        bool pressed = false;
        try
        {
            BaseController controller = rightHand ? Player.RightController : Player.LeftController;
            // Reads the controller of the hand found by GetHeldGun. Read errors leave pressed
            // false.
            pressed = controller != null && controller.GetPrimaryInteractionButton();
        }
        catch { }

        if (pressed && !_prevTrigger)
        {
            GunEntry entry = Find(gun);
            bool allowed = _homingMode == HomingMode.AnyGun || entry != null && entry.Homing;
            if (_debug)
                _log.Msg($"Trigger pressed. Homing allowed on this gun: {allowed}. Locked on a target: {_lock.IsLocked}.");
            // The press edge alone launches a round. Whether the gun actually fired is not checked
            // here.
            if (allowed && _lock.IsLocked) Launch(gun);
        }
        _prevTrigger = pressed;
    }

    private void Launch(Gun gun)
    {
        // At most 12 guided rounds exist at once. Extra presses do nothing.
        if (_rounds.Count >= 12) return;
        GameObject target = _lock.LockedGroup;
        if (target == null) return;
        if (_debug) _log.Msg("Guided round launched at " + target.name + ".");

        // Uses the gun's transform unless a fire point exists.
        Transform muzzle = gun.transform;
        try
        {
            if (gun.firePointTransform != null) muzzle = gun.firePointTransform;
        }
        catch { }

        GameObject go = new GameObject("JaldeMex_GuidedRound");
        LineRenderer line = null;
        // Without a shader the round still flies and hits, but it has no visible trail.
        Shader shader = FireEffects.GetShader();
        if (shader != null)
        {
            line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.05f;
            line.endWidth = 0.01f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            Material mat = new Material(shader);
            // A queue of 3500 sits in Unity's transparent range, after opaque geometry.
            mat.renderQueue = 3500;
            mat.color = new Color(1f, 0.9f, 0.4f, 1f);
            line.material = mat;
            line.startColor = new Color(1f, 0.9f, 0.4f, 1f);
            // The tail colour's alpha is 0, so the trail fades toward its back end.
            line.endColor = new Color(1f, 0.5f, 0.1f, 0f);
        }

        _rounds.Add(new Round
        {
            Go = go,
            Line = line,
            Pos = muzzle.position + muzzle.forward * 0.3f,
            Dir = muzzle.forward.normalized,
            Group = target,
            Local = target.transform.InverseTransformPoint(_lock.LockedPoint),
            Extent = _lock.LockedExtent
        });
    }

    /// <summary>
    /// Iterates backward so removals do not shift unvisited rounds.
    /// </summary>
    private void UpdateRounds(float dt)
    {
        for (int i = _rounds.Count - 1; i >= 0; i--)
        {
            Round r = _rounds[i];
            r.Age += dt;

            // Once the target is destroyed this branch is skipped, and the round flies straight
            // until its age limit.
            if (r.Group != null)
            {
                Vector3 aim = r.Group.transform.TransformPoint(r.Local);
                Vector3 toAim = aim - r.Pos;
                float dist = toAim.magnitude;
                float step = _speed * dt;
                // The hit radius is max(60% of extent, 0.8 m) plus this frame's step, so a fast
                // round cannot pass through between frames. Example: speed 70 at 90 fps gives a
                // step of about 0.78. With extent 4 the radius is 2.4 + 0.78 = 3.18 m.
                if (dist <= Mathf.Max(r.Extent * 0.6f, 0.8f) + step)
                {
                    Impact(r, aim);
                    EndRound(r);
                    _rounds.RemoveAt(i);
                    continue;
                }
                // Turns at most turn × dt radians per frame, which is 6 degrees at 540°/s and 90
                // fps. A magnitude delta of 0 keeps Dir at unit length.
                r.Dir = Vector3.RotateTowards(r.Dir, toAim / dist, _turn * Mathf.Deg2Rad * dt, 0f);
            }

            r.Pos += r.Dir * _speed * dt;
            if (r.Go != null) r.Go.transform.position = r.Pos;
            if (r.Line != null)
            {
                r.Line.SetPosition(0, r.Pos);
                // The trail runs 1.5 m behind the round along its heading.
                r.Line.SetPosition(1, r.Pos - r.Dir * 1.5f);
            }

            // Rounds expire after 8 seconds, which is 560 m at the default 70 m/s.
            if (r.Age > 8f)
            {
                EndRound(r);
                _rounds.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The line's material instance is destroyed explicitly along with the round's object.
    /// </summary>
    private void EndRound(Round r)
    {
        try
        {
            if (r.Line != null && r.Line.material != null) UnityEngine.Object.Destroy(r.Line.material);
            if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
        }
        catch { }
    }

    /// <summary>
    /// Always plays the puff and applies the impulse. Crashing additionally requires _explode, a
    /// target not already burning, the aircraft check when _explodeAll is off, and enough counted
    /// hits.
    /// </summary>
    private void Impact(Round r, Vector3 point)
    {
        FireEffects.Puff(point, new Color(1f, 0.8f, 0.3f, 0.9f));
        if (_debug) _log.Msg("Guided round hit " + r.Group.name + ". Explode on hit: " + _explode + ".");

        GameObject target = r.Group;
        try
        {
            Rigidbody body = target.GetComponentInChildren<Rigidbody>();
            if (body != null && _force > 0f) body.AddForceAtPosition(r.Dir * _force, point, ForceMode.Impulse);
        }
        catch { }

        if (!_explode) return;
        if (FireEffects.IsBurning(target)) return;
        if (!_explodeAll && !_lock.IsAircraft(target)) return;

        _hits.TryGetValue(target, out int count);
        count++;
        _hits[target] = count;
        if (count < _hitsToExplode) return;

        _hits.Remove(target);
        if (_debug) _log.Msg("Exploding " + target.name + ".");
        TriggerCrash(target, point);
    }

    /// <summary>
    /// With the crash sequence on, the hit point is not passed along. The immediate explosion uses
    /// it.
    /// </summary>
    private void TriggerCrash(GameObject g, Vector3 point)
    {
        if (_crashSequence)
        {
            FireEffects.StartDistress(g, _explodeDelay, _burnSeconds, _alarm, _despawn);
            return;
        }
        FireEffects.Explode(point, g, _burnSeconds, _despawn);
    }

    /// <summary>
    /// Crashes the locked target directly, skipping hit counting and the explode flags.
    /// </summary>
    private void TestExplode()
    {
        GameObject target = _lock.LockedGroup;
        if (target == null)
        {
            Popup("Lock onto something first", Color.yellow, NotificationType.Warning);
            return;
        }
        TriggerCrash(target, _lock.LockedPoint);
    }

    /// <summary>
    /// Notification failures are swallowed so a menu action never throws. Each popup shows for 1.2
    /// seconds.
    /// </summary>
    private void Popup(string text, Color color, NotificationType type)
    {
        try
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Gun Mods", color, true),
                Message = new NotificationText(text, color, true),
                PopupLength = 1.2f,
                ShowTitleOnPopup = true,
                Type = type
            });
        }
        catch { }
    }

    /// <summary>
    /// Kept while Camo or Homing is true. Camo tracks whether CamoRoot holds a built mesh.
    /// </summary>
    private class GunEntry
    {
        public Gun Gun;
        public GameObject CamoRoot;
        public bool Camo;
        public bool Homing;
    }

    /// <summary>
    /// Pos and Dir are in world space, and Dir stays at unit length. Local is the aim point in
    /// Group's space, Extent comes from the lock, and Age is in seconds.
    /// </summary>
    private class Round
    {
        public GameObject Go;
        public LineRenderer Line;
        public Vector3 Pos;
        public Vector3 Dir;
        public Vector3 Local;
        public GameObject Group;
        public float Age;
        public float Extent;
    }
}
