/*
 * plays a looping video from a saved link on a floating screen in front of your head, with its
 * sound going out through a flat, non-positional audio source. BuildMenu has to run first, since
 * it creates the preference entries the other methods read and hooks level loads into OnLevel.
 * Play builds the screen objects and the material, and Stop tears them down. Play calls Stop
 * first, so there's only ever one screen.
 */
using HarmonyLib;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
using UnityEngine.Video;

namespace SoldierSpawner
{
	public class LoadingScreenVideo
	{
		private readonly MelonLogger.Instance _log;
		/// <summary>
		/// this only gates the automatic start on level load. Test Play calls Play no matter what
		/// it says.
		/// </summary>
		private bool _enabled;
		/// <summary>
		/// read only when Play builds the audio source, so a change shows up on the next Play.
		/// </summary>
		private int _volume = 80;

		private MelonPreferences_Entry<bool> _enabledPref;
		private MelonPreferences_Entry<string> _urlPref;

		private GameObject _root;
		private VideoPlayer _vp;
		// the screen's own material, which isn't destroyed with _root
		private Material _mat;
		private Element _status;

		public LoadingScreenVideo(MelonLogger.Instance log) { _log = log; }

		public void BuildMenu(Page root)
		{
			var cat = MelonPreferences.CreateCategory("JaldeMex_LoadingVideo");
			_enabledPref = cat.CreateEntry("Enabled", false);
			// an empty value means no link, both for the status text and for Play.
			_urlPref = cat.CreateEntry("VideoUrl", "", null, "Direct link to an .mp4 file.");
			_enabled = _enabledPref.Value;

			root.CreateBool("Loading Video ON / OFF", Color.magenta, _enabled, v =>
			{
				_enabled = v;
				_enabledPref.Value = v;
				MelonPreferences.Save();
				if (!v) Stop();
				Popup(v ? "Loading video ON" : "Loading video OFF", v ? Color.green : Color.red,
					v ? NotificationType.Success : NotificationType.Warning);
			});

			var sub = root.CreatePage("Loading Video", Color.magenta);
			// pressing this row does nothing. RefreshStatus rewrites its label whenever the link
			// changes.
			_status = sub.CreateFunction(StatusText(), Color.gray, () => { });
			sub.CreateFunction("Use Clipboard Link", Color.green, UseClipboard);
			sub.CreateFunction("Clear Link", Color.red, () =>
			{
				_urlPref.Value = "";
				MelonPreferences.Save();
				RefreshStatus();
				Popup("Link cleared", Color.white, NotificationType.Information);
			});
			sub.CreateInt("Volume %", Color.yellow, _volume, 10, 0, 100, v => _volume = v);
			sub.CreateFunction("Test Play", Color.cyan, () => Play());
			sub.CreateFunction("Stop", Color.red, Stop);

			Hooking.OnLevelLoaded += OnLevel;
		}

		private string StatusText()
		{
			var u = _urlPref.Value ?? "";
			if (u.Length == 0) return "Link: none";
			// a 40 character link shows its first 28 characters plus "...", while a 28 character
			// one shows in full.
			return "Link: " + (u.Length > 28 ? u.Substring(0, 28) + "..." : u);
		}

		private void RefreshStatus()
		{
			if (_status != null) _status.ElementName = StatusText();
		}

		private void UseClipboard()
		{
			string u = "";
			// if reading the clipboard throws, u stays empty and fails the http check below.
			try { u = (UnityEngine.GUIUtility.systemCopyBuffer ?? "").Trim(); } catch { }
			if (!u.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
			{
				Popup("Your clipboard has no link", Color.yellow, NotificationType.Warning);
				return;
			}
			_urlPref.Value = u;
			MelonPreferences.Save();
			RefreshStatus();
			// a link without .mp4 is still saved. Only the popup is different.
			if (!u.ToLowerInvariant().Contains(".mp4"))
			{
				Popup("Saved, but it should be a direct .mp4 link", Color.yellow, NotificationType.Warning);
				return;
			}
			Popup("Link saved", Color.green, NotificationType.Success);
		}

		// plays on any level whose title or barcode mentions "loading",
		// stops on every other level.
		private void OnLevel(LevelInfo info)
		{
			string s = "";
			try { s = (info.title + " " + info.barcode).ToLowerInvariant(); } catch { }
			if (_enabled && s.Contains("loading")) Play();
			else Stop();
		}

		public void Play()
		{
			var url = _urlPref.Value;
			if (string.IsNullOrWhiteSpace(url))
			{
				Popup("Set a video link first", Color.yellow, NotificationType.Warning);
				return;
			}
			var head = Player.Head;
			if (head == null) return;
			// clears any screen that's already up, so a second Play replaces it instead of
			// stacking another one.
			Stop();
			try
			{
				_root = new GameObject("JaldeMex_LoadingVideo");
				var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
				var col = quad.GetComponent<Collider>();
				if (col != null) UnityEngine.Object.Destroy(col);
				quad.transform.SetParent(_root.transform, false);
				quad.transform.localScale = new Vector3(4.6f, 2.6f, 1f);

				var fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
				// looking straight up or down flattens forward to almost nothing, so world forward
				// is used instead.
				if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
				fwd.Normalize();
				// the screen sits 1.6 m ahead of the head, at head height, facing along the
				// flattened look direction.
				_root.transform.position = head.position + fwd * 1.6f;
				_root.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);

				var shader = Shader.Find("Unlit/Texture");
				if (shader == null) shader = Shader.Find("Sprites/Default");
				var rend = quad.GetComponent<Renderer>();
				var mat = _mat = new Material(shader);
				// 5000 is past the overlay queue (4000), so the screen draws after the rest of the
				// scene.
				mat.renderQueue = 5000;
				rend.material = mat;

				var audio = _root.AddComponent<AudioSource>();
				audio.spatialBlend = 0f;
				audio.volume = _volume / 100f;
				audio.playOnAwake = false;

				_vp = _root.AddComponent<VideoPlayer>();
				_vp.playOnAwake = false;
				_vp.source = VideoSource.Url;
				_vp.url = url;
				_vp.isLooping = true;
				// frames go straight into the quad's own material through its _MainTex slot, with
				// no render texture.
				_vp.renderMode = VideoRenderMode.MaterialOverride;
				_vp.targetMaterialRenderer = rend;
				_vp.targetMaterialProperty = "_MainTex";
				_vp.audioOutputMode = VideoAudioOutputMode.AudioSource;
				// a single audio track, routed to the audio source at index 0.
				_vp.controlledAudioTrackCount = 1;
				_vp.SetTargetAudioSource(0, audio);
				_vp.Play();
			}
			catch (System.Exception ex)
			{
				_log.Warning("Couldn't play the loading video: " + ex.Message);
				// clears whatever got built before the failure.
				Stop();
			}
		}

		public void Stop()
		{
			try
			{
				if (_vp != null) _vp.Stop();
				if (_root != null) UnityEngine.Object.Destroy(_root);
				if (_mat != null) UnityEngine.Object.Destroy(_mat);
			}
			catch { }
			// these are reset even if a destroy call threw, so the next Play starts from nothing.
			_vp = null;
			_root = null;
			_mat = null;
		}

		private void Popup(string text, Color color, NotificationType type)
		{
			try
			{
				Notifier.Send(new Notification
				{
					Title = new NotificationText("Loading Video", color, true),
					Message = new NotificationText(text, color, true),
					PopupLength = 1.5f,
					ShowTitleOnPopup = true,
					Type = type
				});
			}
			catch { }
		}
	}
}
