/*
 * Detects when the local player's physics rig is lying flat, optionally only when the view faces
 * upward, and then steers the leg rigidbodies into a pose with one leg stretched along the ground
 * and the other bent. Update runs a check every 0.1 s that refreshes the cached rig bodies, tests
 * the pelvis-to-head direction and starts or stops the pose. FixedUpdate then drives the chosen
 * feet and knee toward targets placed near the ground every physics step until the hold time runs
 * out. Both paths share the cached pelvis, head, leg bodies and ground height, and StopPose resets
 * them together.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using JaldeMex;
using MelonLoader;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SoldierSpawner;

public class FallPoseSystem
{
    private readonly MelonLogger.Instance _log;
    private MelonPreferences_Entry<bool>? _enabledPref;
    private bool _enabled = true;
    /// <summary>
    /// Selects which side's bodies ApplyPose stretches out; the other side gets the bent leg.
    /// </summary>
    private LeadLeg _extended;
    /// <summary>
    /// Raw menu value; ApplyPose multiplies it by 0.4 to get the velocity gain.
    /// </summary>
    private float _strength = 25f;
    private float _holdSeconds = 6f;
    /// <summary>
    /// When true, the lying test also requires the player's head to be looking upward.
    /// </summary>
    private bool _needFaceUp = true;

    public FallPoseSystem(MelonLogger.Instance log) { _log = log; }

    public void BuildMenu(Page root)
    {
        // Only the on/off switch is stored in preferences; the leg, strength, hold and face-up
        // settings live in fields for this session only.
        var cat = MelonPreferences.CreateCategory("JaldeMex_FallPose");
        _enabledPref = cat.CreateEntry("Enabled", true);
        _enabled = _enabledPref.Value;

        root.CreateBool("Fall Pose ON / OFF", Color.green, _enabled, v =>
        {
            _enabled = v;
            _enabledPref.Value = v;
            MelonPreferences.Save();
            // Switching off ends any active pose at once, because Update returns early while
            // disabled and would never stop it.
            if (!v) StopPose();
            Popup(v ? "Fall pose ON" : "Fall pose OFF", v ? Color.green : Color.red,
                v ? NotificationType.Success : NotificationType.Warning);
        });

        var settings = root.CreatePage("Fall Pose Settings", Color.cyan);
        settings.CreateEnum("Stretched Leg", Color.white, _extended, v => _extended = (LeadLeg)v);
        settings.CreateInt("Pose Strength", Color.yellow, (int)_strength, 5, 5, 60, v => { _strength = v; });
        settings.CreateFloat("Hold Time (s)", Color.yellow, _holdSeconds, 1f, 1, 20, v => { _holdSeconds = v; });
        settings.CreateBool("Only When On Back", Color.white, _needFaceUp, v => { _needFaceUp = v; });
    }

    private readonly List<Rigidbody> _bodies = new();
    private Rigidbody? _pelvis;
    private Rigidbody? _head;
    /// <summary>
    /// Foot and knee bodies, split by which side of the body's lengthwise axis they sit on; filled
    /// by StartPose and cleared by StopPose.
    /// </summary>
    private Rigidbody? _footPos, _footNeg, _kneePos, _kneeNeg;
    private bool _posing;
    private float _poseTime;
    /// <summary>
    /// Seconds of consecutive horizontal checks, counted in 0.1 s steps rather than real frame
    /// time.
    /// </summary>
    private float _lyingTime;
    private float _checkTimer;
    /// <summary>
    /// Counts down by 0.1 per check, so the rig is rescanned about every 50 checks (5 s) even while
    /// the cached bodies are still valid.
    /// </summary>
    private float _refreshTimer;
    /// <summary>
    /// Floor height under the pelvis captured when the pose starts; all pose targets are set
    /// relative to it.
    /// </summary>
    private float _groundY;
    private bool _warnedNoLegs;

    public void Update()
    {
        if (!_enabled) return;

        float dt = Time.deltaTime;
        // Throttles the posture check to about ten times a second; the timer is reset only once it
        // has run out.
        _checkTimer -= dt;
        if (_checkTimer > 0f) return;
        _checkTimer = 0.1f;

        RefreshBodies();
        if (_pelvis == null || _head == null) { StopPose(); return; }

        var up = _head.position - _pelvis.position;
        // Counts as lying when head and pelvis are more than 0.2 m apart and the unit vector
        // between them has a y below 0.45, i.e. tilted more than about 63 degrees from vertical.
        bool horizontal = up.magnitude > 0.2f && up.normalized.y < 0.45f;
        if (horizontal && _needFaceUp) horizontal = IsFaceUp();

        if (horizontal) _lyingTime += 0.1f;
        else _lyingTime = 0f;

        // A pose starts after about four consecutive lying checks with the pelvis moving under 2.5
        // m/s. StopPose clears the lying time, so a player still lying after a timed-out pose is
        // posed again after another 0.4 s.
        if (!_posing && _lyingTime >= 0.4f && _pelvis.velocity.magnitude < 2.5f)
        {
            StartPose();
        }
        else if (_posing && !horizontal)
        {
            StopPose();
        }
    }

    public void FixedUpdate()
    {
        if (!_posing) return;
        if (_pelvis == null || _head == null) { StopPose(); return; }

        _poseTime += Time.fixedDeltaTime;
        // Ends the pose once the accumulated physics time passes the hold setting, e.g. 6 s is
        // about 300 steps at 50 Hz.
        if (_poseTime > _holdSeconds) { StopPose(); return; }

        ApplyPose();
    }

    private bool IsFaceUp()
    {
        var head = Player.Head;
        // Face-up means the head's forward vector points above the horizon, with a dot product
        // with world up above 0.2.
        return head != null && Vector3.Dot(head.forward, Vector3.up) > 0.2f;
    }

    private Rigidbody? GetPelvis()
    {
        try
        {
            var rig = Player.PhysicsRig;
            if (rig != null && rig.m_pelvis != null) return rig.m_pelvis.GetComponent<Rigidbody>();
        }
        catch { }
        return null;
    }

    private void RefreshBodies()
    {
        _refreshTimer -= 0.1f;
        // Rescans only when the pelvis or head is missing or the 5 s timer has run out.
        if (_pelvis != null && _head != null && _refreshTimer > 0f) return;
        _refreshTimer = 5f;

        _bodies.Clear();
        _pelvis = GetPelvis();
        _head = null;
        if (_pelvis == null) return;

        try
        {
            var bodies = Player.PhysicsRig.GetComponentsInChildren<Rigidbody>();
            foreach (var b in bodies)
            {
                if (b == null) continue;
                _bodies.Add(b);
                var n = b.name.ToLowerInvariant();
                if (!n.Contains("head")) continue;
                // Among bodies named with "head", keeps the highest one.
                if (_head == null || b.position.y > _head.position.y) _head = b;
            }
        }
        catch { }
    }

    private bool TryGetGround(out float groundY)
    {
        // Fallback of 0.15 m below the pelvis, kept if no ray hit qualifies; StartPose ignores the
        // return value and relies on this default.
        groundY = _pelvis.position.y - 0.15f;
        // Casts from 0.2 m above the pelvis straight down for 1.5 m, so the ray can reach about
        // 1.3 m below the pelvis.
        var hits = Physics.RaycastAll(_pelvis.position + Vector3.up * 0.2f, Vector3.down, 1.5f);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i];
            var col = h.collider;
            if (col == null || col.isTrigger) continue;
            try
            {
                // Skips colliders belonging to any rig so the player's own body is not taken as
                // the floor.
                if (col.GetComponentInParent<RigManager>() != null) continue;
            }
            catch { }
            if (h.distance < best)
            {
                best = h.distance;
                groundY = h.point.y;
                found = true;
            }
        }
        return found;
    }

    private void StartPose()
    {
        var flat = Flat(_head.position - _pelvis.position);
        // A head almost directly above or below the pelvis gives no usable lengthwise direction,
        // so no pose starts.
        if (flat.sqrMagnitude < 0.01f) return;
        var lateral = Vector3.Cross(flat.normalized, Vector3.up);

        // Bodies are classified by name: feet pick the lowest match per side, knees or shins the
        // highest, and a name matching both counts as a foot.
        _footPos = _footNeg = _kneePos = _kneeNeg = null;
        foreach (var b in _bodies)
        {
            if (b == null || b == _pelvis) continue;
            var n = b.name.ToLowerInvariant();
            bool isFoot = n.Contains("foot") || n.Contains("ankle") || n.Contains("toe") || n.Contains("heel");
            bool isKnee = !isFoot && (n.Contains("knee") || n.Contains("calf") || n.Contains("shin"));
            if (!isFoot && !isKnee) continue;

            bool positive = Vector3.Dot(b.position - _pelvis.position, lateral) > 0f;
            if (isFoot)
            {
                if (positive) { if (_footPos == null || b.position.y < _footPos.position.y) _footPos = b; }
                else { if (_footNeg == null || b.position.y < _footNeg.position.y) _footNeg = b; }
            }
            else
            {
                if (positive) { if (_kneePos == null || b.position.y > _kneePos.position.y) _kneePos = b; }
                else { if (_kneeNeg == null || b.position.y > _kneeNeg.position.y) _kneeNeg = b; }
            }
        }

        // Both feet are required; a missing knee only leaves the bent leg's knee undriven. The
        // warning and body-name dump are logged once per session.
        if (_footPos == null || _footNeg == null)
        {
            if (!_warnedNoLegs)
            {
                _warnedNoLegs = true;
                _log.Warning("Couldn't find your feet by name, so the fall pose is skipped. The rig body names are listed below.");
                var names = new StringBuilder();
                foreach (var b in _bodies)
                    if (b != null) names.Append(b.name).Append(", ");
                _log.Msg("Rig bodies: " + names);
            }
            return;
        }

        TryGetGround(out _groundY);
        _poseTime = 0f;
        _posing = true;
    }

    private void StopPose()
    {
        _posing = false;
        _poseTime = 0f;
        _lyingTime = 0f;
        _footPos = _footNeg = _kneePos = _kneeNeg = null;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

    private void ApplyPose()
    {
        var flat = Flat(_head.position - _pelvis.position);
        if (flat.sqrMagnitude < 0.01f) return;
        var forward = flat.normalized;
        var lateral = Vector3.Cross(forward, Vector3.up);

        var hips = _pelvis.position;
        // With the default strength 25 the gain is 10, so a body 0.3 m off target is asked to move
        // at 3 m/s.
        float k = _strength * 0.4f;

        bool right = _extended == LeadLeg.Right;
        // Right takes the positive-lateral bodies as the stretched leg; the bent leg always uses
        // the opposite side's foot and knee.
        var footExt = right ? _footPos : _footNeg;
        var footTri = right ? _footNeg : _footPos;
        var kneeTri = right ? _kneeNeg : _kneePos;
        float side = right ? 1f : -1f;

        // The stretched foot goes 0.95 m from the hips away from the head, 0.12 m to its side,
        // just above the ground. The bent leg's foot rests 0.4 m back on the other side, and its
        // knee is raised to 0.5 m above the ground.
        var tExt = hips - forward * 0.95f + lateral * (side * 0.12f);
        tExt.y = _groundY + 0.1f;
        var tTri = hips - forward * 0.4f - lateral * (side * 0.14f);
        tTri.y = _groundY + 0.08f;
        var tKnee = hips - forward * 0.28f - lateral * (side * 0.14f);
        tKnee.y = _groundY + 0.5f;

        Drive(footExt, tExt, k);
        Drive(footTri, tTri, k);
        Drive(kneeTri, tKnee, k);
    }

    private void Drive(Rigidbody rb, Vector3 target, float k)
    {
        if (rb == null) return;
        var v = (target - rb.position) * k;
        // Caps the correction at 4 m/s; for example, 0.5 m off at gain 10 would be 5 m/s and is
        // cut to 4.
        if (v.magnitude > 4f) v = v.normalized * 4f;
        // Adding half the pelvis velocity lets the legs follow a sliding body instead of lagging
        // behind it.
        var wanted = v + _pelvis.velocity * 0.5f;
        // Blends 60% of the way toward the wanted velocity each physics step rather than setting
        // it outright.
        rb.velocity = Vector3.Lerp(rb.velocity, wanted, 0.6f);
    }

    private void Popup(string text, Color color, NotificationType type)
    {
        // Notification errors are swallowed so a failed popup cannot break the menu callback.
        try
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Fall Pose", color),
                Message = new NotificationText(text, color),
                PopupLength = 1f,
                ShowTitleOnPopup = true,
                Type = type,
            });
        }
        catch { }
    }
}
