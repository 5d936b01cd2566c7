/*
 * Attaches the player's pelvis rigidbody to whatever the head is looking at by adding a
 * SpringJoint, so it acts as a rope with a bit of slack, and draws that rope with a LineRenderer.
 * Update reads controller input each frame, then either refreshes the rope or hides it. Clipping
 * casts a ray from the head, picks the nearest solid hit that isn't part of a rig and replaces any
 * existing joint. A double click of the right stick, three quick downward left-stick pushes, the
 * menu button or switching the feature off remove the joint. Joint, target body, anchors and input
 * edge flags are fields shared by these paths.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace SoldierSpawner;

public class HarnessSystem
{
    private readonly MelonLogger.Instance _log;
    private MelonPreferences_Entry<bool>? _enabledPref;
    private bool _enabled = true;
    /// <summary>
    /// Chooses which left-controller input clips; see IsDown for the mapping.
    /// </summary>
    private ClipButton _clipButton;
    private float _range = 60f;
    private float _strength = 800f;
    /// <summary>
    /// Extra rope length beyond the hit distance, in percent.
    /// </summary>
    private float _slackPercent = 5f;
    private float _deleteWindow = 0.4f;
    private bool _showRope = true;
    private bool _leftUnclip = true;
    /// <summary>
    /// Seconds in which three left-stick down pushes must fall, counted from the first push.
    /// </summary>
    private float _leftWindow = 1.2f;

    public HarnessSystem(MelonLogger.Instance log) { _log = log; }

    public void BuildMenu(Page root)
    {
        // Only the on/off switch is stored in preferences; every other harness setting lives in
        // fields for this session.
        var cat = MelonPreferences.CreateCategory("JaldeMex_Harness");
        _enabledPref = cat.CreateEntry("Enabled", true);
        _enabled = _enabledPref.Value;

        root.CreateBool("Harness ON / OFF", Color.green, _enabled, v =>
        {
            _enabled = v;
            _enabledPref.Value = v;
            MelonPreferences.Save();
            if (!v) Unclip(false);
            Popup(v ? "Harness ON" : "Harness OFF", v ? Color.green : Color.red,
                v ? NotificationType.Success : NotificationType.Warning);
        });

        var s = root.CreatePage("Harness", new Color(1f, 0.6f, 0.1f));
        // A label-only menu entry whose text TryClip and Unclip rewrite to show the clip state.
        _status = s.CreateFunction("Clip: none", Color.gray, () => { });
        s.CreateEnum("Clip Button", Color.white, _clipButton, v => _clipButton = (ClipButton)v);
        s.CreateInt("Clip Range (m)", Color.yellow, (int)_range, 10, 10, 200, v => _range = v);
        s.CreateInt("Rope Strength", Color.yellow, (int)_strength, 100, 100, 5000, v => _strength = v);
        s.CreateInt("Rope Slack %", Color.yellow, (int)_slackPercent, 5, 0, 50, v => _slackPercent = v);
        s.CreateFloat("Delete Window (s)", Color.yellow, _deleteWindow, 0.1f, 0.2f, 1f, v => _deleteWindow = v);
        s.CreateBool("Left Stick Down x3 Unclips", Color.white, _leftUnclip, v => _leftUnclip = v);
        s.CreateFloat("Triple Push Window (s)", Color.yellow, _leftWindow, 0.2f, 0.6f, 3f, v => _leftWindow = v);
        s.CreateBool("Show Rope", Color.white, _showRope, v => _showRope = v);
        s.CreateFunction("Remove Clip", Color.red, () => Unclip(true));
    }

    public void Update()
    {
        if (!_enabled)
        {
            // While disabled, an existing joint is still removed each frame, so turning the
            // feature off leaves nothing attached.
            if (_joint != null) Unclip(false);
            HideRope();
            return;
        }

        HandleInput();

        if (_joint != null)
        {
            // Because && binds tighter than ||, the target check only applies when the clip was
            // made to a rigidbody; a world-point clip has none. A destroyed target or waist
            // compares equal to null in Unity and drops the clip silently.
            if (_joint == null || _waist == null || _targetRb == null && _hasTarget) { Unclip(false); return; }
            UpdateRope();
        }
        else HideRope();
    }

    private float _lastDeleteTap = -10f;
    private int _leftPushes;
    /// <summary>
    /// Time of the push that began the current left-stick count.
    /// </summary>
    private float _leftFirstPush;
    /// <summary>
    /// Re-armed only after the stick returns above -0.4, so holding it down counts as one push.
    /// </summary>
    private bool _leftArmed = true;

    private bool IsDown(BaseController c, ClipButton b)
    {
        switch (b)
        {
            case ClipButton.LeftStick: return c.GetThumbStick();
            // The left controller's A and B buttons back the X and Y options.
            case ClipButton.X: return c.GetAButton();
            case ClipButton.Y: return c.GetBButton();
        }
        return false;
    }

    private void HandleInput()
    {
        bool clipDown = false, deleteDown = false;
        float leftY = 0f;
        try
        {
            var left = Player.LeftController;
            var right = Player.RightController;
            if (left != null)
            {
                clipDown = IsDown(left, _clipButton);
                leftY = left.GetThumbStickAxis().y;
            }
            if (right != null) deleteDown = right.GetThumbStick();
        }
        catch { return; }

        // Acts on the press edge only, so holding the button clips once.
        if (clipDown && !_prevClip) TryClip();
        if (deleteDown && !_prevDelete)
        {
            // A second click within the window unclips. Resetting the last tap to -10 means a
            // third click starts a new pair instead of counting again.
            if (Time.time - _lastDeleteTap <= _deleteWindow)
            {
                if (_joint != null) Unclip(true);
                _lastDeleteTap = -10f;
            }
            else _lastDeleteTap = Time.time;
        }

        if (leftY > -0.4f) _leftArmed = true;
        if (_leftUnclip && _leftArmed && leftY <= -0.8f)
        {
            _leftArmed = false;
            // Starts a new count when none is running or the first push is too old. With a 1.2 s
            // window, pushes at 0, 0.5 and 1.0 s unclip, but a third push at 1.3 s restarts the
            // count at 1.
            if (_leftPushes == 0 || Time.time - _leftFirstPush > _leftWindow)
            {
                _leftPushes = 1;
                _leftFirstPush = Time.time;
            }
            else _leftPushes++;
            if (_leftPushes >= 3) { _leftPushes = 0; if (_joint != null) Unclip(true); }
        }

        _prevClip = clipDown;
        _prevDelete = deleteDown;
    }

    private Rigidbody? GetWaistBody()
    {
        try
        {
            var rig = Player.PhysicsRig;
            if (rig != null && rig.m_pelvis != null) return rig.m_pelvis.GetComponent<Rigidbody>();
        }
        catch { }
        return null;
    }

    private bool IsMine(Collider col)
    {
        try { return col.GetComponentInParent<RigManager>() != null; }
        catch { return false; }
    }

    private void TryClip()
    {
        var head = Player.Head;
        if (head == null) return;

        // Starts 0.2 m in front of the head so nearby own colliders are less likely to be hit
        // first; nearest valid hit wins, since RaycastAll gives no order.
        var hits = Physics.RaycastAll(head.position + head.forward * 0.2f, head.forward, _range);
        bool found = false;
        RaycastHit hit = default;
        float best = float.MaxValue;
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i];
            var col = h.collider;
            if (col == null || col.isTrigger || IsMine(col)) continue;
            if (h.distance < best) { best = h.distance; hit = h; found = true; }
        }
        if (!found) { Popup("Nothing to clip to", Color.yellow, NotificationType.Warning); return; }

        var waist = GetWaistBody();
        if (waist == null)
        {
            _log.Warning("Couldn't find your waist body, so the harness can't attach. This needs a tweak for your game version.");
            return;
        }

        // Removes any earlier joint first, so the waist carries at most one harness joint at a
        // time.
        Unclip(false);
        _waist = waist;

        var rb = hit.collider.attachedRigidbody;
        var worldPoint = hit.point;
        // Rope length is the hit distance plus slack, never under 0.5 m; a 20 m hit with 5% slack
        // gives 21 m.
        float anchorDist = Mathf.Max(0.5f, hit.distance * (1f + _slackPercent / 100f));

        try
        {
            var joint = waist.gameObject.AddComponent<SpringJoint>();
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            if (rb != null)
            {
                joint.connectedBody = rb;
                // For a rigidbody target the anchor is stored in the body's local space so the
                // rope end follows the body as it moves.
                joint.connectedAnchor = rb.transform.InverseTransformPoint(worldPoint);
                _localAnchor = joint.connectedAnchor;
                _hasTarget = true;
            }
            else
            {
                joint.connectedBody = null;
                joint.connectedAnchor = worldPoint;
                _worldAnchor = worldPoint;
                _hasTarget = false;
            }
            // With the minimum at 0 the spring stays slack until the waist is farther than
            // maxDistance, so the joint only pulls, never pushes.
            joint.minDistance = 0f;
            joint.maxDistance = anchorDist;
            joint.spring = _strength;
            // Damping is a tenth of the spring, e.g. 80 for the default 800.
            joint.damper = _strength * 0.1f;
            joint.tolerance = 0.025f;
            joint.enableCollision = false;
            // Infinite break limits mean the joint is only removed through Unclip.
            joint.breakForce = float.PositiveInfinity;
            joint.breakTorque = float.PositiveInfinity;

            _joint = joint;
            _targetRb = rb;
        }
        catch (System.Exception e)
        {
            _log.Error("Couldn't create the harness clip: " + e.Message);
            // Clears state so Update does not treat a half-created clip as attached.
            _joint = null;
            _targetRb = null;
            _waist = null;
            return;
        }

        if (_status != null) _status.ElementName = "Clip: attached";
        Popup("Clipped", Color.green, NotificationType.Success);
    }

    private void Unclip(bool notify)
    {
        bool had = _joint != null;
        // Unity's Destroy takes effect at the end of the frame; the field is cleared at once so
        // the rest of the code sees no clip.
        try { if (_joint != null) Object.Destroy(_joint); } catch { }
        _joint = null;
        _targetRb = null;
        _waist = null;
        _hasTarget = false;
        HideRope();
        if (_status != null) _status.ElementName = "Clip: none";
        // Reports only when asked and when a joint actually existed.
        if (notify && had) Popup("Clip removed", Color.white, NotificationType.Information);
    }

    private static Shader? FindShader()
    {
        // Tried in order; the first shader the runtime can find is used for the rope.
        string[] names = { "Sprites/Default", "UI/Default", "Unlit/Color", "Hidden/Internal-Colored" };
        foreach (var name in names)
        {
            var s = Shader.Find(name);
            if (s != null) return s;
        }
        return null;
    }

    private void EnsureRope()
    {
        // The rope object is created once; if no shader was found, creation is never retried.
        if (_line != null || _lineFailed) return;

        var shader = FindShader();
        if (shader == null)
        {
            _lineFailed = true;
            _log.Warning("No shader available for the harness rope on this device; the clip still works, just without a visible rope.");
            return;
        }

        var go = new GameObject("JaldeMex_HarnessRope");
        // Kept across scene loads so one rope object is reused.
        Object.DontDestroyOnLoad(go);
        _line = go.AddComponent<LineRenderer>();
        _line.useWorldSpace = true;
        _line.positionCount = 2;
        _line.startWidth = 0.025f;
        _line.endWidth = 0.025f;
        _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var mat = new Material(shader);
        // Queue 3000 is Unity's transparent render queue.
        mat.renderQueue = 3000;
        mat.color = Color.black;
        _line.material = mat;
        _line.startColor = Color.black;
        _line.endColor = Color.black;
    }

    private LineRenderer? _line;
    private bool _lineFailed;

    private void HideRope()
    {
        if (_line != null && _line.enabled) _line.enabled = false;
    }

    private void UpdateRope()
    {
        if (!_showRope)
        {
            HideRope();
            return;
        }
        EnsureRope();
        if (_line == null || _waist == null) return;

        // Rigidbody clips recompute the end from the stored local anchor each frame; world clips
        // use the fixed hit point.
        var end = _targetRb != null ? _targetRb.transform.TransformPoint(_localAnchor) : _worldAnchor;
        _line.SetPosition(0, _waist.position);
        _line.SetPosition(1, end);
        _line.enabled = true;
    }

    private void Popup(string text, Color color, NotificationType type)
    {
        // Notification errors are swallowed so a failed popup cannot break clipping or input
        // handling.
        try
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Harness", color),
                Message = new NotificationText(text, color),
                PopupLength = 1f,
                ShowTitleOnPopup = true,
                Type = type,
            });
        }
        catch { }
    }

    private SpringJoint? _joint;
    private Rigidbody? _waist;
    private Rigidbody? _targetRb;
    private Vector3 _localAnchor;
    private Vector3 _worldAnchor;
    private bool _prevClip;
    private bool _prevDelete;
    /// <summary>
    /// True when the clip was made to a rigidbody, which lets Update tell a vanished target from a
    /// world-point clip.
    /// </summary>
    private bool _hasTarget;
    /// <summary>
    /// Null until BuildMenu runs, so every update of it is null-checked.
    /// </summary>
    private BoneLib.BoneMenu.Element? _status;
}
