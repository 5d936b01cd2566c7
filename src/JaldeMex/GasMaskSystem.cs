/*
 * Builds a gas-mask overlay, which is a code-generated textured quad held in front of the player's
 * head, plus an optional looping procedural breathing sound, all driven from a BoneMenu page.
 * BuildMenu wires the toggles to SetOn and to the sound and volume fields. SetOn shows or hides
 * the quad through EnsureOverlay and then calls UpdateAudio, which starts or stops the shared
 * AudioSource. The host must call LateUpdate every frame to reposition the quad. The quad,
 * texture, audio object and clip are each created on first need and reused on later toggles.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using Color = UnityEngine.Color;

namespace JaldeMex
{
    // Gas mask: a face-mask with 2 oval lenses (dark rim over translucent
    // glass), generated in code. Toggled from the menu and held in front of
    // the head. Includes breathing sound (on/off + volume).
    public class GasMaskSystem
    {
        /// <summary>
        /// Tracks the menu state even when no overlay could be built, which is why LateUpdate also
        /// checks _quad.
        /// </summary>
        private bool _on;
        private GameObject _quad;
        private Material _mat;
        private Texture2D _tex;
        private GameObject _audioGo;
        private AudioSource _src;
        private AudioClip _breath;

        public bool IsOn => _on;

        private readonly MelonLogger.Instance _log;

        public GasMaskSystem(MelonLogger.Instance log)
        {
            _log = log;
        }

        /// <summary>
        /// These defaults become the initial values of the menu controls when BuildMenu runs.
        /// </summary>
        private bool _sound = true;
        private float _volume = 0.35f;

        public void BuildMenu(Page gear)
        {
            var page = gear.CreatePage("Gas Mask", Color.gray, 0, true);
            page.CreateBool("Gas Mask ON / OFF", Color.green, _on, v => SetOn(v));
            page.CreateBool("Breathing Sound", Color.white, _sound, v => { _sound = v; if (_on) UpdateAudio(); });
            // The 0–100 slider moves in steps of 5 and maps to 0–1, so 35 becomes 0.35. It applies
            // at once if the source exists; otherwise UpdateAudio picks it up later.
            page.CreateInt("Breathing Volume %", Color.yellow, (int)(_volume * 100f), 5, 0, 100, v => { _volume = v / 100f; if (_src != null) _src.volume = _volume; });
        }

        private void SetOn(bool on)
        {
            _on = on;
            // Turning off only deactivates the quad, so the next turn-on reuses it without
            // rebuilding the texture.
            if (on) EnsureOverlay(); else if (_quad != null) _quad.SetActive(false);
            UpdateAudio();
            Popup(on ? "Gas mask ON" : "Gas mask OFF", on ? Color.green : Color.red,
                on ? NotificationType.Success : NotificationType.Warning);
        }

        // Keep the mask floating in front of the camera every frame.
        public void LateUpdate()
        {
            if (!_on || _quad == null) return;
            var head = Player.Head;
            if (head == null) return;
            // The quad sits 1.5 units ahead of the head, and its 6×6 scale lets it fill the view
            // at that distance.
            _quad.transform.position = head.position + head.forward * 1.5f;
            // Matching the head's forward and up keeps the quad square to the view and rolling
            // with the head. The Quad primitive's visible side faces its −Z, which here points
            // back at the eyes.
            _quad.transform.rotation = Quaternion.LookRotation(head.forward, head.up);
        }

        private void EnsureOverlay()
        {
            // If the overlay already exists (possibly hidden), just re-show it.
            if (_quad == null)
            {
                // Shader: prefer "UI/Default"; fall back to the FireEffects shader.
                var shader = Shader.Find("UI/Default");
                // Only the UI shader gets the ZTest override below.
                bool isUi = shader != null;
                if (shader == null)
                {
                    shader = FireEffects.GetShader();
                }
                if (shader == null)
                {
                    _log.Warning("No shader available for the gas mask on this device.");
                    // Leaves _quad null, so the mask stays logically on but invisible, and a later
                    // SetOn(true) tries again.
                    return;
                }

                _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _quad.name = "JaldeMex_GasMask";
                var col = _quad.GetComponent<Collider>();
                // Removing the collider keeps the floating quad out of physics.
                if (col != null) Object.Destroy(col);
                Object.DontDestroyOnLoad(_quad);

                _mat = new Material(shader);
                // A queue this high draws the quad after almost everything else.
                _mat.renderQueue = 4990;
                // ZTest Always makes the mask draw even over geometry closer than 1.5 units.
                if (isUi) _mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                _quad.GetComponent<Renderer>().material = _mat;
                _quad.transform.localScale = new Vector3(6f, 6f, 1f);

                _tex = BuildTexture();
                _mat.mainTexture = _tex;
            }
            _quad.SetActive(true);
        }

        // Mask texture: a dark border with two oval lenses inside it
        // (dark rim, translucent glass).
        private static Texture2D BuildTexture()
        {
            // Lens centres.
            var cl = new[] { new Vector2(0.29f, 0.52f), new Vector2(0.71f, 0.52f) };
            Color rim = new Color(0.02f, 0.02f, 0.02f, 1f);        // dark gray (black-ish)
            Color glass = new(0.78f, 0.88f, 0.8f, 0.10f);          // translucent light
            Color[] px = new Color[512 * 512];

            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    // Samples at pixel centres, so x=0 maps to u≈0.001 and x=511 to u≈0.999.
                    float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;

                    // Distance to the nearest lens (normalized to the radius)
                    float dL = Mathf.Min(
                        Vector2.Distance(new Vector2(u, v), cl[0]),
                        Vector2.Distance(new Vector2(u, v), cl[1])) / 0.255f;

                    // Nose piece (bottom centre)
                    float dx = (u - 0.5f) / 0.17f, dy = (v - 0.07f) / 0.14f;
                    // An ellipse centred at (0.5, 0.07) with half-axes 0.17 and 0.14, painted
                    // solid like the body.
                    bool nose = dx * dx + dy * dy < 1f;

                    Color c;
                    if (dL >= 1f || nose)
                        c = rim; // solid mask body
                    else
                    {
                        // Glass: more opaque toward the lens edge
                        c = new Color(glass.r, glass.g, glass.b, glass.a + 0.30f * dL * dL * dL);
                        // Alpha rises from 0.10 at the lens centre to about 0.32 at dL=0.9. Past
                        // 0.93 the colour fades into the rim, half-way at dL≈0.965.
                        if (dL > 0.93f)
                            c = Color.Lerp(c, rim, Mathf.InverseLerp(0.93f, 1f, dL));
                    }
                    // Row-major from the bottom row, the order SetPixels expects.
                    px[y * 512 + x] = c;
                }
            }
            var t = new Texture2D(512, 512, TextureFormat.RGBA32, false);
            t.SetPixels(px);
            // Clamp stops bilinear filtering from blending in colours from the opposite edge.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Apply uploads the pixel array to the GPU; without it the texture stays unchanged.
            t.Apply();
            return t;
        }

        // --- Breathing sound (4s loop: inhale-exhale) ---
        private void UpdateAudio()
        {
            // Any failure is swallowed so the menu callback never throws.
            try
            {
                if (_on && _sound)
                {
                    if (_audioGo == null)
                    {
                        _audioGo = new GameObject("JaldeMex_GasMaskAudio");
                        Object.DontDestroyOnLoad(_audioGo);
                        _src = _audioGo.AddComponent<AudioSource>();
                        _src.spatialBlend = 0f; // 2D, no matter how far the player is
                        _src.loop = true;
                        _src.playOnAwake = false;
                    }
                    if (_breath == null) _breath = MakeBreath();
                    _src.clip = _breath;
                    _src.volume = _volume;
                    // Skipping Play while already playing keeps the loop from restarting on each
                    // toggle.
                    if (!_src.isPlaying) _src.Play();
                }
                else if (_src != null && _src.isPlaying)
                {
                    _src.Stop();
                }
            }
            catch { }
        }

        // Procedural breath: "whoosh" filtered noise inside the slots
        // inhale~0-1.5s, exhale~2-3.6s (4s with silence), seamless loop.
        private static AudioClip MakeBreath()
        {
            const int rate = 44100, seconds = 4, n = rate * seconds;
            var data = new float[n];
            // The fixed seed produces the same breath every time it is generated.
            var rng = new System.Random(5);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A one-pole low-pass: each sample moves 12% of the way toward the new noise
                // value.
                lp += (noise - lp) * 0.12f; // low-pass (filtered noise, "shh")
                float env = 0f;
                // The inhale is a half-sine over 0–1.5 s peaking at 0.75 s. It is followed by
                // silence until 2 s, an exhale peaking at 0.8 around 2.8 s, and silence from 3.6
                // s. Zero at both ends lets the loop join without a click.
                if (t < 1.5f) env = Mathf.Sin(t / 1.5f * Mathf.PI);                  // inhale
                else if (t >= 2f && t < 3.6f) env = 0.8f * Mathf.Sin((t - 2f) / 1.6f * Mathf.PI); // exhale
                // Boosts the low-passed part and adds a little of the high-frequency remainder for
                // texture.
                float s = (lp * 1.8f + (noise - lp) * 0.12f) * env;                  // natural whoosh
                data[i] = Mathf.Clamp(s, -1f, 1f);
            }
            // One channel at 44100 Hz over 4 s gives 176400 samples, fully held in memory rather
            // than streamed.
            var clip = AudioClip.Create("breath", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                // A failed notification is ignored so toggling still succeeds.
                Notifier.Send(new Notification()
                {
                    Title = new NotificationText("Gas Mask", color, true),
                    Message = new NotificationText(text, color, true),
                    PopupLength = 1.5f,
                    ShowTitleOnPopup = true,
                    Type = type,
                });
            }
            catch { }
        }
    }
}
