using HarmonyLib;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SoldierSpawner
{
    // lean out. tap B/Y a few times quickly while youre sitting in a vehicle
    // and it shoves your upper body sideways while your pelvis stays put, so
    // you lean out over the side. tap the same way again to lean back.
	public class LeanOutSystem
	{
		/// <summary>
		/// defaults until the menu changes them. only Enabled is read back from preferences in
		/// BuildMenu
		/// </summary>
		private bool _enabled = true;
		private float _distance = 0.6f;
		private int _presses = 3;
		private float _window = 1f;
		private float _leanTime = 0.35f;
		private float _minMass = 250f;

		private MelonPreferences_Entry<bool> _enabledPref;
		private LeanSide _sideMode;

		// press tracking on both B/Y buttons
		private bool _prevB, _prevY;
		private int _tapsB, _tapsY;
		private float _firstB, _firstY;
		private bool _leaning;
		private float _amount;
		private Rigidbody _pelvis;
		private Rigidbody _chassis;
		private Vector3 _sideLocal;
		private readonly System.Collections.Generic.List<Rigidbody> _upper = new System.Collections.Generic.List<Rigidbody>();
		private readonly System.Collections.Generic.List<float> _weights = new System.Collections.Generic.List<float>();
		private readonly System.Collections.Generic.List<Vector3> _rest = new System.Collections.Generic.List<Vector3>();
		private readonly MelonLogger.Instance _log;

		public LeanOutSystem(MelonLogger.Instance log)
		{
			_log = log;
		}

		public void BuildMenu(Page root)
		{
			var cat = MelonPreferences.CreateCategory("JaldeMex_LeanOut");
			_enabledPref = cat.CreateEntry("Enabled", true);
			_enabled = _enabledPref.Value;

			root.CreateBool("Lean Out ON / OFF", Color.green, _enabled, v =>
			{
				_enabled = v;
				_enabledPref.Value = v;
				MelonPreferences.Save();
				// only Update checks _enabled, so FixedUpdate still eases the lean back out after
				// switching off
				if (!v && _leaning) StopLean();
				Popup(v ? "Lean out ON" : "Lean out OFF", v ? Color.green : Color.red,
					v ? NotificationType.Success : NotificationType.Warning);
			});

			var sub = root.CreatePage("Lean Out Settings", Color.cyan);
			sub.CreateEnum("Which Side", Color.white, _sideMode, v => _sideMode = (LeanSide)v);
			// menu shows cm, stored as metres: 20..120 cm becomes 0.2..1.2 m
			sub.CreateInt("Lean Distance (cm)", Color.yellow, (int)(_distance * 100f), 10, 20, 120, v => _distance = v / 100f);
			sub.CreateInt("Presses Needed", Color.yellow, _presses, 1, 2, 5, v => _presses = v);
			sub.CreateFloat("Press Window (s)", Color.yellow, _window, 0.1f, 0.5f, 2f, v => _window = v);
			sub.CreateFloat("Lean Time (s)", Color.yellow, _leanTime, 0.05f, 0.1f, 1f, v => _leanTime = v);
			sub.CreateInt("Min Vehicle Mass (kg)", Color.yellow, (int)_minMass, 50, 50, 2000, v => _minMass = v);
		}

		// returns true on the exact press that completes the tap
		private bool Tap(bool now, ref bool prev, ref int taps, ref float first)
		{
			bool fired = false;
			if (now && !prev)
			{
				// the window runs from the first tap, not the last. with 3 presses and 1 s, taps
				// at 0, 0.4, 0.9 fire, but taps at 0, 0.6, 1.2 restart the count at the third tap
				if (taps == 0 || Time.time - first > _window)
				{
					taps = 1;
					first = Time.time;
				}
				else
				{
					taps++;
				}
				if (taps >= _presses)
				{
					// reset so the next sequence starts fresh. only a rising edge counts, so
					// holding the button never repeats
					taps = 0;
					fired = true;
				}
			}
			// updated on every call, even without a press, so a held button is only counted once
			prev = now;
			return fired;
		}

		public void Update()
		{
			if (!_enabled) return;

			bool bNow = false, yNow = false;
			// if reading a controller throws, the whole frame is skipped and tap state stays as it
			// was
			try
			{
				var rc = Player.RightController;
				var lc = Player.LeftController;
				if (rc != null) bNow = rc.GetBButton();
				if (lc != null) yNow = lc.GetBButton();
			}
			catch
			{
				return;
			}

			// both buttons are always run through Tap so their prev state stays current even when
			// the other one fires
			var fireB = Tap(bNow, ref _prevB, ref _tapsB, ref _firstB);
			var fireY = Tap(yNow, ref _prevY, ref _tapsY, ref _firstY);

			if (!fireB && !fireY) return;

			// while leaning, a finished tap on either button ends the lean, whatever side it
			// started on
			if (_leaning)
			{
				StopLean();
				return;
			}

			// a fixed side mode overrides the button. otherwise B leans right and Y leans left
			var sign = _sideMode == LeanSide.AlwaysRight ? 1f : _sideMode == LeanSide.AlwaysLeft ? -1f
				: (fireB ? 1f : -1f);
			StartLean(sign);
		}

		private Rigidbody GetPelvis()
		{
			try
			{
				var rig = Player.PhysicsRig;
				if (rig != null && rig.m_pelvis != null)
					return rig.m_pelvis.GetComponent<Rigidbody>();
			}
			catch { }
			return null;
		}

		private bool IsMine(Collider c)
		{
			try
			{
				return c.GetComponentInParent<RigManager>() != null;
			}
			catch
			{
				return false;
			}
		}

		// nearest rigidbody to your pelvis that either has a vehicle-like name or
		// is heavy enough, then take the heaviest body under its root as the
		// chassis and make sure your body is inside that vehicle's own bounds.
		private Rigidbody FindVehicleAround(Rigidbody pelvis)
		{
			var cols = Physics.OverlapSphere(pelvis.position, 3f);
			Transform best = null;
			var bestSqr = float.MaxValue;
			for (var i = 0; i < cols.Length; i++)
			{
				var c = cols[i];
				// anything under a RigManager is the player's own rig and must never be picked as
				// the vehicle
				if (c == null || c.isTrigger || IsMine(c)) continue;
				var rb = c.attachedRigidbody;
				if (rb == null) continue;
				var root = rb.transform.root;
				// runs of non-letters become one space, e.g. "truck_02(clone)" becomes "truck
				// clone "
				var cleaned = System.Text.RegularExpressions.Regex.Replace(root.name.ToLowerInvariant(), "[^a-z]+", " ");
				var looksLikeVehicle = JaldeMex.LockOnSystem.VehicleRegex.IsMatch(cleaned);
				if (!looksLikeVehicle && rb.mass < _minMass) continue;
				// squared distance, so no square root. only used for comparing
				var dist = (rb.worldCenterOfMass - pelvis.position).sqrMagnitude;
				if (dist >= bestSqr) continue;
				bestSqr = dist;
				best = root;
			}
			if (best == null) return null;

			Rigidbody chassis = null;
			var rbs = best.GetComponentsInChildren<Rigidbody>();
			for (var i = 0; i < rbs.Length; i++)
			{
				var rb = rbs[i];
				if (rb == null) continue;
				// strict > keeps the first body found when masses tie
				if (chassis == null || rb.mass > chassis.mass)
					chassis = rb;
			}
			if (chassis == null) return null;

			var hasBounds = false;
			var bounds = new Bounds();
			var vehicleCols = best.GetComponentsInChildren<Collider>();
			for (var i = 0; i < vehicleCols.Length; i++)
			{
				var c = vehicleCols[i];
				if (c == null || c.isTrigger) continue;
				if (!hasBounds)
				{
					bounds = c.bounds;
					hasBounds = true;
				}
				else
				{
					bounds.Encapsulate(c.bounds);
				}
			}
			if (!hasBounds) return null;
			// Expand grows the total size, so 0.4 adds 0.2 m on each side
			bounds.Expand(0.4f); // a little slack so a pointy corner/seat edge doesn't actively block it
			if (!bounds.Contains(pelvis.position)) return null;

			return chassis;
		}

		private void StartLean(float sign)
		{
			var pelvis = GetPelvis();
			if (pelvis == null)
			{
				_log.Warning("Couldn't find your pelvis body, so leaning out can't start. This needs a tweak for your game version.");
				return;
			}
			var vehicle = FindVehicleAround(pelvis);
			if (vehicle == null)
			{
				Popup("Get in a vehicle first", Color.yellow, NotificationType.Warning);
				return;
			}

			// head/torso only, never the hips/legs. the spine chain is picked out
			// by name and weighted deliberately (head most, then neck, shoulders,
			// chest/spine) instead of weighting by mass.
			_upper.Clear();
			_weights.Clear();
			_rest.Clear();
			try
			{
				var all = Player.PhysicsRig.GetComponentsInChildren<Rigidbody>();
				for (var i = 0; i < all.Length; i++)
				{
					var rb = all[i];
					if (rb == null || rb == pelvis) continue;
					var nm = rb.name.ToLowerInvariant();
					var w = 0f;
					// the first matching rule wins, so a name with both "head" and "neck" gets 1
					if (nm.Contains("head")) w = 1f;
					else if (nm.Contains("neck")) w = 0.9f;
					else if (nm.Contains("shoulder") || nm.Contains("clavicle")) w = 0.7f;
					else if (nm.Contains("chest") || nm.Contains("spine") || nm.Contains("torso")) w = 0.6f;
					if (w <= 0f) continue;
					_upper.Add(rb);
					_weights.Add(w);
					// where each body part is relative to the pelvis right now, in the
					// vehicle's space, so the lean starts from wherever you actually sit
					_rest.Add(vehicle.transform.InverseTransformVector(rb.position - pelvis.position));
				}
			}
			catch { }
			// with nothing collected FixedUpdate returns straight away, so no lean runs
			if (_upper.Count == 0)
			{
				_log.Warning("Couldn't find your head/chest bodies by name, so leaning out is skipped.");
				return;
			}

			// target offset is just "right" of your head at the moment you press,
			// stored relative to the vehicle. the vehicle rigidbody itself is never
			// written to.
			var head = Player.Head;
			if (head == null) return;
			// flattened so looking up or down doesn't tilt the lean
			var worldDir = Vector3.ProjectOnPlane(head.right, Vector3.up).normalized;
			if (sign < 0) worldDir = -worldDir;
			// stored in vehicle space so the lean direction turns with the vehicle
			_sideLocal = vehicle.transform.InverseTransformDirection(worldDir);
			_pelvis = pelvis;
			_chassis = vehicle;
			_leaning = true;
		}

		private void StopLean()
		{
			_leaning = false; // FixedUpdate eases _amount back down and then cleans up
		}

		public void FixedUpdate()
		{
			if (_upper.Count == 0) return;

			var target = _leaning ? 1f : 0f;
			// moves 1/_leanTime per second. at 0.35 s and a 0.02 s step that is about 0.057 per
			// step. the 0.05 floor keeps the step from getting huge
			_amount = Mathf.MoveTowards(_amount, target, Time.fixedDeltaTime / Mathf.Max(0.05f, _leanTime));

			// if either body is gone there is nothing to ease against, so reset at once
			if (_pelvis == null || _chassis == null)
			{
				_leaning = false;
				_amount = 0f;
				_upper.Clear();
				return;
			}
			// more than 4 m from the chassis centre of mass ends the lean, which then eases out
			if (_leaning && (_pelvis.position - _chassis.worldCenterOfMass).magnitude > 4f)
			{
				_leaning = false;
			}

			// cleanup waits until _amount reaches 0 so the parts keep being steered back while
			// easing out
			if (!_leaning && _amount <= 0f)
			{
				_upper.Clear();
				_weights.Clear();
				_rest.Clear();
				return;
			}

			// push/pull by velocity only: each body part is steered toward its rest
			// spot next to the pelvis, shifted sideways, and carried along with the
			// vehicle's own velocity.
			var chassisT = _chassis.transform;
			var liveWorldDir = chassisT.TransformDirection(_sideLocal);
			// flattened so vehicle pitch or roll doesn't push the lean up or down
			liveWorldDir.y = 0f;
			liveWorldDir.Normalize();

			var pelvisPos = _pelvis.position;
			var chassisVel = _chassis.velocity;
			for (var i = 0; i < _upper.Count; i++)
			{
				var rb = _upper[i];
				if (rb == null) continue;
				var w = _weights[i];
				// at 0.6 m and full lean the head (w 1) goes 0.6 m out and 0.12 m down, the chest
				// (w 0.6) 0.36 m out and 0.072 m down
				var goal = pelvisPos + chassisT.TransformVector(_rest[i])
					+ liveWorldDir * (_distance * _amount * w)
					+ Vector3.down * (0.12f * _amount * w); // dip down a little as you lean
				// gain of 10 per second capped at 4 m/s: 0.2 m off gives 2 m/s, 0.5 m off is
				// capped at 4
				var vel = (goal - rb.position) * 10f;
				if (vel.magnitude > 4f) vel = vel.normalized * 4f;
				// blends 60% toward the target each physics step. chassis velocity is added so
				// parts keep up with a moving vehicle
				rb.velocity = Vector3.Lerp(rb.velocity, vel + chassisVel, 0.6f);
			}
		}

		private void Popup(string text, Color color, NotificationType type)
		{
			try
			{
				Notifier.Send(new Notification
				{
					Title = new NotificationText("Lean Out", color, true),
					Message = new NotificationText(text, color, true),
					PopupLength = 1f,
					ShowTitleOnPopup = true,
					Type = type
				});
			}
			catch { }
		}
	}
}
