/*
 * Ties every system of the mod to MelonLoader's lifetime. OnInitializeMelon builds each system
 * once, passes the systems others depend on into their constructors and lays out their menu pages.
 * The frame hooks then forward to the systems in a fixed order: per-frame work in OnUpdate,
 * physics work in OnFixedUpdate, and the camera, mask, gas and night-vision systems in
 * OnLateUpdate, after the frame has moved. The lock-on system gets two delegates from here, one
 * that spawns a crate by barcode and one that lists crates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using SoldierSpawner;
using UnityEngine;

[assembly: MelonInfo(typeof(JaldeMex.JaldeMexMod), "JaldeMex", "1.0.0", "JaldeMex")]

namespace JaldeMex
{
    /// <summary>
    /// The mod MelonLoader loads: makes every system, builds their menus and runs them each frame.
    /// </summary>
    public class JaldeMexMod : MelonMod
    {
        /// <summary>
        /// Each field holds the single instance made in OnInitializeMelon. The hooks below use them
        /// without checks, so none of those hooks may run before it.
        /// </summary>
        private BreachingChargeSystem _breach;
        private CameraSystem _camera;
        private GasMaskSystem _mask;
        private TearGasSystem _gas;
        private LockOnSystem _lockOn;
        private GunModSystem _gunMod;
        private GunSkinSystem _skins;
        private ProneSystem _prone;
        private SlideSystem _slide;
        private FallPoseSystem _fall;
        private HarnessSystem _harness;
        private LeanOutSystem _lean;
        private LoadingScreenVideo _video;
        private NightVisionSystem _nightVision;

        public override void OnInitializeMelon()
        {
            _breach = new BreachingChargeSystem(LoggerInstance);
            _camera = new CameraSystem(LoggerInstance);
            // _mask must be built before _gas, and _lockOn before _gunMod, because each is passed
            // into the later constructor; swapping the lines would pass null.
            _mask = new GasMaskSystem(LoggerInstance);
            _gas = new TearGasSystem(LoggerInstance, _mask);
            _lockOn = new LockOnSystem(LoggerInstance, SpawnCrate, VehicleItems);
            _gunMod = new GunModSystem(LoggerInstance, _lockOn);
            _skins = new GunSkinSystem(LoggerInstance);
            _prone = new ProneSystem(LoggerInstance);
            _slide = new SlideSystem(LoggerInstance);
            _fall = new FallPoseSystem(LoggerInstance);
            _harness = new HarnessSystem(LoggerInstance);
            _lean = new LeanOutSystem(LoggerInstance);
            _video = new LoadingScreenVideo(LoggerInstance);
            _nightVision = new NightVisionSystem(LoggerInstance);

            // A page keeps its elements in the order they are added, so the order of these
            // BuildMenu calls is the order a player sees. The Gear link comes first on the
            // JaldeMex page and the Mobility link second.
            Page page = Page.Root.CreatePage("JaldeMex", Color.yellow);
            Page gear = page.CreatePage("Gear", Color.green);
            _breach.BuildMenu(gear);
            _mask.BuildMenu(gear);
            _gas.BuildMenu(gear);
            _nightVision.BuildMenu(gear);
            _prone.BuildMenu(page.CreatePage("Mobility", Color.cyan));
            _camera.BuildMenu(page);
            _lockOn.BuildMenu(page);
            _gunMod.BuildMenu(page);
            _skins.BuildMenu(page);
            _slide.BuildMenu(page);
            _fall.BuildMenu(page);
            _harness.BuildMenu(page);
            _lean.BuildMenu(page);
            _video.BuildMenu(page);

            // The vehicle list shows the crates known when the level has loaded.
            Hooking.OnLevelLoaded += OnLevelLoaded;
        }

        private void OnLevelLoaded(LevelInfo level) => _lockOn.RefreshPicker();

        /// <summary>
        /// Scale is fixed at one and the policy flag at true, so the lock-on system chooses only
        /// the barcode, the pose and what to do with the new object.
        /// </summary>
        private static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Action<GameObject> spawned) =>
            HelperMethods.SpawnCrate(barcode, position, rotation, Vector3.one, true, spawned);

        /// <summary>
        /// Builds (Title, barcode ID) pairs from whatever the warehouse holds at the moment of the
        /// call. When all is true it lists every spawnable crate; otherwise it lists only those
        /// whose title VehicleRegex matches.
        /// </summary>
        private static List<(string, string)> VehicleItems(bool all) =>
            AssetWarehouse.Instance.GetCrates<SpawnableCrate>()
                .Where(c => all || LockOnSystem.VehicleRegex.IsMatch(c.Title))
                .Select(c => (c.Title, c.Barcode.ID))
                .ToList();

        public override void OnUpdate()
        {
            _breach.Update();
            _gas.Update();
            _lockOn.Update();
            _gunMod.Update();
            _skins.Update();
            _prone.Update();
            _slide.Update();
            _fall.Update();
            _harness.Update();
            _lean.Update();
            // FireEffects is static rather than a field, and it advances by the frame's delta time
            // only after all the systems above have run this frame.
            FireEffects.Update(Time.deltaTime);
        }

        public override void OnFixedUpdate()
        {
            _prone.FixedUpdate();
            _slide.FixedUpdate();
            _fall.FixedUpdate();
            _lean.FixedUpdate();
        }

        public override void OnLateUpdate()
        {
            _camera.LateUpdate();
            _mask.LateUpdate();
            _gas.LateUpdate();
            _nightVision.LateUpdate();
        }

        public override void OnDeinitializeMelon()
        {
            // Hooking's event is static, so the handler is removed first; if it were left in
            // place, a later level load would still call into this unloaded instance.
            Hooking.OnLevelLoaded -= OnLevelLoaded;
            // Only these three systems are disposed; the others are simply dropped with the mod.
            _gunMod.Dispose();
            _skins.Dispose();
            _nightVision.Dispose();
        }
    }
}
