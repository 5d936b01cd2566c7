/*
 * Lets the player spawn tear gas canisters, grab them with the grip, throw them and, after a fuse,
 * turn each into a growing gas cloud with puffs and a looping hiss. Update runs once per frame: it
 * edge-detects both grips and moves each canister through held, thrown, burst and removed. While
 * the head is inside a cloud and no mask is on, it raises a 0..1 exposure value, and it plays
 * coughs while exposure is high. LateUpdate draws a haze quad in front of the head whose alpha
 * follows exposure. The sounds are synthesized on first use and cached, and menu settings are read
 * live, so clouds that have already burst also pick up changes.
 */
namespace JaldeMex
{
    public class TearGasSystem
    {
        /// <summary>
        /// Can be null; when it is set and its IsOn is true, exposure decays instead of growing.
        /// </summary>
        private readonly GasMaskSystem _mask;

        // Canisters
        private class Can
        {
            public UnityEngine.GameObject Go;
            public UnityEngine.Rigidbody Rb;
            public bool Held;
            public bool HeldRight;
            public bool Thrown;
            public bool Burst;
            /// <summary>
            /// Counts down only while the canister is thrown, not held and not yet burst.
            /// </summary>
            public float Fuse;
            /// <summary>
            /// Seconds since burst; the canister is removed once this passes _duration.
            /// </summary>
            public float CloudAge;
            public float NextPuff;
            /// <summary>
            /// Seconds since spawn; a canister that was never thrown and is not held is removed
            /// after 60.
            /// </summary>
            public float Age;
            /// <summary>
            /// Materials this canister created; RemoveCan destroys them along with the object.
            /// </summary>
            public readonly System.Collections.Generic.List<UnityEngine.Material> Mats = new();
            /// <summary>
            /// Timestamped hand positions from roughly the last 0.12 s of holding, used to work out
            /// the release velocity.
            /// </summary>
            public readonly System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector3>> Trail = new();
            public UnityEngine.AudioSource Hiss;
        }

        private readonly System.Collections.Generic.List<Can> _cans = new();
        /// <summary>
        /// Grip states from the previous frame, so a press is reported only on the frame the grip
        /// goes down.
        /// </summary>
        private bool _prevGripL, _prevGripR;

        // Settings
        private float _duration = 20f;
        private float _radius = 6f;
        private float _fuse = 1.5f;
        /// <summary>
        /// Percentage applied to the release velocity, where 100 leaves it unchanged.
        /// </summary>
        private int _throwBoost = 100;
        private bool _affectsMe = true;

        // Effect
        private float _exposure;
        /// <summary>
        /// Counts down only while exposure (0..1) is above 0.3; it starts at zero, so the first
        /// cough comes at once.
        /// </summary>
        private float _coughTimer;
        /// <summary>
        /// Created once by EnsureOverlay and kept across scene loads.
        /// </summary>
        private UnityEngine.GameObject _quad;
        private UnityEngine.Material _mat;
        /// <summary>
        /// Built on first use and then reused by every canister.
        /// </summary>
        private UnityEngine.AudioClip _pop, _hiss, _cough;
        private readonly MelonLoader.MelonLogger.Instance _log;
        private static readonly System.Random Rng = new();
        /// <summary>
        /// Uniform float between a and b from the shared Rng.
        /// </summary>
        private static float R(float a, float b) { return a + (float)Rng.NextDouble() * (b - a); }

        public TearGasSystem(MelonLoader.MelonLogger.Instance log, GasMaskSystem mask)
        {
            _log = log;
            _mask = mask;
        }

        // ---------- Menu ----------
        public void BuildMenu(BoneLib.BoneMenu.Page gear)
        {
            var p = gear.CreatePage("Tear Gas", new UnityEngine.Color(0.9f, 0.9f, 0.5f), 0, true);
            p.CreateFunction("Spawn Tear Gas Canister", UnityEngine.Color.green, SpawnCan);
            p.CreateFunction("Remove All Canisters", UnityEngine.Color.red, RemoveAll);
            // Duration and radius are floats but are edited as ints; Update reads them each frame,
            // so a new value also reshapes clouds that already exist.
            p.CreateInt("Gas Lasts (s)", UnityEngine.Color.yellow, (int)_duration, 5, 5, 60, (int v) => _duration = v);
            p.CreateInt("Cloud Radius (m)", UnityEngine.Color.yellow, (int)_radius, 1, 2, 15, (int v) => _radius = v);
            p.CreateFloat("Fuse After Throw (s)", UnityEngine.Color.yellow, _fuse, 0.5f, 0.5f, 5f, (float v) => _fuse = v);
            p.CreateInt("Throw Boost %", UnityEngine.Color.yellow, _throwBoost, 25, 50, 300, (int v) => _throwBoost = v);
            p.CreateBool("Gas Affects Me", UnityEngine.Color.white, _affectsMe, (bool v) => _affectsMe = v);
        }

        // ---------- Canister model ----------
        private UnityEngine.GameObject MakePart(UnityEngine.PrimitiveType type, UnityEngine.Transform parent,
            UnityEngine.Vector3 localPos, UnityEngine.Vector3 localScale, UnityEngine.Color color,
            System.Collections.Generic.List<UnityEngine.Material> mats)
        {
            // Without a shader no part is made and null comes back; callers ignore the result, so
            // the canister can end up invisible but still collidable.
            var shader = FireEffects.GetShader();
            if (shader == null) return null;
            var go = UnityEngine.GameObject.CreatePrimitive(type);
            var col = go.GetComponent<UnityEngine.Collider>();
            // Only the root's sphere collider should take part in physics.
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var m = new UnityEngine.Material(shader);
            m.color = color;
            go.GetComponent<UnityEngine.Renderer>().material = m;
            // Registers the material so RemoveCan can destroy it.
            mats.Add(m);
            return go;
        }

        private void SpawnCan()
        {
            var head = BoneLib.Player.Head;
            if (head == null) return;
            // Max 3 at once
            while (_cans.Count >= 3) RemoveCan(_cans[0]);

            // By default spawns half a metre ahead of and 0.3 m below the head; if the right hand
            // is tracked, it spawns just ahead of that hand instead.
            UnityEngine.Vector3 spawn = head.position + head.forward * 0.5f - head.up * 0.3f;
            if (HandUtil.TryHand(true, out var pos, out _)) spawn = pos + head.forward * 0.15f;

            var c = new Can();
            var root = new UnityEngine.GameObject("JaldeMex_TearGas");
            root.transform.position = spawn;
            c.Go = root;
            c.Rb = root.AddComponent<UnityEngine.Rigidbody>();
            c.Rb.mass = 0.5f;
            // Kinematic so it floats in place until it is grabbed and released.
            c.Rb.isKinematic = true;
            root.AddComponent<UnityEngine.SphereCollider>().radius = 0.06f;

            // Silver body, red band, green-grey nozzle cap
            MakePart(UnityEngine.PrimitiveType.Cylinder, root.transform, UnityEngine.Vector3.zero,
                new UnityEngine.Vector3(0.065f, 0.09f, 0.065f), new UnityEngine.Color(0.55f, 0.58f, 0.55f), c.Mats);
            // Red band near the top of the body, given relative to the root.
            MakePart(UnityEngine.PrimitiveType.Cylinder, root.transform, new UnityEngine.Vector3(0f, 0.04f, 0f),
                new UnityEngine.Vector3(0.068f, 0.015f, 0.068f), new UnityEngine.Color(0.85f, 0.15f, 0.12f), c.Mats);
            // Dark cap sitting above the body.
            MakePart(UnityEngine.PrimitiveType.Cylinder, root.transform, new UnityEngine.Vector3(0f, 0.095f, 0f),
                new UnityEngine.Vector3(0.045f, 0.012f, 0.045f), new UnityEngine.Color(0.15f, 0.15f, 0.15f), c.Mats);

            _cans.Add(c);
            Popup("Canister ready. Grab it with the side trigger", UnityEngine.Color.green, BoneLib.Notifications.NotificationType.Success);
        }

        private void RemoveCan(Can c)
        {
            // Errors from destroying are swallowed, so the canister always leaves the list.
            try
            {
                foreach (var m in c.Mats)
                    if (m != null) UnityEngine.Object.Destroy(m);
                if (c.Go != null) UnityEngine.Object.Destroy(c.Go);
            }
            catch { }
            _cans.Remove(c);
        }

        private void RemoveAll()
        {
            // Goes backwards because RemoveCan shrinks the list.
            for (int i = _cans.Count - 1; i >= 0; i--) RemoveCan(_cans[i]);
            // Clearing exposure hides the haze on the next LateUpdate.
            _exposure = 0f;
            Popup("Canisters removed", UnityEngine.Color.white, BoneLib.Notifications.NotificationType.Information);
        }

        // ---------- Update ----------
        public void Update()
        {
            float dt = UnityEngine.Time.deltaTime;
            bool gripL = HandUtil.GripDown(false), gripR = HandUtil.GripDown(true);
            bool pressL = gripL && !_prevGripL, pressR = gripR && !_prevGripR;
            _prevGripL = gripL; _prevGripR = gripR;

            var head = BoneLib.Player.Head;
            // Set when the head is inside any burst cloud this frame.
            bool inside = false;

            // Backwards, so that removing the current canister does not skip the next one.
            for (int i = _cans.Count - 1; i >= 0; i--)
            {
                var c = _cans[i];
                // Unity's null check also catches objects destroyed from outside, for example by a
                // scene unload; RemoveCan still destroys its materials.
                if (c.Go == null) { RemoveCan(c); continue; }
                c.Age += dt;

                // A canister that has burst can no longer be grabbed.
                if (!c.Burst) HandleGrab(c, gripL, gripR, pressL, pressR);

                if (c.Thrown && !c.Burst && !c.Held)
                {
                    c.Fuse -= dt;
                    if (c.Fuse <= 0f) BurstCan(c);
                }

                // Only idle, unthrown canisters expire this way; held or thrown ones are left
                // alone.
                if (!c.Thrown && !c.Held && c.Age > 60f) { RemoveCan(c); continue; }
                if (!c.Burst) continue;

                c.CloudAge += dt;
                if (c.CloudAge > _duration) { RemoveCan(c); continue; }

                UnityEngine.Vector3 center = c.Go.transform.position;
                // The radius grows linearly over the first 1.5 s: with a 6 m setting, a cloud 0.75
                // s old has r = 3.
                float r = _radius * UnityEngine.Mathf.Clamp01(c.CloudAge / 1.5f);

                // Billowing puffs
                c.NextPuff -= dt;
                if (c.NextPuff <= 0f)
                {
                    // Puffs are emitted every 0.15 s per cloud.
                    c.NextPuff = 0.15f;
                    // Stays at 1 until the last 3 s and then falls to 0: with a 20 s duration at
                    // age 18.5, fade is 0.5.
                    float fade = UnityEngine.Mathf.Clamp01((_duration - c.CloudAge) / 3f);
                    // Random direction tilted upward (y from -0.3 to 0.8), scaled to 10–70% of the
                    // current radius.
                    UnityEngine.Vector3 off = new UnityEngine.Vector3(R(-1f, 1f), R(-0.3f, 0.8f), R(-1f, 1f)).normalized * r * R(0.1f, 0.7f);
                    FireEffects.CloudPuff(center + off, UnityEngine.Mathf.Max(1.2f, _radius * 0.55f),
                        new UnityEngine.Color(0.92f, 0.95f, 0.85f, 0.35f * fade), 3.5f);
                }

                // Compared against the growing r, so being near a fresh burst is not yet inside
                // it.
                if (head != null && (head.position - center).magnitude < r) inside = true;
            }

            bool protectedMe = _mask != null && _mask.IsOn;
            // Exposure rises from 0 to 1 in 2.5 s inside a cloud and falls from 1 to 0 in 4 s
            // outside.
            if (_affectsMe && inside && !protectedMe)
                _exposure = UnityEngine.Mathf.MoveTowards(_exposure, 1f, dt / 2.5f);
            else
                _exposure = UnityEngine.Mathf.MoveTowards(_exposure, 0f, dt / 4f);

            // Coughing while exposed
            if (_exposure > 0.3f && head != null)
            {
                _coughTimer -= dt;
                if (_coughTimer <= 0f)
                {
                    // A random gap of 1.5–2.8 s between coughs.
                    _coughTimer = R(1.5f, 2.8f);
                    // Generate the cough clip lazily on first use
                    if (_cough == null) _cough = MakeCough();
                    try { UnityEngine.AudioSource.PlayClipAtPoint(_cough, head.position, 0.9f); } catch { }
                }
            }
        }

        public void LateUpdate()
        {
            // Low exposure hides the quad and returns before anything is created.
            if (_exposure <= 0.01f)
            {
                if (_quad != null && _quad.activeSelf) _quad.SetActive(false);
                return;
            }
            var head = BoneLib.Player.Head;
            if (head == null) return;
            EnsureOverlay();
            // EnsureOverlay leaves _quad null when no shader can be found.
            if (_quad == null) return;
            _quad.SetActive(true);
            // 1.4 m ahead of the head and facing the same way, so the 6×6 quad fills the view.
            _quad.transform.position = head.position + head.forward * 1.4f;
            _quad.transform.rotation = UnityEngine.Quaternion.LookRotation(head.forward, head.up);
            // Alpha follows exposure, capped at 0.8.
            _mat.color = new UnityEngine.Color(0.92f, 0.95f, 0.88f, _exposure * 0.8f);
        }

        private void EnsureOverlay()
        {
            if (_quad != null) return;
            // Falls back to the shared effect shader if UI/Default is not found.
            var shader = UnityEngine.Shader.Find("UI/Default");
            bool hadUi = shader != null;
            if (shader == null) shader = FireEffects.GetShader();
            if (shader == null) return;
            _quad = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
            _quad.name = "JaldeMex_GasHaze";
            var col = _quad.GetComponent<UnityEngine.Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            UnityEngine.Object.DontDestroyOnLoad(_quad);
            _mat = new UnityEngine.Material(shader);
            _mat.renderQueue = 4995;
            // Only set for the UI shader, so the haze draws over geometry nearer than the quad.
            if (hadUi) _mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            _mat.mainTexture = UnityEngine.Texture2D.whiteTexture;
            _quad.GetComponent<UnityEngine.Renderer>().material = _mat;
            _quad.transform.localScale = new UnityEngine.Vector3(6f, 6f, 1f);
        }

        // ---------- Grab & throw ----------
        private void HandleGrab(Can c, bool gripL, bool gripR, bool pressL, bool pressR)
        {
            // When both hands press near the canister on the same frame, the right hand wins.
            if (!c.Held)
            {
                if (pressR && Near(true, c)) { StartHold(c, true); return; }
                if (pressL && Near(false, c)) { StartHold(c, false); return; }
                return;
            }

            bool gripHeld = c.HeldRight ? gripR : gripL;
            // Losing hand tracking counts as letting go.
            if (!HandUtil.TryHand(c.HeldRight, out var pos, out var rot)) gripHeld = false;

            if (gripHeld)
            {
                c.Go.transform.position = pos;
                c.Go.transform.rotation = rot;
                c.Trail.Enqueue(new System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector3>(UnityEngine.Time.time, pos));
                while (c.Trail.Count > 1 && UnityEngine.Time.time - c.Trail.Peek().Key > 0.12f) c.Trail.Dequeue();
                return;
            }

            // Release -> velocity from recent hand motion x boost
            UnityEngine.Vector3 vel = UnityEngine.Vector3.zero;
            // Velocity is the move from the oldest sample to the last held position over the
            // elapsed time: 0.3 m over 0.1 s gives 3 m/s, and a 150% boost makes it 4.5 m/s.
            if (c.Trail.Count > 0)
            {
                var first = c.Trail.Peek();
                // A floor of 0.03 s stops a very short trail from producing a huge velocity.
                float dtv = UnityEngine.Mathf.Max(0.03f, UnityEngine.Time.time - first.Key);
                vel = (c.Go.transform.position - first.Value) / dtv;
            }
            c.Held = false;
            c.Trail.Clear();
            c.Rb.isKinematic = false;
            c.Rb.velocity = vel * (_throwBoost / 100f);
            c.Thrown = true;
            // The fuse restarts on every release.
            c.Fuse = _fuse;
        }

        private bool Near(bool right, Can c)
        {
            if (!HandUtil.TryHand(right, out var pos, out _)) return false;
            // The hand must be within 0.25 m of the canister's centre.
            return (pos - c.Go.transform.position).magnitude < 0.25f;
        }

        private void StartHold(Can c, bool right)
        {
            c.Held = true;
            c.HeldRight = right;
            // Catching a thrown canister stops its fuse until it is released again.
            c.Thrown = false;
            // Kinematic while held, so physics does not fight the positions set from the hand.
            c.Rb.isKinematic = true;
            c.Trail.Clear();
        }

        // ---------- Burst ----------
        private void BurstCan(Can c)
        {
            c.Burst = true;
            c.CloudAge = 0f;
            // Slows the canister so the cloud stays near where it burst.
            c.Rb.velocity *= 0.3f;
            if (_pop == null) _pop = MakePop();
            try { UnityEngine.AudioSource.PlayClipAtPoint(_pop, c.Go.transform.position, 1f); } catch { }
            try
            {
                if (_hiss == null) _hiss = MakeHiss();
                // The looping hiss lives on the canister and goes away with it.
                c.Hiss = c.Go.AddComponent<UnityEngine.AudioSource>();
                c.Hiss.clip = _hiss;
                c.Hiss.loop = true;
                c.Hiss.spatialBlend = 1f;
                c.Hiss.minDistance = 4f;
                c.Hiss.maxDistance = 60f;
                c.Hiss.volume = 0.7f;
                c.Hiss.Play();
            }
            catch { }
        }

        private static UnityEngine.AudioClip MakePop()
        {
            // 11025 samples at 44100 Hz is 0.25 s; the fixed seed gives the same clip every time
            // it is built.
            int n = 11025;
            var data = new float[n];
            var rng = new System.Random(21);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass that smooths the white noise.
                lp += (white - lp) * 0.3f;
                // Decays by exp(-18t), to about 1% of its level by the end of the clip.
                data[i] = UnityEngine.Mathf.Clamp(lp * 2f * UnityEngine.Mathf.Exp(-t * 18f), -1f, 1f);
            }
            var clip = UnityEngine.AudioClip.Create("pop", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static UnityEngine.AudioClip MakeHiss()
        {
            // 66150 samples is a 1.5 s loop.
            int n = 66150;
            var data = new float[n];
            var rng = new System.Random(8);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (white - lp) * 0.5f;
                // Noise minus its low-passed copy keeps the high frequencies.
                data[i] = (white - lp) * 0.35f;
            }
            var clip = UnityEngine.AudioClip.Create("hiss", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Short cough: filtered noise plus a falling tone
        private static UnityEngine.AudioClip MakeCough()
        {
            // 13230 samples is 0.3 s.
            int n = 13230;
            var data = new float[n];
            var rng = new System.Random(33);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (white - lp) * 0.2f;
                // 10 ms linear attack, then exponential decay.
                float env = UnityEngine.Mathf.Min(1f, t / 0.01f) * UnityEngine.Mathf.Exp(-t * 14f);
                // A falling tone that starts from a 210 factor and drops by 90 per second over the
                // clip.
                float resonance = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * (210f - 90f * t) * t) * 0.4f;
                data[i] = UnityEngine.Mathf.Clamp((lp * 1.5f + resonance) * env, -1f, 1f);
            }
            var clip = UnityEngine.AudioClip.Create("cough", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Notification failures are swallowed so that a menu action never throws.
        /// </summary>
        private void Popup(string text, UnityEngine.Color color, BoneLib.Notifications.NotificationType type)
        {
            try
            {
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                {
                    Title = new BoneLib.Notifications.NotificationText("Tear Gas", color, true),
                    Message = new BoneLib.Notifications.NotificationText(text, color, true),
                    PopupLength = 1.5f,
                    ShowTitleOnPopup = true,
                    Type = type
                });
            }
            catch { }
        }
    }
}
