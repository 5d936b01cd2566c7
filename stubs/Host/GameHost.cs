// The host example: a plain stand-in for the game and MelonLoader. It lays out a small scene,
// loads the mod through its MelonInfo attribute, runs its hooks each frame, and carries out typed
// commands (see README), printing what the mod shows a player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace Host
{
    public class GameHost
    {
        private const float FrameTime = 1f / 90f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly string _folder;
        private readonly Action<string> _print;
        private MelonMod _mod;

        public GameHost(string folder, Action<string> print)
        {
            _folder = Path.GetFullPath(folder);
            _print = print;
        }

        /// <summary>Resets the stand-ins, lays out the scene and loads and starts the mod.</summary>
        public void Start()
        {
            Stubs.Output.Line = _print;
            Engine.Reset();
            Page.Reset();
            Hooking.Reset();
            MelonPreferences.Load(Path.Combine(_folder, "UserData", "MelonPreferences.cfg"));
            Application.persistentDataPath = Path.Combine(_folder, "GameData");
            Directory.CreateDirectory(Application.persistentDataPath);
            BuildScene();
            // MelonLoader finds and starts mods itself; here the mod is loaded by assembly name
            // and initialised at once, before any level-loaded hook has fired.
            _mod = MelonMod.Load(Assembly.Load("JaldeMex"));
            _mod.OnInitializeMelon();
        }

        private static GameObject Box(string name, Vector3 size, Vector3 at, float mass)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.localScale = size;
            go.transform.position = at;
            if (mass > 0) go.AddComponent<Rigidbody>().mass = mass;
            return go;
        }

        private static void BuildScene()
        {
            Box("Ground", new Vector3(200, 1, 200), new Vector3(0, -0.5f, 0), 0);
            Box("Door", new Vector3(1, 2, 0.1f), new Vector3(0, 1, 2), 25);
            Box("Wall", new Vector3(6, 3, 0.3f), new Vector3(0, 1.5f, 3), 0);
            Func<GameObject> truck = () => Box("Utility Truck", new Vector3(2.2f, 2, 5), Vector3.zero, 1800);
            Func<GameObject> heli = () => Box("Attack Helicopter", new Vector3(3, 3, 12), Vector3.zero, 3000);
            Func<GameObject> crate = () => Box("Wooden Crate", Vector3.one, Vector3.zero, 30);
            truck().transform.position = new Vector3(6, 1, 0);
            heli().transform.position = new Vector3(-40, 3, 0);
            AssetWarehouse.Instance.Crates.Clear();
            AssetWarehouse.Instance.Crates.Add(new SpawnableCrate { Title = "Utility Truck", Barcode = new Barcode("Host.Vehicles.UtilityTruck"), Build = truck });
            AssetWarehouse.Instance.Crates.Add(new SpawnableCrate { Title = "Attack Helicopter", Barcode = new Barcode("Host.Vehicles.AttackHelicopter"), Build = heli });
            AssetWarehouse.Instance.Crates.Add(new SpawnableCrate { Title = "Wooden Crate", Barcode = new Barcode("Host.Props.WoodenCrate"), Build = crate });

            var pistol = new GameObject("Pistol");
            pistol.transform.position = new Vector3(0.5f, 1, 0.5f);
            pistol.AddComponent<Rigidbody>().mass = 1;
            var gun = pistol.AddComponent<Gun>();
            var frame = Box("Frame", new Vector3(0.04f, 0.12f, 0.2f), Vector3.zero, 0);
            var albedo = new Texture2D(8, 8) { name = "PistolAlbedo" };
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "PistolMetal" };
            mat.SetTexture("_BaseMap", albedo);
            frame.GetComponent<Renderer>().sharedMaterial = mat;
            frame.transform.SetParent(pistol.transform, false);
            var fire = new GameObject("FirePoint");
            fire.transform.SetParent(pistol.transform, false);
            fire.transform.localPosition = new Vector3(0, 0, 0.12f);
            gun.firePointTransform = fire.transform;
            var laser = new GameObject("LaserSight");
            laser.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            laser.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Unlit/Color")) { color = Color.red };
            laser.transform.SetParent(pistol.transform, false);
            laser.transform.localScale = new Vector3(0.005f, 0.005f, 0.3f);

            var rigGo = new GameObject("[RigManager]");
            var rig = rigGo.AddComponent<RigManager>();
            var physGo = new GameObject("PhysicsRig");
            physGo.transform.SetParent(rigGo.transform, false);
            var phys = physGo.AddComponent<PhysicsRig>();
            var bodies = new (string, Vector3)[]
            {
                ("Pelvis", new Vector3(0, 0.95f, 0)), ("Spine", new Vector3(0, 1.15f, 0)), ("Chest", new Vector3(0, 1.35f, 0)),
                ("Neck", new Vector3(0, 1.55f, 0)), ("Head", new Vector3(0, 1.7f, 0)), ("ShoulderLf", new Vector3(-0.2f, 1.45f, 0)),
                ("ShoulderRt", new Vector3(0.2f, 1.45f, 0)), ("ThighLf", new Vector3(-0.1f, 0.75f, 0)), ("ThighRt", new Vector3(0.1f, 0.75f, 0)),
                ("KneeLf", new Vector3(-0.1f, 0.5f, 0)), ("KneeRt", new Vector3(0.1f, 0.5f, 0)), ("FootLf", new Vector3(-0.1f, 0.08f, 0.05f)),
                ("FootRt", new Vector3(0.1f, 0.08f, 0.05f)), ("HandLf", new Vector3(-0.3f, 1.1f, 0.3f)), ("HandRt", new Vector3(0.3f, 1.1f, 0.3f)),
            };
            foreach (var (name, at) in bodies)
            {
                var b = new GameObject(name);
                b.transform.SetParent(physGo.transform, false);
                b.transform.position = at;
                b.AddComponent<Rigidbody>().mass = 5;
                b.AddComponent<SphereCollider>().radius = 0.06f;
            }
            phys.m_pelvis = physGo.transform.Find("Pelvis");
            Hand Hand(string n) => physGo.transform.Find(n).gameObject.AddComponent<Hand>();
            Player.RigManager = rig;
            Player.PhysicsRig = phys;
            Player.Head = physGo.transform.Find("Head");
            Player.LeftHand = Hand("HandLf");
            Player.RightHand = Hand("HandRt");
            Player.LeftController = Player.LeftHand.gameObject.AddComponent<BaseController>();
            Player.RightController = Player.RightHand.gameObject.AddComponent<BaseController>();

            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.SetParent(Player.Head, false);
            Camera.main = cam;
            Object.FlushDestroyed();
        }

        /// <summary>Carries out one command line; false once the host has quit.</summary>
        public bool Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            string rest = string.Join(" ", w.Skip(1));
            switch (w[0])
            {
                case "menu": PrintMenu(Page.Root, ""); break;
                case "press": if (FindElement(rest) is FunctionElement f) f.Press(); else _print("no such function: " + rest); break;
                case "set": Set(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[^1]); break;
                case "button": Press(w[1], w[2], w[3] == "1"); break;
                case "axis": Controller(w[1]).Axis = new Vector2(F(w[2]), F(w[3])); break;
                case "move": Find(w[1]).transform.position = V(w, 2); break;
                case "turn": Find(w[1]).transform.rotation = Quaternion.Euler(-F(w[3]), F(w[2]), 0); break;
                case "velocity": Find(w[1]).GetComponent<Rigidbody>().velocity = V(w, 2); break;
                case "hold": Hold(w[1], w[2]); break;
                case "fire": Fire(w[1]); break;
                case "wait": Wait(F(w[1])); break;
                // The render settings go back to their defaults before the hook runs, standing in
                // for a scene load that brings the new scene's own lighting.
                case "level": RenderSettings.Reset(); Hooking.LevelLoaded(new LevelInfo { barcode = w[1], title = string.Join(" ", w.Skip(2)) }); break;
                case "clipboard": GUIUtility.systemCopyBuffer = rest; break;
                case "scene": PrintScene(rest); break;
                case "quit": Quit(); return false;
                default: _print("unknown command: " + w[0]); break;
            }
            Object.FlushDestroyed();
            return true;
        }

        /// <summary>The mod unloads: its deinitialize hook runs.</summary>
        public void Quit()
        {
            _mod?.OnDeinitializeMelon();
            _mod = null;
        }

        private static float F(string s) => float.Parse(s, Inv);
        private static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
        private static Hand HandOf(string hand) => hand == "left" ? Player.LeftHand : Player.RightHand;
        private static BaseController Controller(string hand) => hand == "left" ? Player.LeftController : Player.RightController;

        private static GameObject Find(string name) =>
            GameObject.All.FirstOrDefault(g => g.name == name) ?? throw new ArgumentException("no object named " + name);

        private static void Press(string hand, string name, bool down)
        {
            var c = Controller(hand);
            switch (name)
            {
                case "a": c.A = down; break;
                case "b": c.B = down; break;
                case "stick": c.Stick = down; break;
                case "trigger": c.Trigger = down; break;
                case "grip": c.Grip = down; break;
            }
        }

        private static void Hold(string hand, string name)
        {
            var h = HandOf(hand).transform;
            foreach (var held in h.GetComponentsInChildren<Transform>().Where(t => t.parent == h).ToList())
                held.SetParent(null, true);
            if (name == "none") return;
            var go = Find(name);
            go.transform.SetParent(h, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
        }

        /// <summary>The game's part of a shot: a projectile leaves the fire point and reports its first hit.</summary>
        private static void Fire(string hand)
        {
            var gun = Player.GetComponentInHand<Gun>(HandOf(hand));
            if (gun == null) return;
            var muzzle = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
            var go = new GameObject("Projectile");
            // By the time the game's post-fire hook runs, the round has left the fire point.
            go.transform.position = muzzle.position + muzzle.forward * 0.1f;
            go.transform.rotation = muzzle.rotation;
            // The projectile exists before the post-fire hook runs, so handlers of that hook can
            // find it and attach to its onCollision before the hit is reported.
            var projectile = go.AddComponent<Projectile>();
            Hooking.PostFireGun(gun);
            // The round passes through the one who fires it: the gun and, while held, the rig.
            var hit = Physics.RaycastAll(muzzle.position, muzzle.forward, 500f)
                .Where(h => !h.collider.transform.IsChildOf(gun.transform.root))
                .OrderBy(h => h.distance).FirstOrDefault();
            if (hit.collider != null) projectile.onCollision.Invoke(hit.collider, hit.point, hit.normal);
            Object.Destroy(go);
        }

        /// <summary>Runs frames at 90 a second: fixed update, the physics step, update, late update.</summary>
        public void Wait(float seconds)
        {
            Time.deltaTime = FrameTime;
            Time.fixedDeltaTime = FrameTime;
            // Unity may run zero or several fixed steps per rendered frame; here there is exactly
            // one of the same 1/90 s per frame. The seconds round to whole frames, so wait 0.5
            // runs 45 frames and wait 0.004 runs none.
            for (int i = 0, n = (int)Math.Round(seconds * 90); i < n; i++)
            {
                Time.time += FrameTime;
                _mod?.OnFixedUpdate();
                Physics.Simulate(FrameTime);
                _mod?.OnUpdate();
                _mod?.OnLateUpdate();
                Object.FlushDestroyed();
            }
        }

        private static Element FindElement(string path)
        {
            Element e = Page.Root;
            foreach (var part in path.Split('|'))
                e = (e as Page)?.Elements.FirstOrDefault(x => x.ElementName == part);
            return e;
        }

        private void Set(string path, string value)
        {
            switch (FindElement(path))
            {
                case BoolElement b: b.Value = value == "on"; break;
                case IntElement i: i.SetValue(int.Parse(value, Inv)); break;
                case FloatElement f: f.SetValue(F(value)); break;
                case EnumElement en: en.SetValue((Enum)Enum.Parse(en.Value.GetType(), value)); break;
                default: _print("no such setting: " + path); break;
            }
        }

        private void PrintMenu(Page page, string prefix)
        {
            foreach (var e in page.Elements)
            {
                string path = prefix + e.ElementName;
                string shown = e switch
                {
                    Page _ => "page",
                    FunctionElement _ => "function",
                    BoolElement b => "bool " + (b.Value ? "on" : "off"),
                    IntElement i => "int " + i.Value.ToString(Inv),
                    FloatElement f => "float " + f.Value.ToString("0.###", Inv),
                    EnumElement en => "enum " + en.Value,
                    _ => "element",
                };
                _print(path + "  " + shown);
                if (e is Page p) PrintMenu(p, path + "|");
            }
        }

        private void PrintScene(string filter)
        {
            _print($"ambient light {RenderSettings.ambientLight} intensity {RenderSettings.ambientIntensity:0.###}");
            foreach (var g in GameObject.All.ToList())
            {
                string path = g.transform.Path;
                if (!path.Contains(filter)) continue;
                var parts = new List<string> { path, g.activeInHierarchy ? "on" : "off", g.transform.position.ToString() };
                foreach (var c in g.Components)
                {
                    switch (c)
                    {
                        case Rigidbody rb: parts.Add($"velocity {rb.velocity}"); break;
                        case LineRenderer lr:
                            parts.Add("line " + string.Join(" ", Enumerable.Range(0, lr.positionCount).Select(i => lr.GetPosition(i).ToString())));
                            parts.Add($"renderer {(lr.enabled ? "on" : "off")} shader {lr.sharedMaterial?.shader?.name} colour {lr.sharedMaterial?.color}");
                            break;
                        case Renderer r:
                            var m = r.sharedMaterial;
                            var t = m?.mainTexture;
                            parts.Add($"renderer {(r.enabled ? "on" : "off")} shader {m?.shader?.name} colour {m?.color}" + (t != null ? $" texture {t.width}x{t.height}" : ""));
                            break;
                        case MeshFilter mf when mf.sharedMesh != null: parts.Add($"mesh {mf.sharedMesh.vertexCount} vertices"); break;
                        case Light l: parts.Add($"light {(l.enabled ? "on" : "off")} {l.color} intensity {l.intensity:0.##} range {l.range:0.##}"); break;
                        case AudioSource a: parts.Add($"audio {a.clip?.name} {(a.isPlaying ? "playing" : "stopped")}"); break;
                        case SpringJoint j:
                            var anchor = j.transform.TransformPoint(j.anchor);
                            var other = j.connectedBody != null ? j.connectedBody.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                            parts.Add($"joint to {other} distance {(other - anchor).magnitude:0.##} max {j.maxDistance:0.##}");
                            break;
                        case VideoPlayer v: parts.Add($"video {v.url} {(v.isPlaying ? "playing" : "stopped")}"); break;
                        case Camera cam: parts.Add(cam.targetTexture != null ? $"camera {cam.targetTexture.width}x{cam.targetTexture.height}" : "camera"); break;
                    }
                }
                _print(string.Join(" | ", parts));
            }
        }
    }
}
