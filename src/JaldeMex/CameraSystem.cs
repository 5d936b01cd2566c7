/*
 * Spawns a small camera model with a live preview screen. LateUpdate moves it one of three ways:
 * held in a hand, following the chest, or hovering in front of the face for selfies. Its Camera
 * stays disabled and is rendered manually at the chosen rate into a RenderTexture shown on the
 * model's screen quad. TakePhoto renders one 1920×1080 frame to a temporary texture and saves it
 * as a PNG. Menu callbacks change the settings fields that LateUpdate and RebuildTexture read.
 * Nothing exists to drive until SetOn(true) builds the body through EnsureBody.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JaldeMex
{
    /// <summary>
    /// A camera you can actually film with: a little camera body with a live screen - grab it to move it,
    /// quality sets the render resolution. Hands-free, it can follow your chest or face you for selfies.
    /// </summary>
    public class CameraSystem
    {
        public CameraSystem(MelonLogger.Instance log) { _log = log; }

        private bool _on;
        private CamMode _mode;
        private int _fov = 70;
        private CamQuality _quality;
        /// <summary>
        /// Preview renders per second, separate from the game frame rate.
        /// </summary>
        private int _fps = 15;
        private float _selfieDist = 1.2f;

        private GameObject _body;
        private Camera _cam;
        private RenderTexture _rt;
        private Material _screenMat;
        /// <summary>
        /// Time since the last preview render.
        /// </summary>
        private float _renderTimer;
        /// <summary>
        /// Quality the current RenderTexture was built for, compared in EnsureBody to catch changes
        /// made while the camera was off.
        /// </summary>
        private CamQuality _builtQuality;
        private readonly List<Material> _mats = new List<Material>();

        // holding with a hand (hand-held + selfie modes)
        private bool _held;
        /// <summary>
        /// Which hand holds it, and the camera's position and rotation in that hand's space,
        /// captured when the grab starts.
        /// </summary>
        private bool _heldRight;
        private Vector3 _grabPos;
        private Quaternion _grabRot = Quaternion.identity;
        /// <summary>
        /// Last frame's grip and trigger states, so a grab or photo fires only on the frame a press
        /// begins.
        /// </summary>
        private bool _prevGripL, _prevGripR, _prevTrigger;

        // chest following
        private Rigidbody _chest;
        /// <summary>
        /// Countdown until the next chest rigidbody search.
        /// </summary>
        private float _chestSearch;
        private readonly MelonLogger.Instance _log;

        public void BuildMenu(Page root)
        {
            var p = root.CreatePage("Camera", new Color(0.15f, 0.4f, 1f), 0, true);
            p.CreateBool("Camera ON / OFF", Color.green, _on, v => SetOn(v));
            // Changing mode while on moves the camera back in front of the player and releases any
            // grip.
            p.CreateEnum("Camera Mode", Color.white, _mode, v => { _mode = (CamMode)v; if (_on) PlaceInFront(); });
            p.CreateInt("Field Of View", Color.yellow, _fov, 5, 30, 110, v => _fov = v);
            // Takes effect now while on; while off, EnsureBody rebuilds on the next turn-on.
            p.CreateEnum("Screen Quality", Color.white, _quality, v => { _quality = (CamQuality)v; if (_on) RebuildTexture(); });
            p.CreateInt("Frames Per Second", Color.yellow, _fps, 5, 5, 30, v => _fps = v);
            // The slider runs 50–300 cm in 10 cm steps, stored in metres: 120 becomes 1.2.
            p.CreateInt("Selfie Distance (cm)", Color.yellow, (int)(_selfieDist * 100), 10, 50, 300, v => _selfieDist = v / 100f);
            p.CreateFunction("Take Photo", Color.green, TakePhoto);
            p.CreateFunction("Bring Camera To Me", Color.cyan, PlaceInFront);
        }

        private void SetOn(bool on)
        {
            _on = on;
            // Turning off only hides the body; the parts, camera and texture are kept for the next
            // turn-on.
            if (on) { EnsureBody(); PlaceInFront(); }
            else if (_body != null) _body.SetActive(false);
            Popup(on ? "Camera ON" : "Camera OFF", on ? Color.green : Color.red,
                  on ? NotificationType.Success : NotificationType.Warning);
        }

        // ---- building ----
        private GameObject MakePart(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Color color)
        {
            Shader shader = FireEffects.GetShader();
            if (shader == null) return null;
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var m = new Material(shader); m.color = color;
            go.GetComponent<Renderer>().material = m;
            _mats.Add(m);
            return go;
        }

        /// <summary>
        /// All sizes are 16:9; any value other than Medium or High gets the smallest, 320×180.
        /// </summary>
        private static void Size(CamQuality q, out int w, out int h)
        {
            switch (q)
            {
                case CamQuality.Medium: w = 480; h = 270; break;
                case CamQuality.High: w = 640; h = 360; break;
                default: w = 320; h = 180; break;
            }
        }

        // "Unlit/Texture" is the screen shader. Built once, then just toggled - persists across map
        // loads since it's a DontDestroyOnLoad object.
        private void EnsureBody()
        {
            // Reuse path: reactivates and rebuilds the texture only if quality changed while off.
            if (_body != null)
            {
                _body.SetActive(true);
                if (_builtQuality != _quality) RebuildTexture();
                return;
            }
            _body = new GameObject("JaldeMex_Camera");
            Object.DontDestroyOnLoad(_body);

            // blue body
            MakePart(PrimitiveType.Cube, _body.transform, Vector3.zero,
                     new Vector3(0.22f, 0.14f, 0.10f), new Color(0.12f, 0.35f, 0.95f));
            // lens
            MakePart(PrimitiveType.Sphere, _body.transform, new Vector3(0f, 0f, 0.07f),
                     new Vector3(0.075f, 0.075f, 0.075f), new Color(0.04f, 0.1f, 0.35f));
            // grip
            MakePart(PrimitiveType.Cube, _body.transform, new Vector3(0f, -0.11f, -0.01f),
                     new Vector3(0.05f, 0.1f, 0.06f), new Color(0.06f, 0.18f, 0.6f));

            Shader screenShader = Shader.Find("Unlit/Texture");
            // Falls back to the shared effect shader.
            if (screenShader == null) screenShader = FireEffects.GetShader();
            if (screenShader == null)
            {
                _log.Warning("No shader available for the camera screen on this device.");
                // Returning here leaves _body with no _cam or _screenMat, so LateUpdate does
                // nothing and later calls take the reuse branch above.
                return;
            }

            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = screen.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            screen.transform.SetParent(_body.transform, false);
            // The body is 0.10 deep, so its back face is at z -0.05; the screen sits just behind
            // it, opposite the lens at +0.07, and measures 0.19 × 0.107, close to 16:9.
            screen.transform.localPosition = new Vector3(0f, 0f, -0.0505f);
            screen.transform.localScale = new Vector3(0.19f, 0.107f, 1f);
            _screenMat = new Material(screenShader);
            screen.GetComponent<Renderer>().material = _screenMat;

            var viewGo = new GameObject("JaldeMex_CameraView");
            viewGo.transform.SetParent(_body.transform, false);
            _cam = viewGo.AddComponent<Camera>();
            // copy the real player camera's setup (clear flags, rendering layers, post processing) so
            // what it sees isn't just a flat colour, then disable ALL stereo rendering on the copy so it
            // renders a single mono image.
            try
            {
                Camera mainCam = Camera.main;
                if (mainCam != null) _cam.CopyFrom(mainCam);
            }
            catch { }
            // These settings must come after CopyFrom, which would otherwise overwrite them with
            // the main camera's (CopyFrom also moves the view to the main camera's pose).
            viewGo.transform.localPosition = new Vector3(0f, 0f, 0.1f);
            viewGo.transform.localRotation = Quaternion.identity;
            // No stereo eye, so it renders a single image into its target texture.
            _cam.stereoTargetEye = StereoTargetEyeMask.None;
            _cam.enabled = false; // rendering is driven manually in LateUpdate so we control the cost
            // With the view at local z 0.1, the near plane starts drawing at z 0.2, past the lens
            // sphere, which reaches about z 0.1075.
            _cam.nearClipPlane = 0.1f;
            RebuildTexture();
        }

        private void RebuildTexture()
        {
            // Does nothing until EnsureBody has made both the camera and the screen material.
            if (_cam == null || _screenMat == null) return;
            // The camera is detached before the old texture is released, so it never targets a
            // destroyed texture.
            if (_rt != null) { _cam.targetTexture = null; _rt.Release(); Object.Destroy(_rt); }
            int w, h;
            Size(_quality, out w, out h);
            // 16-bit depth buffer.
            _rt = new RenderTexture(w, h, 16);
            _cam.targetTexture = _rt;
            _screenMat.mainTexture = _rt;
            _builtQuality = _quality;
        }

        /// <summary>Flattened horizontal forward of the player's head - pitching your head up or down never moves what's in front.</summary>
        private static Vector3 FlatForward(Transform head)
        {
            Vector3 f = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking nearly straight up or down leaves a horizontal part shorter than 0.1; world
            // forward is used instead.
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            return f.normalized;
        }

        private void PlaceInFront()
        {
            if (_body == null) return;
            var head = Player.Head;
            if (head == null) return;
            Vector3 flat = FlatForward(head);
            _held = false;
            // 1.5 m ahead at head-height minus 0.15 m; facing -flat points the lens back at the
            // player.
            _body.transform.position = head.position + flat * 1.5f - Vector3.up * 0.15f;
            _body.transform.rotation = Quaternion.LookRotation(-flat, Vector3.up);
        }

        // ---- per frame ----
        public void LateUpdate()
        {
            if (!_on || _body == null || _cam == null) return;
            var head = Player.Head;
            if (head == null) return;
            float dt = Time.deltaTime;

            // Any mode other than chest or selfie is hand-held.
            switch (_mode)
            {
                case CamMode.ChestFirstPerson: FollowChest(head); break;
                case CamMode.Selfie: FollowSelfie(head, dt); break;
                default: HandleGrab(head); break;
            }

            // Applied every frame so slider changes show at once.
            _cam.fieldOfView = _fov;

            _renderTimer += dt;
            // At 15 fps the interval is about 0.067 s, so at 90 game fps a render happens about
            // every sixth frame; the timer resets to zero, dropping any remainder.
            float interval = 1f / Mathf.Max(1, _fps);
            if (_renderTimer >= interval)
            {
                _renderTimer = 0f;
                try { _cam.Render(); } catch { }
            }
        }

        private void FollowChest(Transform head)
        {
            _chestSearch -= Time.deltaTime;
            if (_chest == null && _chestSearch <= 0f)
            {
                // While no chest is found, searches run at most every 3 s.
                _chestSearch = 3f; // only retry occasionally if and when a chest rigidbody exists
                try
                {
                    foreach (var r in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>())
                    {
                        if (r == null) continue;
                        string n = r.name.ToLowerInvariant();
                        // Takes the first child rigidbody whose name matches.
                        if (n.Contains("chest") || n.Contains("spine") || n.Contains("torso")) { _chest = r; break; }
                    }
                }
                catch { }
            }

            // Without a chest body, a point 0.35 m below the head stands in.
            Vector3 chestPos = _chest != null ? _chest.position : head.position - Vector3.up * 0.35f;
            Vector3 target = chestPos + FlatForward(head) * 0.16f; // small offset out in front of the chest
            // A fixed factor of 0.5 covers half the remaining distance each frame.
            _body.transform.position = Vector3.Lerp(_body.transform.position, target, 0.5f);
            // Points the lens along head.forward, pitch included, so it films where the player
            // looks.
            _body.transform.rotation = Quaternion.Slerp(_body.transform.rotation, Quaternion.LookRotation(head.forward, Vector3.up), 0.25f);
        }

        private void FollowSelfie(Transform head, float dt)
        {
            Vector3 target = head.position + FlatForward(head) * _selfieDist - Vector3.up * 0.2f;
            // dt × 6 is about 0.067 per frame at 90 fps; the clamp stops long frames from
            // overshooting.
            _body.transform.position = Vector3.Lerp(_body.transform.position, target, Mathf.Clamp01(dt * 6f));
            Vector3 toFace = head.position - _body.transform.position;
            // Under 0.1 m the direction is too short for LookRotation, so the old rotation is
            // kept.
            if (toFace.sqrMagnitude > 0.01f)
                _body.transform.rotation = Quaternion.Slerp(_body.transform.rotation, Quaternion.LookRotation(toFace, Vector3.up), 0.3f);
        }

        private void HandleGrab(Transform head)
        {
            bool gL = HandUtil.GripDown(false);
            bool gR = HandUtil.GripDown(true);
            bool downL = gL && !_prevGripL;
            bool downR = gR && !_prevGripR;
            _prevGripL = gL; _prevGripR = gR;

            if (!_held)
            {
                // whichever grip transitions 0->1 first grabs the camera, as long as that hand is close enough.
                if (downR && TryStartHold(true)) { }
                else if (downL) TryStartHold(false);
                _prevTrigger = false;
                return;
            }

            Vector3 handPos; Quaternion handRot;
            // Only the holding hand's grip matters; releasing it, or losing that hand's pose,
            // leaves the camera where it is.
            bool stillGripping = _heldRight ? gR : gL;
            if (stillGripping && HandUtil.TryHand(_heldRight, out handPos, out handRot))
            {
                // Reapplies the hand-space offset saved at grab time, so the camera keeps its pose
                // relative to the hand.
                _body.transform.position = handPos + handRot * _grabPos;
                _body.transform.rotation = handRot * _grabRot;
                bool trig = HandUtil.TriggerDown(_heldRight);
                if (trig && !_prevTrigger) TakePhoto();
                _prevTrigger = trig;
            }
            else _held = false;
        }

        private bool TryStartHold(bool right)
        {
            Vector3 handPos; Quaternion handRot;
            if (!HandUtil.TryHand(right, out handPos, out handRot)) return false;
            // The hand must be within 0.3 m of the camera's centre.
            if ((handPos - _body.transform.position).magnitude > 0.3f) return false; // hand too far away to grab

            Quaternion inv = Quaternion.Inverse(handRot);
            // Storing the offset in hand space: if the hand later turns 90°, the camera swings 90°
            // around it.
            _grabPos = inv * (_body.transform.position - handPos);
            _grabRot = inv * _body.transform.rotation;
            _held = true;
            _heldRight = right;
            return true;
        }

        // ---- photos ----
        private void TakePhoto()
        {
            if (!_on || _cam == null) { Popup("Turn the camera on first", Color.yellow, NotificationType.Warning); return; }
            try
            {
                const int w = 1920, h = 1080;
                // The photo renders once at 1920×1080 with 24-bit depth, and the preview target is
                // restored straight after.
                RenderTexture big = RenderTexture.GetTemporary(w, h, 24);
                RenderTexture prev = _cam.targetTexture;
                _cam.targetTexture = big;
                _cam.Render();
                _cam.targetTexture = prev;

                // ReadPixels reads from RenderTexture.active, so it is swapped in and then
                // restored.
                RenderTexture oldRT = RenderTexture.active;
                RenderTexture.active = big;
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                RenderTexture.active = oldRT;
                RenderTexture.ReleaseTemporary(big);

                byte[] png = tex.EncodeToPNG();
                // The CPU copy is destroyed once encoded.
                Object.Destroy(tex);
                // Stamped to the second.
                string name = "JaldeMex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                string savedTo = SaveFile(name, png);
                if (savedTo != null) { _log.Msg("Photo saved: " + savedTo); Popup("Photo saved", Color.green, NotificationType.Success); }
                else Popup("Couldn't save the photo (see the log)", Color.red, NotificationType.Error);
            }
            catch (Exception e)
            {
                _log.Warning("Couldn't take a photo: " + e.Message);
                Popup("Couldn't take a photo", Color.red, NotificationType.Error);
            }
        }

        private string SaveFile(string name, byte[] data)
        {
            var candidates = new List<string>();
            // Directories are tried in order; the first successful write wins.
            if (Application.platform == RuntimePlatform.Android)
                candidates.Add("/sdcard/Oculus/Screenshots");
            candidates.Add(System.IO.Path.Combine(Application.persistentDataPath, "JaldeMex_Photos"));
            foreach (string dir in candidates)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                    string path = System.IO.Path.Combine(dir, name);
                    System.IO.File.WriteAllBytes(path, data);
                    return path;
                }
                catch (Exception e) { _log.Warning("Couldn't write to " + dir + ": " + e.Message); }
            }
            // Null only when every directory failed, each failure already logged.
            return null;
        }

        private void Popup(string text, Color color, NotificationType type)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Camera", color, true),
                    Message = new NotificationText(text, color, true),
                    PopupLength = 1.5f, ShowTitleOnPopup = true, Type = type
                });
            }
            catch { }
        }
    }
}
