// Stand-in for BoneLib: the player's rig and controllers as the host lays them out, the game
// hooks, the menu as a tree of pages and elements that the host prints and presses, popups
// printed as "[popup] TITLE: MESSAGE", and spawning a crate by its barcode.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Host")]

namespace BoneLib
{
    public static class Player
    {
        public static Transform Head { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static RigManager RigManager { get; set; }

        /// <summary>The first T on what the hand holds (its children), or null.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            if (hand == null) return null;
            foreach (var child in hand.GetComponentsInChildren<Transform>())
            {
                if (child == hand.transform) continue;
                var c = child.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public struct LevelInfo
    {
        public string title;
        public string barcode;
    }

    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        public static event Action<LevelInfo> OnLevelLoaded;

        internal static void PostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);
        internal static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        internal static void Reset() { OnPostFireGun = null; OnLevelLoaded = null; }
    }

    public static class HelperMethods
    {
        /// <summary>Spawns the crate with that barcode at that pose and hands the new object to spawnAction.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction)
        {
            var crate = AssetWarehouse.Instance.GetCrates<SpawnableCrate>().FirstOrDefault(c => c.Barcode.ID == barcode);
            if (crate == null) return;
            var go = crate.Build();
            go.name = crate.Title;
            go.transform.position = position;
            go.transform.rotation = rotation;
            spawnAction?.Invoke(go);
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
    }

    public class Crate
    {
        public string Title { get; set; }
        public Barcode Barcode { get; set; }
    }

    public class SpawnableCrate : Crate
    {
        /// <summary>Makes a new object of the crate's shape: the host's stand-in for the crate's asset.</summary>
        public Func<GameObject> Build { get; set; }
    }

    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; } = new AssetWarehouse();
        internal readonly List<Crate> Crates = new List<Crate>();
        public List<T> GetCrates<T>() where T : Crate => Crates.OfType<T>().ToList();
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string ElementName { get; set; }
        /// <summary>
        /// This stub drops the colour; BoneMenu keeps it and draws the element in it.
        /// </summary>
        public Element(string name, Color color) { ElementName = name; }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public class BoolElement : Element
    {
        private bool _value;
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { _value = value; _callback = callback; }

        /// <summary>Setting it runs the callback, as a player's change would.</summary>
        public bool Value { get => _value; set { _value = value; _callback?.Invoke(value); } }
    }

    public class IntElement : Element
    {
        private readonly Action<int> _callback;
        public int Value { get; private set; }
        public int MinValue { get; }
        public int MaxValue { get; }

        /// <summary>
        /// This stub ignores increment, so SetValue can jump to any value within the clamp, whereas
        /// BoneMenu steps the value by increment.
        /// </summary>
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; MinValue = min; MaxValue = max; _callback = callback; }

        public void SetValue(int v) { Value = Math.Clamp(v, MinValue, MaxValue); _callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        public float Value { get; private set; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; MinValue = min; MaxValue = max; _callback = callback; }

        public void SetValue(float v) { Value = Math.Clamp(v, MinValue, MaxValue); _callback?.Invoke(Value); }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public Enum Value { get; private set; }
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public void SetValue(Enum v) { Value = v; _callback?.Invoke(v); }
    }

    public class Page : Element
    {
        public static Page Root { get; private set; } = new Page("Root", Color.white);
        public Page Parent { get; private set; }
        public readonly List<Element> Elements = new List<Element>();

        public Page(string name, Color color) : base(name, color) { }

        internal static void Reset() => Root = new Page("Root", Color.white);

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name, color) { Parent = this };
            if (createLink) Elements.Add(p);
            return p;
        }

        private T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
            Add(new IntElement(name, color, value, increment, min, max, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public void RemoveAll() => Elements.Clear();
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public string Text { get; set; }
        public NotificationText(string text, Color color, bool richText = false) { Text = text; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// This stub prints one line instead of showing a popup, and it never reads PopupLength,
        /// Type or ShowTitleOnPopup.
        /// </summary>
        public static void Send(Notification n) => Stubs.Output.Line($"[popup] {n.Title?.Text}: {n.Message?.Text}");
    }
}
