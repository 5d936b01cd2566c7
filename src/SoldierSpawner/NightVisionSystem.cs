/*
 * Adds a night vision mode driven from a BoneMenu page and from a head gesture. Pressing a grip
 * near the forehead toggles it. While on, it shows a head-locked quad whose generated texture has
 * see-through tube windows inside a black frame. It also raises the scene's ambient lighting,
 * attaches a point light to the head, and in thermal mode places glowing spheres on warm
 * rigidbodies found by periodic scans. LateUpdate must be called every frame to drive all of this.
 * BuildMenu hooks level loads, and Dispose unhooks them, returns the ambient lighting and brings
 * back any IR lasers this class hid.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

using JaldeMex;

namespace SoldierSpawner;

public class NightVisionSystem
{
    /// <summary>
    /// Master on/off state; the menu, the gesture and Dispose are the only places that change it.
    /// </summary>
    private bool _nvOn;
    private NvMode _mode = NvMode.Green;
    private GoggleTubes _tubes = GoggleTubes.Two;
    /// <summary>
    /// Percentage where 100 leaves the ambient values as captured; the same value also sets the
    /// point light's intensity.
    /// </summary>
    private int _brightness = 200;
    private bool _illum = true;
    private bool _irLasers;
    private float _heatRange = 60f;
    private bool _gesture = true;
    /// <summary>
    /// Stored in metres; the menu shows and edits it in centimetres, so the default 0.17 appears as
    /// 17.
    /// </summary>
    private float _reach = 0.17f;

    /// <summary>
    /// Grip state from the previous frame, used to react only to the frame a grip goes down, not
    /// while it is held.
    /// </summary>
    private bool _prevGripL, _prevGripR;
    private float _gestureCooldown;
    /// <summary>
    /// Kept as object so SyncMenu can write its Value property through reflection.
    /// </summary>
    private object? _onElement;
    /// <summary>
    /// Set while SyncMenu writes the menu value, so that if the write fires the element's callback,
    /// the callback returns instead of calling SetOn a second time.
    /// </summary>
    private bool _syncing;
    private MethodInfo? _gripMethod;
    /// <summary>
    /// Ensures the reflection lookup and its log message happen once, even when no grip method was
    /// found.
    /// </summary>
    private bool _gripLooked;

    // overlay
    private GameObject? _quad;
    private Material? _mat;
    private Texture2D? _tex;
    /// <summary>
    /// Identifies which mode and tube pair the current texture was built for; -1 matches no pair,
    /// so the first EnsureOverlay always builds one.
    /// </summary>
    private int _texKey = -1;
    // look: bright phosphor center that falls off to black at the rim
    private const int TexSize = 512;
    /// <summary>
    /// Extra alpha added inside a tube, scaled by the squared normalized distance, so the tint
    /// thickens toward the rim.
    /// </summary>
    private const float RimFalloff = 0.35f;
    /// <summary>
    /// Normalized distance past which a tube pixel blends into the black frame.
    /// </summary>
    private const float RimEdge = 0.94f;
    private static readonly Color Phosphor = new(0.05f, 0.95f, 0.15f, 0.38f);   // see-through green
    private static readonly Color ThermalTint = new(0.1f, 0.1f, 0.12f, 0.5f);   // see-through grey
    private static readonly Color RimFill = new(0f, 0f, 0f, 1f);                // solid black frame
    /// <summary>
    /// Tube centres in texture UV space, where 0 to 1 spans the whole overlay.
    /// </summary>
    private static readonly Vector2[] Tube1 = { new(0.5f, 0.5f) };
    private static readonly Vector2[] Tube2 = { new(0.34f, 0.5f), new(0.66f, 0.5f) };
    private static readonly Vector2[] Tube4 = { new(0.2f, 0.5f), new(0.4f, 0.5f), new(0.6f, 0.5f), new(0.8f, 0.5f) };
    // eight tubes: two rows of four
    private static readonly Vector2[] Tube8 = {
        new(0.2f, 0.38f), new(0.4f, 0.38f), new(0.6f, 0.38f), new(0.8f, 0.38f),
        new(0.2f, 0.62f), new(0.4f, 0.62f), new(0.6f, 0.62f), new(0.8f, 0.62f),
    };

    // ambient
    private bool _savedAmbient;
    /// <summary>
    /// Captured the first time brightness is applied after a reset, and written back when night
    /// vision turns off.
    /// </summary>
    private float _origIntensity;
    private Color _origAmbient;

    private Light? _light;

    // thermal
    private List<GameObject> _blobs = new();
    private List<Material> _blobMats = new();
    /// <summary>
    /// Cap on heat sources per scan, which also bounds how many glow spheres are ever created.
    /// </summary>
    private const int MaxBlobs = 40;
    /// <summary>
    /// Rebuilt by every heat scan; entry i is drawn with _blobs[i] and _blobMats[i].
    /// </summary>
    private readonly List<Warm> _warm = new();
    private float _heatScan;

    // lasers
    private readonly List<Renderer> _lasers = new();
    /// <summary>
    /// Holds only renderers this class disabled, so restoring never enables ones the game or other
    /// code turned off.
    /// </summary>
    private readonly HashSet<Renderer> _hiddenByUs = new();
    private float _laserScan;

    private readonly MelonLogger.Instance _log;

    public NightVisionSystem(MelonLogger.Instance log)
    {
        _log = log;
    }

    /// <summary>
    /// Each callback updates its field directly. Changes to mode or tubes only reach the texture
    /// through Refresh, and brightness is reapplied at once only while night vision is on.
    /// </summary>
    public void BuildMenu(Page gear)
    {
        Page page = gear.CreatePage("Night Vision", Color.green);
        _onElement = page.CreateBool("Night Vision ON / OFF", Color.green, _nvOn, v =>
        {
            if (_syncing) return;
            SetOn(v);
        });
        page.CreateEnum("Vision: Green / Thermal", Color.white, _mode, v =>
        {
            _mode = (NvMode)v;
            Refresh();
        });
        page.CreateEnum("Goggle Tubes: 1 / 2 / 4 / 8", Color.white, _tubes, v =>
        {
            _tubes = (GoggleTubes)v;
            Refresh();
        });
        page.CreateInt("Brightness %", Color.yellow, _brightness, 25, 100, 400,
            v => { _brightness = v; if (_nvOn) ApplyBrightness(true); });
        page.CreateBool("IR Illuminator Light", Color.white, _illum, v => _illum = v);
        // A new range only takes effect at the next heat scan.
        page.CreateInt("Thermal Range (m)", Color.yellow, (int)_heatRange, 10, 20, 150,
            v => _heatRange = v);
        page.CreateBool("IR Lasers (only seen in goggles)", Color.red, _irLasers, SetIrLasers);
        page.CreateBool("Head Gesture Toggle", Color.white, _gesture, v => _gesture = v);
        // The menu works in whole centimetres and v / 100 converts back to metres.
        page.CreateInt("Gesture Reach (cm)", Color.yellow, (int)(_reach * 100f), 1, 8, 35,
            v => _reach = v / 100f);

        // Removed again in Dispose.
        Hooking.OnLevelLoaded += OnLevel;
    }

    /// <summary>
    /// Turns everything off without the popup that SetOn shows. The overlay, light and spheres are
    /// deactivated or disabled rather than destroyed.
    /// </summary>
    public void Dispose()
    {
        Hooking.OnLevelLoaded -= OnLevel;
        RestoreLasers();
        _irLasers = false;
        if (_nvOn)
        {
            _nvOn = false;
            if (_quad != null) _quad.SetActive(false);
            ApplyBrightness(false);
            if (_light != null) _light.enabled = false;
            HideHeat();
        }
    }

    private void OnLevel(LevelInfo info)
    {
        // ambient lighting was captured in the old level, recapture next time
        _savedAmbient = false;
        // Because the saved flag was just cleared, this captures the new level's originals before
        // boosting them, so turning off later writes back values from this level.
        if (_nvOn) ApplyBrightness(true);
    }

    // ---------------------------------------------------------------- hud

    private void SetOn(bool on)
    {
        _nvOn = on;
        if (on)
        {
            // If no shader is found the quad is never created, yet the ambient boost is still
            // applied.
            EnsureOverlay();
            ApplyBrightness(true);
        }
        else
        {
            if (_quad != null) _quad.SetActive(false);
            ApplyBrightness(false);
            if (_light != null) _light.enabled = false;
            HideHeat();
        }
        Popup(on ? "Night vision ON" : "Night vision OFF", on ? Color.green : Color.red,
            on ? NotificationType.Success : NotificationType.Warning);
    }

    /// <summary>
    /// Only rebuilds the texture while on; when off, the new mode and tubes are picked up by the
    /// next EnsureOverlay call from SetOn.
    /// </summary>
    private void Refresh()
    {
        if (_nvOn) EnsureOverlay();
    }

    // ---------------------------------------------------------------- lasers

    // invisible to your eyes, bright red when viewed through the night vision view
    private void SetIrLasers(bool on)
    {
        _irLasers = on;
        if (!on) RestoreLasers();
        Popup(on ? "IR lasers ON (visible only in night vision)" : "IR lasers OFF",
            on ? Color.green : Color.white, NotificationType.Information);
    }

    /// <summary>
    /// The gesture is polled even while night vision is off so it can turn it on. Lasers are
    /// updated in both states because they must be hidden when it is off.
    /// </summary>
    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        PollGesture(dt);

        if (_nvOn)
        {
            Transform? head = Player.Head;
            if (head != null)
            {
                PlaceOverlay(head);
                UpdateLight(head);
                if (_mode == NvMode.Thermal)
                    UpdateHeat(head, dt);
                else
                    HideHeat();
            }
        }
        if (_irLasers) UpdateLasers(dt);
    }

    // ---------------------------------------------------------------- gesture

    private void PollGesture(float dt)
    {
        if (!_gesture) return;
        // The cooldown only counts down while the gesture option is enabled.
        _gestureCooldown -= dt;

        Transform? head = Player.Head;
        if (head == null) return;
        // just above the forehead, where goggles would be flipped down
        Vector3 eye = head.position + head.up * 0.13f - head.forward * 0.04f;

        bool gl, gr;
        Vector3 lp, rp;
        try
        {
            gl = ReadGrip(Player.LeftController);
            gr = ReadGrip(Player.RightController);
            lp = Player.LeftHand.transform.position;
            rp = Player.RightHand.transform.position;
        }
        catch { return; }

        bool pressL = gl && !_prevGripL;
        bool pressR = gr && !_prevGripR;
        _prevGripL = gl;
        _prevGripR = gr;

        // Squared distances avoid a square root; a 0.17 m reach compares against 0.0289.
        float reachSqr = _reach * _reach;
        bool nearL = (lp - eye).sqrMagnitude <= reachSqr;
        bool nearR = (rp - eye).sqrMagnitude <= reachSqr;

        if (_gestureCooldown <= 0f && ((pressL && nearL) || (pressR && nearR)))
        {
            // A 0.6 s cooldown stops a second press, or the other hand, from flipping it straight
            // back.
            _gestureCooldown = 0.6f;
            SetOn(!_nvOn);
            SyncMenu();
        }
    }

    // side trigger - tried by the known button names, looked up once
    private bool ReadGrip(BaseController? c)
    {
        // A null controller reads as not pressed and does not use up the one-time lookup.
        if (c == null) return false;
        if (!_gripLooked)
        {
            _gripLooked = true;
            // Candidates are tried in order and must take no arguments and return bool. The first
            // controller's type decides the method, which is then reused for both hands.
            foreach (string name in new[] { "GetGrabbedButton", "GetGripButton", "GetSecondaryInteractionButton" })
            {
                MethodInfo? m = c.GetType().GetMethod(name, System.Type.EmptyTypes);
                if (m != null && m.ReturnType == typeof(bool)) { _gripMethod = m; break; }
            }
            if (_gripMethod != null)
                _log.Msg($"Night vision gesture is using {_gripMethod.Name} for the side trigger.");
            else
            {
                // list the likely candidates so the right name can be found
                StringBuilder all = new();
                foreach (MethodInfo m in c.GetType().GetMethods())
                {
                    string low = m.Name.ToLowerInvariant();
                    if (low.Contains("grab") || low.Contains("grip") || low.Contains("interaction"))
                        all.Append(m.Name).Append(", ");
                }
                _log.Warning("Couldn't find the side trigger button, so the head gesture is off. " +
                    $"Controller methods that might match: {all}");
            }
        }
        if (_gripMethod == null) return false;
        // Failed invocations read as not pressed.
        try { return (bool)_gripMethod.Invoke(c, null); }
        catch { return false; }
    }

    // keep the menu toggle in step when the head gesture switches night vision
    private void SyncMenu()
    {
        if (_onElement == null) return;
        try
        {
            PropertyInfo? p = _onElement.GetType().GetProperty("Value");
            if (p != null && p.CanWrite)
            {
                // The flag is cleared on both the normal path and the exception path.
                _syncing = true;
                p.SetValue(_onElement, _nvOn);
                _syncing = false;
            }
        }
        catch { _syncing = false; }
    }

    private void EnsureOverlay()
    {
        // The quad is built once, survives scene loads and is reused on every later call.
        if (_quad == null)
        {
            Shader? shader = Shader.Find("UI/Default");
            bool uiDefault = shader != null;
            // With the fallback shader, uiDefault stays false and the ZTest override below is
            // skipped.
            if (shader == null) shader = FireEffects.GetShader();
            if (shader == null)
            {
                _log.Warning("No shader available for night vision on this device.");
                return;
            }
            _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quad.name = "JaldeMex_NightVision";
            var col = _quad.GetComponent<Collider>();
            // The collider is removed so the quad does not collide with anything in front of the
            // player.
            if (col != null) Object.Destroy(col);
            Object.DontDestroyOnLoad(_quad);
            _mat = new Material(shader);
            // drawn on top of the world, same as the other HUD stuff
            _mat.renderQueue = 5000;
            // the UI shader draws over all geometry regardless of depth
            if (uiDefault)
                _mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            _quad.GetComponent<Renderer>().material = _mat;
            // At 1.5 m in front of the head, a 6 by 6 quad spans the view.
            _quad.transform.localScale = new Vector3(6f, 6f, 1f);
        }
        // Gives distinct keys for each pair as long as the tube enum values stay below 10.
        int key = ((int)_mode * 10) + (int)_tubes;
        if (key != _texKey)
        {
            // The old texture is destroyed before it is replaced so each rebuild does not leave
            // one behind.
            if (_tex != null) Object.Destroy(_tex);
            _tex = BuildTexture(_mode, _tubes);
            _texKey = key;
            _mat!.mainTexture = _tex;
        }
        _quad.SetActive(true);
    }

    private void PlaceOverlay(Transform head)
    {
        if (_quad == null) return;
        _quad.transform.position = head.position + head.forward * 1.5f;
        // Facing along the head's forward with its up, so the overlay stays square to the view.
        _quad.transform.rotation = Quaternion.LookRotation(head.forward, head.up);
    }

    // ---------------------------------------------------------------- texture

    private static Texture2D BuildTexture(NvMode mode, GoggleTubes tube)
    {
        // The radius is in UV units; more tubes get smaller windows so they fit side by side.
        Vector2[] centers; float radius;
        switch (tube)
        {
            case GoggleTubes.One: centers = Tube1; radius = 0.36f; break;
            case GoggleTubes.Two: centers = Tube2; radius = 0.22f; break;
            case GoggleTubes.Four: centers = Tube4; radius = 0.10f; break;
            default: centers = Tube8; radius = 0.095f; break;
        }
        Color tint = mode == NvMode.Green ? Phosphor : ThermalTint;

        Color[] pix = new Color[TexSize * TexSize];
        for (int y = 0; y < TexSize; y++)
        {
            for (int x = 0; x < TexSize; x++)
            {
                // Samples each pixel at its centre, so x = 0 maps to u ≈ 0.001.
                float u = (x + 0.5f) / TexSize;
                float v = (y + 0.5f) / TexSize;
                float d = float.MaxValue;
                for (int i = 0; i < centers.Length; i++)
                {
                    // d is the distance to the nearest tube centre divided by the radius: 0 at a
                    // centre, 1 on a rim. With two tubes, the pixel at (0.5, 0.5) is 0.16 from
                    // (0.34, 0.5), so d ≈ 0.727.
                    float dd = Vector2.Distance(new Vector2(u, v), centers[i]) / radius;
                    if (dd < d) d = dd;
                }
                Color c;
                if (d >= 1f)
                {
                    // Any pixel outside every tube is opaque black.
                    c = RimFill;
                }
                else
                {
                    // a dimmer rim and a fall-off to black at the very edge
                    c = new Color(tint.r, tint.g, tint.b, tint.a + (RimFalloff * d * d));
                    if (d > RimEdge)
                        c = Color.Lerp(c, RimFill, Mathf.InverseLerp(RimEdge, 1f, d));
                }
                pix[(y * TexSize) + x] = c;
            }
        }
        Texture2D t = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
        t.SetPixels(pix);
        // Clamping keeps bilinear filtering from pulling opposite edges together at the border.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.Apply();
        return t;
    }

    // ---------------------------------------------------------------- light

    private void ApplyBrightness(bool on)
    {
        try
        {
            if (on)
            {
                // Only the first call since a reset captures originals; later calls scale from
                // them, so repeated calls never compound the boost.
                if (!_savedAmbient)
                {
                    _origIntensity = RenderSettings.ambientIntensity;
                    _origAmbient = RenderSettings.ambientLight;
                    _savedAmbient = true;
                }
                float s = _brightness / 100f;
                // At 200%, s = 2 and the intensity doubles.
                RenderSettings.ambientIntensity = _origIntensity * s;
                // past 100% also lifts the floor, so indoor/night light gets
                // brighter and not just the atmosphere
                RenderSettings.ambientLight = Color.Lerp(_origAmbient, Color.white,
                    Mathf.Clamp01((_brightness - 100f) / 300f));
            }
            else if (_savedAmbient)
            {
                RenderSettings.ambientIntensity = _origIntensity;
                RenderSettings.ambientLight = _origAmbient;
                _savedAmbient = false;
            }
        }
        catch { }
    }

    private void UpdateLight(Transform head)
    {
        // Created lazily on the first frame night vision is on, and kept across scene loads.
        if (_light == null)
        {
            var go = new GameObject("JaldeMex_NVLight");
            Object.DontDestroyOnLoad(go);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 25f;
            _light.color = new Color(0.7f, 1f, 0.75f);
            _light.shadows = LightShadows.None;
        }
        // Lit only in green mode with the illuminator option on; at 200% brightness the intensity
        // is 2.
        _light.enabled = _illum && _mode == NvMode.Green;
        _light.intensity = _brightness / 100f;
        _light.transform.position = head.position + head.forward * 0.2f;
    }

    // ---------------------------------------------------------------- thermal

    private static bool IsMine(Collider c)
    {
        // Colliders with a RigManager among their parents are skipped, and an exception also
        // counts as not skipped.
        try { return c.GetComponentInParent<RigManager>() != null; }
        catch { return false; }
    }

    private void UpdateHeat(Transform head, float dt)
    {
        // Scans every 0.5 s, while the spheres follow their bodies' centres of mass every frame in
        // between.
        _heatScan -= dt;
        if (_heatScan <= 0f)
        {
            _heatScan = 0.5f;
            ScanHeat(head);
        }
        for (int i = 0; i < _warm.Count; i++)
        {
            // The sphere pool grows as needed and never shrinks; spheres beyond the current count
            // are hidden below.
            if (i >= _blobs.Count) MakeBlob();
            Warm w = _warm[i];
            GameObject b = _blobs[i];
            // A rigidbody destroyed since the scan compares equal to null, and its sphere is
            // hidden.
            if (w.Rb == null)
            {
                b.SetActive(false);
                continue;
            }
            b.SetActive(true);
            b.transform.position = w.Rb.worldCenterOfMass;
            b.transform.localScale = Vector3.one * w.Size;
            _blobMats[i].color = w.Col;
        }
        for (int i = _warm.Count; i < _blobs.Count; i++) _blobs[i].SetActive(false);
    }

    private void ScanHeat(Transform head)
    {
        _warm.Clear();
        Il2CppReferenceArray<Collider> cols = Physics.OverlapSphere(head.position, _heatRange);
        HashSet<int> seen = new();
        // Stops once MaxBlobs sources are found, so colliders later in the overlap result are
        // ignored.
        for (int i = 0; i < cols.Length && _warm.Count < MaxBlobs; i++)
        {
            Collider c = cols[i];
            if (c == null) continue;
            Rigidbody rb = c.attachedRigidbody;
            // A body with several colliders is counted once, through its instance id.
            if (rb == null || !seen.Add(rb.GetInstanceID())) continue;
            if (IsMine(c)) continue;

            string n = rb.name.ToLowerInvariant();
            // normalize separators so names like "HC-Hatchback" read as "hc hatchback"
            Transform root = rb.transform.root;
            string fullRoot = System.Text.RegularExpressions.Regex.Replace(root.name.ToLowerInvariant(), @"[^a-z]+", " ");
            // The first matching rule wins: burning roots beat body part names. Body parts match
            // on the rigidbody's own name, vehicles on the normalized root name.
            if (FireEffects.IsBurning(root.gameObject))
                _warm.Add(new Warm { Rb = rb, Size = 1.6f, Col = new Color(1f, 1f, 0.9f, 0.9f) });
            else if (n.Contains("head"))
                _warm.Add(new Warm { Rb = rb, Size = 0.25f, Col = new Color(1f, 1f, 0.9f, 0.95f) });
            else if (n.Contains("chest") || n.Contains("spine") || n.Contains("torso"))
                _warm.Add(new Warm { Rb = rb, Size = 0.4f, Col = new Color(1f, 0.95f, 0.75f, 0.9f) });
            else if (n.Contains("pelvis"))
                _warm.Add(new Warm { Rb = rb, Size = 0.3f, Col = new Color(1f, 0.6f, 0.2f, 0.85f) });
            // vehicles matched by their root name and heavy enough count as heat sources
            else if (LockOnSystem.VehicleRegex.IsMatch(fullRoot) && rb.mass >= 150f)
                _warm.Add(new Warm { Rb = rb, Size = 1f, Col = new Color(1f, 0.55f, 0.15f, 0.7f) });
        }
    }

    private class Warm { public Rigidbody? Rb; public float Size; public Color Col; }

    /// <summary>
    /// The render queue of 4999 draws spheres just before the 5000 overlay, so they show beneath
    /// its tint.
    /// </summary>
    private void MakeBlob()
    {
        Shader? shader = Shader.Find("UI/Default");
        bool uiDefault = shader != null;
        if (shader == null) shader = FireEffects.GetShader();
        GameObject b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        b.name = "JaldeMex_HeatGlow";
        Collider? col = b.GetComponent<Collider>();
        if (col != null) Object.Destroy(col);
        Object.DontDestroyOnLoad(b);
        Material m = new Material(shader);
        m.renderQueue = 4999;
        if (uiDefault)
            m.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        b.GetComponent<Renderer>().material = m;
        _blobs.Add(b);
        _blobMats.Add(m);
    }

    private void HideHeat()
    {
        foreach (GameObject b in _blobs)
            if (b != null) b.SetActive(false);
    }

    // ---------------------------------------------------------------- lasers

    private void ScanLasers()
    {
        // Rebuilt from scratch each time, so removed guns drop out and new ones are found.
        _lasers.Clear();
        try
        {
            // The whole scene is searched, including inactive child renderers of every gun.
            foreach (Gun g in Object.FindObjectsOfType<Gun>())
            {
                if (g == null) continue;
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (LooksLikeLaser(r)) _lasers.Add(r);
                }
            }
            // laser replacement mods sometimes also draw line renderers
            foreach (LineRenderer lr in Object.FindObjectsOfType<LineRenderer>())
            {
                // The Contains check skips line renderers already found under a gun.
                if (lr != null && LooksLikeLaser(lr) && !_lasers.Contains(lr)) _lasers.Add(lr);
            }
        }
        catch { }
    }

    private static bool LooksLikeLaser(Renderer r)
    {
        string n = r.gameObject.name.ToLowerInvariant();
        // Objects named with this class's prefix are never treated as lasers.
        if (n.StartsWith("jaldemex_")) return false;
        return n.Contains("laser");
    }

    private void UpdateLasers(float dt)
    {
        _laserScan -= dt;
        if (_laserScan <= 0f)
        {
            // The full scene search runs at most every 1.5 s.
            _laserScan = 1.5f;
            ScanLasers();
        }
        foreach (Renderer r in _lasers)
        {
            if (r == null) continue;
            // When on, only renderers this class hid that are still active come back. When off,
            // every enabled laser is hidden and recorded.
            if (_nvOn)
            {
                // only turn back on what we hid ourselves and what is still active
                if (_hiddenByUs.Contains(r) && r.gameObject.activeInHierarchy)
                {
                    r.enabled = true;
                    _hiddenByUs.Remove(r);
                }
            }
            else if (r.enabled)
            {
                r.enabled = false;
                _hiddenByUs.Add(r);
            }
        }
    }

    private void RestoreLasers()
    {
        // Called when IR lasers are switched off and on Dispose; destroyed renderers are skipped.
        foreach (Renderer r in _hiddenByUs)
            if (r != null) r.enabled = true;
        _hiddenByUs.Clear();
    }

    // ---------------------------------------------------------------- notes

    private void Popup(string text, Color color, NotificationType type)
    {
        // Notification failures are ignored so a toggle still completes.
        try
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Night Vision", color),
                Message = new NotificationText(text, color),
                PopupLength = 1.5f,
                ShowTitleOnPopup = true,
                Type = type
            });
        }
        catch { }
    }
}
