/*
 * Draws cosmetic fire, smoke and explosion effects from primitive spheres and cubes, and can also
 * push nearby rigidbodies with blast impulses. Public entry points such as Puff, Breach, Explode,
 * StartDistress and Shatter all feed SpawnBlob (fading spheres), StartBurn (tracked burning
 * objects) or the debris list. Update must be called once per frame: it ages blobs, debris and
 * burns, and removes them when done, and the burns spawn new flame and smoke blobs as they tick.
 * All state lives in static lists plus a lazily found shader and lazily built audio clips.
 * ClearAll tears everything down at once.
 */
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace JaldeMex;

/// Cosmetic fire / smoke / explosion visuals. Pure client-side, built from Unity primitives
/// whose shader is borrowed from an existing renderer - NO bundle required.
/// Blobs are capped (fixed max) so a mass ignite cannot allocate unbounded GameObjects / Update cost.
public static class FireEffects
{
    /// <summary>
    /// Checked only when a blob is spawned, so lowering it at runtime removes no existing blobs; it
    /// just blocks new ones until the count falls below the new value.
    /// </summary>
    public static int MaxBlobs = 70;

    /// <summary>
    /// Quick pop of hot smoke at a point (visual only).
    /// </summary>
    public static void Puff(Vector3 pos, Color c)
        => SpawnBlob(pos, c, 0.25f, 1f, R(0.6f, 1f), new Vector3(R(-0.4f, 0.4f), R(0.6f, 1.2f), R(-0.4f, 0.4f)));

    /// <summary>
    /// One animated sphere; Update turns Age/Life into a normalized time t that drives both its
    /// scale and its fade.
    /// </summary>
    private class Blob
    {
        public GameObject Go;
        public Material Mat;
        /// <summary>
        /// S0 and S1 are the start and end uniform scales. Life is floored at 0.1 in SpawnBlob so
        /// Age/Life never divides by zero.
        /// </summary>
        public float Age, Life, S0, S1;
        public Color C;
        public Vector3 Vel;       // base world velocity
        public Vector3 Pos;       // integrated world position (only when not parented)
        public Transform Follow;  // parent for fire flames
        public Vector3 Offset;    // LOCAL offset from the parent (fire) or world offset (explosion)
    }
    /// <summary>
    /// Iterated backwards in Update so RemoveAt during the loop never skips an entry.
    /// </summary>
    private static readonly List<Blob> Blobs = new();

    /// <summary>
    /// Shared, unseeded generator for all visual jitter; the audio builders use their own
    /// fixed-seed generators so the clips come out identical each run.
    /// </summary>
    private static readonly System.Random Rng = new();
    /// <summary>
    /// NextDouble is in [0,1), so the result is in [a,b); e.g. R(0.6f, 1f) gives 0.6 up to just
    /// under 1.
    /// </summary>
    private static float R(float a, float b) => a + (float)Rng.NextDouble() * (b - a);
    /// <summary>
    /// Samples a cube and then normalizes, so directions lean toward the cube's corners rather than
    /// being uniform over the sphere.
    /// </summary>
    private static Vector3 RandDir() => new Vector3(R(-1, 1), R(-1, 1), R(-1, 1)).normalized;

    private static Shader _shader;
    /// <summary>
    /// Makes the search run once only: if no candidate exists, GetShader returns null from then on,
    /// and SpawnBlob and the debris loop in Shatter create nothing.
    /// </summary>
    private static bool _shaderTried;
    public static Shader GetShader()
    {
        if (_shader != null || _shaderTried) return _shader;
        _shaderTried = true;
        // Tried in order, and the first shader Shader.Find returns wins.
        string[] names = { "Sprites/Default", "UI/Default", "Unlit/Color", "Hidden/Internal-Colored" };
        foreach (var n in names)
        {
            var s = Shader.Find(n);
            if (s != null) { _shader = s; break; }
        }
        return _shader;
    }

    // ---------------------------------------------------------------
    // Burning targets - flames + black smoke
    // ---------------------------------------------------------------

    private class Burn
    {
        public GameObject Target;
        public Vector3 LocalCenter;
        /// <summary>
        /// Extent scales the light height, flame and smoke spread, and blob sizes. NextFlame and
        /// NextSmoke start at 0, so the first Update after a burn starts spawns both at once.
        /// </summary>
        public float Extent, Remaining, NextFlame, NextSmoke;
        public GameObject LightGo;
        public Light Light;
        public AudioSource AlarmSrc;
        public bool Shatter;
        /// <summary>
        /// Update counts this down only while it is positive, so the blast fires exactly once, on
        /// the frame it crosses zero; -1 means no blast is pending.
        /// </summary>
        public float ExplodeIn = -1f;   // >0 until it blasts
        /// <summary>
        /// Divisor for the flicker ramp in Update, set equal to the full fuse by StartDistress.
        /// </summary>
        public float TotalFuse = 1f;
    }
    /// <summary>
    /// StartBurn reuses an existing entry for the same target, so each target has at most one burn.
    /// </summary>
    private static readonly List<Burn> Burns = new();
    public static bool IsBurning(GameObject target)
    {
        foreach (var b in Burns) if (b.Target == target) return true;
        return false;
    }

    /// <summary>A "danger" build-up: something is burning with a flashing alarm for explodeAfter
    /// seconds, then it blasts (and shatters if armed).</summary>
    public static void StartDistress(GameObject target, float explodeAfter, float burnAfter,
        bool alarm, bool shatter = true)
    {
        if (target == null) return;
        // A fuse of at least 0.5 s. With explodeAfter 3 and burnAfter 10, the burn gets 13 s: it
        // blasts at 3 s and burns on for about 10 s more.
        float fuse = Mathf.Max(0.5f, explodeAfter);
        // On an already-burning target this returns the existing entry, so the fuse and shatter
        // flag below re-arm that burn.
        var b = StartBurn(target, fuse + burnAfter);
        b.ExplodeIn = fuse;
        b.TotalFuse = b.ExplodeIn;
        b.Shatter = shatter;
        // Initial orange flash at the burn center, which StartBurn derived from the target's
        // colliders.
        SpawnBlob(target.transform.TransformPoint(b.LocalCenter),
            new Color(1f, 0.55f, 0.1f, 0.9f), 0.5f, 2f, 0.6f, Vector3.up * 2f);
        // The alarm lives on the burn's light object, which StartBurn always creates, so EndBurn
        // destroying that object also silences the alarm.
        if (alarm && b.LightGo != null)
        {
            try
            {
                // Built once and shared by every alarm.
                if (_alarm == null) _alarm = MakeAlarm();
                // A burn that already has an alarm reuses it, so only one ever blares.
                var src = b.AlarmSrc != null ? b.AlarmSrc : b.LightGo.AddComponent<AudioSource>();
                // Fully 3D and looping; Update stops it when the fuse runs out.
                src.clip = _alarm; src.loop = true; src.spatialBlend = 1f;
                src.minDistance = 8f; src.maxDistance = 150f; src.volume = 0.9f;
                src.Play();
                b.AlarmSrc = src;
            }
            catch { }
        }
    }

    public static void Explode(Vector3 pos, GameObject target, float burnSeconds, bool shatter = false)
    {
        // bigger, louder blast right away - then the thing burns on
        Blast(pos);
        // Shatter spawns debris and then deactivates the target.
        if (shatter && target != null) Shatter(target, pos);
        if (target != null) StartBurn(target, burnSeconds);
    }

    /// <summary>Small breaching charge: compact fireball + smoke, shockwave, and a push on the
    /// body it was stuck to (unless that body belongs to a player rig).</summary>
    public static void Breach(Vector3 pos, Vector3 pushDir, Rigidbody stuckTo, float radius, float force, float doorForce)
    {
        // Three concentric spheres grow in place: a dim red outer shell, an orange middle and a
        // pale hot core.
        SpawnBlob(pos, new Color(0.9f, 0.25f, 0.05f, 0.55f), 0.6f, 4.5f, 0.6f, Vector3.zero);
        SpawnBlob(pos, new Color(1f, 0.6f, 0.1f, 0.9f), 0.4f, 3.2f, 0.5f, Vector3.zero);
        SpawnBlob(pos, new Color(1f, 0.95f, 0.6f, 0.95f), 0.25f, 2f, 0.35f, Vector3.zero);
        // Five smoke puffs start within 0.5 units and drift mostly upward.
        for (int i = 0; i < 5; i++)
            SpawnBlob(pos + RandDir() * 0.5f, new Color(0.15f, 0.15f, 0.15f, 0.65f), 0.4f, 2f,
                R(1.2f, 2f), new Vector3(R(-1.5f, 1.5f), R(1f, 3f), R(-1.5f, 1.5f)));
        // The shockwave already pushes every non-rig body in radius, which can include stuckTo;
        // the push below adds a directed impulse on top of it.
        Shockwave(pos, radius, force);
        try
        {
            bool onRig = false;
            if (stuckTo != null)
            {
                // An exception in the lookup leaves onRig false, so the body is still pushed.
                try { onRig = stuckTo.GetComponentInParent<RigManager>() != null; } catch { }
            }
            // A doorForce of zero or less turns the directed push off.
            if (stuckTo != null && !onRig && doorForce > 0f)
                stuckTo.AddForceAtPosition(pushDir.normalized * doorForce, pos, ForceMode.Impulse);
        }
        catch { }
        // The boom clip is built once and shared with Blast.
        if (_boom == null) _boom = MakeBoom();
        try { AudioSource.PlayClipAtPoint(_boom, pos, 1f); } catch { }
    }

    /// <summary>
    /// Fixed-size explosion used by Explode and by a distress burn's fuse: 14-unit radius shockwave
    /// with force 600.
    /// </summary>
    private static void Blast(Vector3 pos)
    {
        // fireball: orange core + dark smoke ball + flame spray + shockwave + sound - everything in one spot
        SpawnBlob(pos, new Color(0.9f, 0.2f, 0.05f, 0.55f), 2f, 13f, 0.9f, Vector3.zero);
        SpawnBlob(pos, new Color(1f, 0.55f, 0.1f, 0.9f), 1f, 9f, 0.7f, Vector3.zero);
        SpawnBlob(pos, new Color(1f, 0.92f, 0.5f, 0.95f), 0.5f, 5f, 0.5f, Vector3.zero);
        // Ten dark smoke balls start within 1.5 units and rise 3–8 units/s with sideways scatter.
        for (int i = 0; i < 10; i++)
            SpawnBlob(pos + RandDir() * 1.5f, new Color(0.12f, 0.12f, 0.12f, 0.7f), 1f, 4.5f,
                R(2f, 3.5f), new Vector3(R(-3, 3), R(3, 8), R(-3, 3)));
        Shockwave(pos, 14f, 600f);
        if (_boom == null) _boom = MakeBoom();
        try { AudioSource.PlayClipAtPoint(_boom, pos, 1f); } catch { }
    }

    /// <summary>Tiny sustained smoke tuft for bullet impacts.</summary>
    public static void CloudPuff(Vector3 pos, float size, Color c, float life)
        => SpawnBlob(pos, c, size * 0.4f, size, life, new Vector3(R(-0.3f, 0.3f), R(0.2f, 0.5f), R(-0.3f, 0.3f)));

    /// <summary>Debris count is capped, fade frees the mesh copies, and the count is global so
    /// a mass event can never pile up primitives.</summary>
    public static int DebrisCount = 100;
    /// <summary>
    /// Global cap across all shatters. With the defaults, two quick shatters spawn 100 pieces each,
    /// and a third spawns none until earlier pieces expire.
    /// </summary>
    public static int MaxDebris = 200;
    /// <summary>
    /// Scale keeps the original size so the final shrink in Update can scale down from it.
    /// </summary>
    private class Piece { public GameObject Go; public Material Mat; public float Age, Life; public Vector3 Scale; }
    private static readonly List<Piece> Pieces = new();

    public static void Shatter(GameObject target, Vector3 center)
    {
        if (target == null) return;
        // With no shader, both the debris loop and the spark blobs produce nothing, but the target
        // is still deactivated.
        var shader = GetShader();

        // Gather bounds + dominant colors from every renderer on the target (skip LineRenderer:
        // its "material" property returns null and would NRE the whole shatter).
        var colors = new List<Color>();
        Bounds b = default; bool any = false;
        try
        {
            foreach (var rend in target.GetComponentsInChildren<Renderer>())
            {
                // TryCast is the interop type test; a non-null result means a LineRenderer, which
                // is skipped.
                if (rend == null || rend.TryCast<LineRenderer>() != null) continue;
                if (!any) { b = rend.bounds; any = true; } else b.Encapsulate(rend.bounds);
                // Up to 8 colors are sampled, and duplicates are kept, so a color used by many
                // renderers is picked more often below.
                if (colors.Count < 8)
                {
                    try
                    {
                        var mat = rend.sharedMaterial;
                        if (mat != null && mat.HasProperty("_Color")) colors.Add(mat.color);
                    }
                    catch { }
                }
            }
        }
        catch { }
        // With no usable renderer, debris fills a 3-unit cube around the blast center.
        if (!any) b = new Bounds(center, Vector3.one * 3f);
        if (colors.Count == 0) colors.Add(new Color(0.35f, 0.35f, 0.35f));

        // Debris pieces: tumbling dark chunks (static shader, real rigidbodies)
        {
            // Takes the smaller of DebrisCount and the room left under MaxDebris; e.g. 170 live
            // pieces leave room for 30. Max(0, …) keeps this from going negative if the cap was
            // lowered below the live count.
            int pieces = Mathf.Min(DebrisCount, Mathf.Max(0, MaxDebris - Pieces.Count));
            for (int i = 0; i < pieces && shader != null; i++)
            {
                // Random point inside the target's world-space bounding box.
                var p = b.center + new Vector3(
                    R(-b.extents.x, b.extents.x),
                    R(-b.extents.y, b.extents.y),
                    R(-b.extents.z, b.extents.z));
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "JaldeMex_Debris";
                go.transform.position = p;
                go.transform.rotation = UnityEngine.Random.rotation;
                float s = R(0.06f, 0.3f);
                // Base size s is 0.06–0.3, with x and z stretched 0.5–1.5× and y squashed 0.3–1×,
                // which gives flattish chunks.
                var scale = new Vector3(s * R(0.5f, 1.5f), s * R(0.3f, 1f), s * R(0.5f, 1.5f));
                go.transform.localScale = scale;
                // Multiplying darkens the sampled color to 25–80% but scales alpha too, hence the
                // reset to opaque.
                var col = colors[Rng.Next(colors.Count)] * R(0.25f, 0.8f);
                col.a = 1f;
                var mat = new Material(shader); mat.color = col;
                var mr = go.GetComponent<Renderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Each piece gets its own material, which ClearAll and Update destroy explicitly
                // together with the cube.
                mr.material = mat;
                var rb = go.AddComponent<Rigidbody>();
                // Mass grows with size squared: s = 0.06 gives 0.072 and s = 0.3 gives 1.8.
                rb.mass = Mathf.Max(0.05f, s * s * 20f);
                var outDir = p - center;
                // A piece spawned almost on the blast center has no usable outward direction, so
                // it gets a random one.
                if (outDir.sqrMagnitude < 0.01f) outDir = RandDir();
                outDir.Normalize();
                // Outward speed of 4–18 plus an extra upward kick of 2–9.
                rb.velocity = outDir * R(4f, 18f) + Vector3.up * R(2f, 9f);
                rb.angularVelocity = RandDir() * R(2f, 12f);
                // Lives 6–10 s, shrinking away in its last second.
                Pieces.Add(new Piece { Go = go, Mat = mat, Life = R(6f, 10f), Scale = scale });
            }
        }

        // fiery splash at the blast core
        for (int i = 0; i < 25; i++)
            SpawnBlob(center + RandDir() * b.extents.magnitude * 0.4f,
                Rng.Next(2) == 0 ? new Color(1f, 0.6f, 0.1f, 0.95f) : new Color(1f, 0.9f, 0.4f, 0.95f),
                0.15f, 0.02f, R(0.6f, 1.4f), RandDir() * R(6f, 16f));

        // Deactivated rather than destroyed, after its bounds and colors were read.
        try { target.SetActive(false); } catch { }
    }

    /// <summary>Removes every live blob, burn and debris piece.</summary>
    public static void ClearAll()
    {
        foreach (var b in Blobs) Kill(b);
        Blobs.Clear();
        // EndBurn destroys the light object, and with it the crackle and alarm sources attached to
        // it.
        foreach (var b in Burns) EndBurn(b);
        Burns.Clear();
        foreach (var pc in Pieces)
        {
            try
            {
                if (pc.Mat != null) UnityEngine.Object.Destroy(pc.Mat);
                if (pc.Go != null) UnityEngine.Object.Destroy(pc.Go);
            }
            catch { }
        }
        Pieces.Clear();
    }

    /// <summary>Advance smoke / fire animation. Call every frame.</summary>
    public static void Update(float dt)
    {
        // debris chunks: shrink away during their last second, then get removed
        for (int i = Pieces.Count - 1; i >= 0; i--)
        {
            var pc = Pieces[i];
            // Unity reports a destroyed object as null, so pieces destroyed elsewhere are dropped
            // here.
            if (pc.Go == null) { Pieces.RemoveAt(i); continue; }
            pc.Age += dt;
            // In the final second the scale shrinks linearly: with 0.5 s left, the piece is half
            // its original size.
            float left = pc.Life - pc.Age;
            if (left <= 0f)
            {
                try { if (pc.Mat != null) UnityEngine.Object.Destroy(pc.Mat); UnityEngine.Object.Destroy(pc.Go); } catch { }
                Pieces.RemoveAt(i);
            }
            else if (left < 1f)
            {
                pc.Go.transform.localScale = pc.Scale * left; // vanish without a pop
            }
        }

        // smoke / flame blobs
        for (int i = Blobs.Count - 1; i >= 0; i--)
        {
            var b = Blobs[i];
            // Drops blobs whose sphere was destroyed elsewhere.
            if (b.Go == null) { Blobs.RemoveAt(i); continue; }
            b.Age += dt;
            // Normalized age in [0,1); reaching 1 kills the blob.
            float t = b.Age / b.Life;
            if (t >= 1f)
            {
                Kill(b);
                Blobs.RemoveAt(i);
                continue;
            }
            Vector3 pos;
            // Recomputed from the anchor every frame, so the flame tracks a moving or rotating
            // target; the rise is Vel·Age measured from that anchor rather than being accumulated.
            if (b.Follow != null) pos = b.Follow.TransformPoint(b.Offset) + b.Vel * b.Age; // fire follows the thing
            else { b.Pos += b.Vel * dt; pos = b.Pos; }                                      // explosions are their own space
            b.Pos = pos;
            b.Go.transform.position = pos;
            // Interpolating by sqrt(t) front-loads the growth: at a quarter of its life a blob is
            // already halfway from S0 to S1.
            b.Go.transform.localScale = Vector3.one * Mathf.Lerp(b.S0, b.S1, Mathf.Sqrt(t));
            // Alpha falls linearly from the base alpha to 0 over the blob's life.
            b.Mat.color = new Color(b.C.r, b.C.g, b.C.b, b.C.a * (1f - t));
        }

        // burning things
        for (int i = Burns.Count - 1; i >= 0; i--)
        {
            var b = Burns[i];
            // Decremented before the check, so a burn ends on the frame its time reaches zero.
            b.Remaining -= dt;
            // Only a destroyed target counts as null; a deactivated target keeps its burn running
            // until Remaining expires.
            if (b.Target == null || b.Remaining <= 0f)
            {
                EndBurn(b);
                Burns.RemoveAt(i);
                continue;
            }
            var tr = b.Target.transform;
            var center = tr.TransformPoint(b.LocalCenter);
            // Stays at 1 until the last 4 s, then falls linearly: with 2 s left, fade is 0.5.
            float fade = Mathf.Clamp01(b.Remaining / 4f); // dims near the end
            // alarm -> the whole thing flash-flickers harder as the blast nears
            float flicker = 1f;
            if (b.ExplodeIn > 0f)
            {
                b.ExplodeIn -= dt;
                // Ramps from 1 to 2.5 across the fuse; halfway through, it is 1.75.
                flicker = 1f + 1.5f * Mathf.Clamp01(1f - b.ExplodeIn / b.TotalFuse);
                if (b.ExplodeIn <= 0f) // >>> BOOM <<<
                {
                    // Blasts at the burn's current world center. The burn keeps going afterwards
                    // for whatever Remaining is left.
                    Blast(center);
                    if (b.Shatter) Shatter(b.Target, center);
                    if (b.AlarmSrc != null) { try { b.AlarmSrc.Stop(); } catch { } }
                }
            }
            if (b.LightGo != null)
            {
                b.LightGo.transform.position = center + Vector3.up * b.Extent;
                // Re-rolled every frame for a flicker, and dimmed to as little as 20% as fade
                // drops.
                b.Light.intensity = R(2f, 4.5f) * (0.2f + 0.8f * fade);
            }
            b.NextFlame -= dt;
            if (b.NextFlame <= 0f)
            {
                // The base interval of 0.08–0.16 s is divided by fade (floored at 0.3) times
                // flicker. Near detonation it is 0.032–0.064 s; in the last moments of a burn it
                // can reach about 0.53 s.
                b.NextFlame = R(0.08f, 0.16f) / (Mathf.Max(0.3f, fade) * flicker);
                // The offset is stored in the target's local space, so the follow logic in the
                // blob loop keeps the flame glued to the target.
                var local = tr.InverseTransformPoint(center + RandDir() * b.Extent * 0.7f);
                var col = Rng.Next(2) == 0
                    ? new Color(1f, 0.45f, 0.05f, 0.85f)
                    : new Color(1f, 0.8f, 0.2f, 0.85f);
                // Flames shrink from 45% to 10% of Extent as they rise, which gives a tapering
                // tongue.
                SpawnBlob(center, col, b.Extent * 0.45f, b.Extent * 0.1f, R(0.5f, 0.9f),
                    Vector3.up * R(2f, 4f), tr, local);
            }
            b.NextSmoke -= dt;
            if (b.NextSmoke <= 0f)
            {
                // The smoke rate ignores fade and flicker.
                b.NextSmoke = R(0.2f, 0.35f);
                var local = tr.InverseTransformPoint(center + RandDir() * b.Extent * 0.5f);
                // Smoke grows from 0.4 to 1.3 times Extent over 2–3.2 s.
                SpawnBlob(center, new Color(0.12f, 0.12f, 0.12f, 0.65f), b.Extent * 0.4f,
                    b.Extent * 1.3f, R(2f, 3.2f), Vector3.up * R(3f, 5f), tr, local);
            }
        }
    }

    private static Blob SpawnBlob(Vector3 pos, Color c, float s0, float s1, float life, Vector3 vel,
        Transform follow = null, Vector3 offset = default)
    {
        // Callers treat a null return as nothing spawned.
        if (Blobs.Count >= MaxBlobs) return null; // fixed cap: extra blobs are skipped during mass events
        var shader = GetShader();
        if (shader == null) return null;
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var col = go.GetComponent<Collider>();
        // The collider is removed so blobs do not block physics queries or collide with bodies.
        if (col != null) UnityEngine.Object.Destroy(col);
        go.transform.position = pos;
        go.transform.localScale = Vector3.one * s0;
        var rend = go.GetComponent<Renderer>();
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Each blob gets its own material so its alpha can fade on its own; Kill destroys the
        // material with the sphere.
        var m = new Material(shader);
        // Placed in the transparent part of the render queue, so blobs draw after opaque geometry.
        m.renderQueue = 3500;
        m.color = c;
        rend.material = m;
        var blob = new Blob
        {
            Go = go, Mat = m, Life = Mathf.Max(0.1f, life),
            S0 = s0, S1 = s1, C = c, Vel = vel, Pos = pos,
            Follow = follow, Offset = offset
        };
        Blobs.Add(blob);
        return blob;
    }

    /// <summary>
    /// The per-blob material is destroyed explicitly alongside its GameObject.
    /// </summary>
    private static void Kill(Blob b)
    {
        try
        {
            if (b.Mat != null) UnityEngine.Object.Destroy(b.Mat);
            if (b.Go != null) UnityEngine.Object.Destroy(b.Go);
        }
        catch { }
    }

    /// <summary>Skip pushing player rigs - keeps the blast from launching players.</summary>
    private static bool IsMine(Collider c)
    {
        try { return c.GetComponentInParent<RigManager>() != null; }
        catch { return false; }
    }

    private static void Shockwave(Vector3 pos, float radius, float force)
    {
        try
        {
            // Queries every layer within the radius.
            var cols = Physics.OverlapSphere(pos, radius);
            // Instance IDs de-duplicate bodies, so a rigidbody with several colliders gets a
            // single impulse.
            var hit = new HashSet<int>();
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c == null) continue;
                var rb = c.attachedRigidbody;
                if (rb == null || !hit.Add(rb.GetInstanceID())) continue;
                if (IsMine(c)) continue;
                // The 0.8 upwards modifier shifts the apparent blast origin down, which adds lift
                // to the push.
                rb.AddExplosionForce(force, pos, radius, 0.8f, ForceMode.Impulse);
            }
        }
        catch { }
    }

    private static Burn StartBurn(GameObject target, float seconds)
    {
        foreach (var b in Burns)
        {
            if (b.Target == target)
            {
                // Only ever extends a burn: with 5 s left and a request for 3 s, it keeps 5 s.
                b.Remaining = Mathf.Max(b.Remaining, seconds);
                return b;
            }
        }
        // Defaults used when the target has no solid colliders: its pivot and an extent of 1.5.
        var center = target.transform.position;
        float extent = 1.5f;
        try
        {
            Bounds bounds = default;
            bool any = false;
            foreach (var c in target.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                if (!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds);
            }
            if (any)
            {
                center = bounds.center;
                // Half the bounds' half-diagonal, clamped to 0.8–8; a 2×2×2 box gives √3·0.5 ≈
                // 0.87.
                extent = Mathf.Clamp(bounds.extents.magnitude * 0.5f, 0.8f, 8f);
            }
        }
        catch { }

        var burn = new Burn
        {
            Target = target,
            LocalCenter = target.transform.InverseTransformPoint(center),
            Extent = extent,
            Remaining = seconds
        };
        // Left unparented; Update moves it above the burn center each frame.
        var lgo = new GameObject("JaldeMex_BurnLight");
        var light = lgo.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 25f;
        light.color = new Color(1f, 0.55f, 0.15f);
        light.intensity = 6f;
        light.shadows = LightShadows.None;
        burn.LightGo = lgo;
        burn.Light = light;
        try // fire crackle loop (generated clip)
        {
            if (_crackle == null) _crackle = MakeCrackle();
            var src = lgo.AddComponent<AudioSource>();
            src.clip = _crackle;
            src.loop = true;
            src.spatialBlend = 1f; // 3D - falls off with distance
            src.minDistance = 5f;
            src.maxDistance = 90f;
            src.volume = 0.6f;
            src.Play();
        }
        catch { }
        // Added last, after the light and audio are set up.
        Burns.Add(burn);
        return burn;
    }

    private static void EndBurn(Burn b)
    {
        // Destroying the light object also removes its audio sources.
        try { if (b.LightGo != null) UnityEngine.Object.Destroy(b.LightGo); } catch { }
    }

    /// <summary>
    /// Each clip is built on first use and kept for the rest of the session.
    /// </summary>
    private static AudioClip _boom, _crackle, _alarm;

    private static AudioClip MakeBoom()
    {
        // low rumble thump + noisy crack, decaying (1.4s @ 44.1k)
        int rate = 44100, n = 61740;
        var data = new float[n];
        // A fixed seed makes the noise, and so the clip, the same every time.
        var rnd = new System.Random(3);
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float noise = (float)(rnd.NextDouble() * 2 - 1);
            // One-pole lowpass: each sample moves 8% toward the new noise value, which leaves a
            // low rumble.
            lp += (noise - lp) * 0.08f;             // lowpass -> rumble body
            // Exponential decay times a linear attack over 132.3 samples, about 3 ms at 44.1 kHz,
            // so the clip starts without a click.
            float env = Mathf.Exp(-t * 3.2f) * Mathf.Min(1f, i / 132.3f);
            // The phase term (55 − 20t)·t makes the pitch fall from 55 Hz as the clip plays.
            float body = Mathf.Sin(2f * Mathf.PI * (55f - 20f * t) * t) * Mathf.Exp(-t * 4f);
            data[i] = Mathf.Clamp((lp * 3f + body) * env * 1.2f, -1f, 1f);
        }
        var clip = AudioClip.Create("boom", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static AudioClip MakeAlarm()
    {
        // classic plant klaxon: 1.2s two-tone horn that re-triggers while the alarm burns
        int rate = 44100, n = (int)(rate * 1.2f);
        var data = new float[n];
        float ph = 0f;
        for (int i = 0; i < n; i++)
        {
            // Switches between 850 Hz and 1100 Hz every 0.3 s, so the 1.2 s clip holds two full
            // two-tone cycles.
            float f = (i / (float)rate) % 0.6f < 0.3f ? 850f : 1100f;
            // The phase is accumulated rather than computed from time, so switching tones causes
            // no jump in the waveform.
            ph += 2f * Mathf.PI * f / rate;
            data[i] = Mathf.Sin(ph) * 0.45f;
        }
        var clip = AudioClip.Create("alarm", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static AudioClip MakeCrackle()
    {
        // 2s of sparse crackle pops, seamless loop
        int rate = 44100, n = rate * 2;
        var data = new float[n];
        var rnd = new System.Random(11);
        for (int p = 0; p < 90; p++)
        {
            // Start positions stay below n − 400, so each 300-sample pop fits inside the buffer.
            int at = rnd.Next(n - 400);
            float amp = 0.15f + (float)rnd.NextDouble() * 0.5f;
            for (int i = 0; i < 300; i++)
                data[at + i] += (float)(rnd.NextDouble() * 2 - 1) * amp * (1f - i / 300f);
        }
        for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
        var clip = AudioClip.Create("crackle", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
