using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace JaldeMex;

/// <summary>
/// Gun camo skins, applied to the held gun from the BoneMenu.
///
/// Each skinned gun gets its own material copies, so the game's shared assets stay
/// untouched. Turning Gun Skins off puts every gun back.
///
/// MY PICTURE loads any png or jpg you drop in the folder this prints when the mod
/// starts.
/// </summary>
public class GunSkinSystem
{
    private MelonPreferences_Entry<bool> _enabledPref;
    private readonly MelonLogger.Instance _log;

    /// <summary>
    /// Starts true, but BuildMenu overwrites it with the saved preference.
    /// </summary>
    private bool _enabled = true;

    private Picker _picker;

    private CamoPreset _preset = CamoPreset.Woodland;
    private Texture2D _pictureTex;
    /// <summary>
    /// Repeats per axis. It is read when a skin is switched on, so a new value only reaches guns
    /// skinned or toggled after the change.
    /// </summary>
    private int _tiling = 1;

    // --- per gun state -----------------------------------------------------
    // Instead of swapping the whole shared material asset, which would also skin every
    // gun of the same kind, we give each skinned gun its own copy and find the right
    // texture slot on it.
    private class Slot
    {
        public Material Mat; // the gun's own copy of the material, skinned guns only
        public string Prop; // which texture slot holds the gun's texture
        public Texture Original; // what it used to be, to put it back
        /// <summary>
        /// Put back along with Original, because switching a skin on overwrites the scale with the
        /// tiling.
        /// </summary>
        public Vector2 OriginalScale;
    }

    private class SkinEntry
    {
        public Gun Gun;
        /// <summary>
        /// One texture shared by every slot of this gun. It is a cached camo or the picture
        /// texture, and the entry never owns it.
        /// </summary>
        public Texture Applied;
        public readonly List<Slot> Slots = new List<Slot>();
    }

    /// <summary>
    /// Find keeps this to one entry per gun, so applying again replaces the skin instead of
    /// stacking it.
    /// </summary>
    private readonly List<SkinEntry> _skins = new List<SkinEntry>();
    private readonly Dictionary<CamoPreset, Texture2D> _cache = new Dictionary<CamoPreset, Texture2D>();
    /// <summary>
    /// Seconds until the next stale-gun sweep in Update. The first sweep runs a second after start.
    /// </summary>
    private float _cleanTimer = 1f;

    public GunSkinSystem(MelonLogger.Instance log) => _log = log;

    // The texture properties we look for, most common first. Found by check, not
    // guessed, so whatever this says is what we replace.
    private static readonly string[] TexProps =
    {
        "_BaseMap", "_BaseColorMap", "_MainTex", "_Albedo", "_AlbedoMap", "_Diffuse", "_ColorMap"
    };

    public void BuildMenu(Page root)
    {
        var cat = MelonPreferences.CreateCategory("JaldeMex_GunSkins");
        _enabledPref = cat.CreateEntry("Enabled", true);
        // Read before the toggle is built, so the toggle shows the saved state.
        _enabled = _enabledPref.Value;

        root.CreateBool("Gun Skins ON / OFF", Color.green, _enabled, v =>
        {
            _enabled = v; _enabledPref.Value = v; MelonPreferences.Save();
            // Entries stay in the list while skins are off, so switching back on reskins each gun
            // with its own texture without holding it again.
            foreach (var s in _skins) SetOn(s, v);
            Popup(v ? "Gun skins ON" : "Gun skins OFF",
                  v ? Color.green : Color.red,
                  v ? NotificationType.Success : NotificationType.Warning);
        });

        var page = root.CreatePage("Gun Camo Skins", Color.cyan);
        page.CreateEnum("Skin", Color.white, _preset, v => _preset = (CamoPreset)v);
        // Starts at 1, steps by 1 and is limited to 1 to 8.
        page.CreateInt("Pattern Tiling", Color.yellow, _tiling, 1, 1, 8,
            v => _tiling = v);
        page.CreateFunction("Apply Skin To Held Gun", Color.green, ApplyToHeld);
        page.CreateFunction("Remove Skin From Held Gun", Color.red, RemoveFromHeld);
        page.CreateFunction("Remove Skin From ALL Guns", Color.red, RemoveFromAll);

        var mine = page.CreatePage("Pick Picture File", Color.magenta);
        _picker = new Picker
        {
            Page = mine, Items = PictureItems,
            OnPick = (label, path) => LoadPicture(label, path)
        };
        _picker.Refresh();
        page.CreateFunction("Rescan Picture Folders", Color.cyan, () => _picker.Refresh());

        try
        {
            // Index 0 is the persistentDataPath folder, the only one this creates. A failure here
            // only loses the log line.
            var folder = Folders()[0];
            Directory.CreateDirectory(folder);
            _log.Msg("Gun camo pictures: put .png or .jpg files in " + folder);
        }
        catch { }
    }

    public void Update()
    {
        _cleanTimer -= Time.deltaTime;
        // Sweep once a second instead of every frame.
        if (_cleanTimer > 0f) return;
        _cleanTimer = 1f;

        _skins.RemoveAll(e =>
        {
            // A gun that's gone or switched off is dropped, with its materials put back first in
            // case it comes back active.
            if (e.Gun == null || !e.Gun.gameObject.activeInHierarchy)
            {
                SetOn(e, false);
                return true;
            }
            return false;
        });
    }

    public void Dispose()
    {
        // Restore the slots before destroying textures, so no material is left pointing at a
        // destroyed one.
        foreach (var e in _skins) SetOn(e, false);
        _skins.Clear();
        foreach (var t in _cache.Values) if (t != null) UnityEngine.Object.Destroy(t);
        _cache.Clear();
        if (_pictureTex != null) UnityEngine.Object.Destroy(_pictureTex);
        _pictureTex = null;
    }

    private Gun GetHeldGun()
    {
        // Any exception here reads as no gun held.
        try
        {
            // The right hand wins when both hands hold a gun.
            var g = Player.GetComponentInHand<Gun>(Player.RightHand);
            if (g != null) return g;
            return Player.GetComponentInHand<Gun>(Player.LeftHand);
        }
        catch { return null; }
    }

    private SkinEntry Find(Gun g)
    {
        foreach (var e in _skins) if (e.Gun == g) return e;
        return null;
    }

    private void ApplyToHeld()
    {
        var gun = GetHeldGun();
        if (gun == null) { Popup("Hold a gun first", Color.yellow, NotificationType.Warning); return; }

        var tex = GetTexture(_preset);
        if (tex == null)
        {
            Popup(_preset == CamoPreset.MyPicture ? "Pick a picture file first" : "Couldn't make that skin",
                Color.yellow, NotificationType.Warning);
            return;
        }
        if (ApplyToGun(gun, tex))
            Popup(_enabled ? "Skin applied to this gun" : "Applied, but Gun Skins is OFF in the main menu",
                  Color.green, NotificationType.Success);
    }

    private void RemoveFromHeld()
    {
        var gun = GetHeldGun();
        if (gun == null) { Popup("Hold a gun first", Color.yellow, NotificationType.Warning); return; }
        var e = Find(gun);
        // Holding a gun with no skin does nothing and shows no popup.
        if (e == null) return;
        // Restore before dropping the entry, or the gun keeps the skin with nothing left to undo
        // it.
        SetOn(e, false); _skins.Remove(e);
        Popup("Skin removed from this gun", Color.white, NotificationType.Information);
    }

    private void RemoveFromAll()
    {
        foreach (var e in _skins) SetOn(e, false);
        _skins.Clear();
        Popup("Skins removed from all guns", Color.white, NotificationType.Information);
    }

    private static string FindProp(Material m)
    {
        // The first match in TexProps order wins, so a material with both _BaseMap and _MainTex
        // gets _BaseMap.
        foreach (var p in TexProps)
            if (m.HasProperty(p)) return p;
        return null;
    }

    // Puts the skin onto, or back off of, every slot a gun has.
    private void SetOn(SkinEntry e, bool on)
    {
        foreach (var s in e.Slots)
        {
            // Skips a material that has since been destroyed.
            if (s.Mat == null) continue;
            // The try is per slot, so one failing slot doesn't stop the rest.
            try
            {
                if (on)
                {
                    s.Mat.SetTexture(s.Prop, e.Applied);
                    s.Mat.SetTextureScale(s.Prop, new Vector2(_tiling, _tiling));
                }
                else
                {
                    s.Mat.SetTexture(s.Prop, s.Original);
                    s.Mat.SetTextureScale(s.Prop, s.OriginalScale);
                }
            }
            catch { }
        }
    }

    // Gives each of the gun's renderers its own material copies, then skins those.
    private bool ApplyToGun(Gun gun, Texture tex)
    {
        var entry = Find(gun);
        // Restore first. Otherwise the Originals recorded below would capture the old skin, and
        // removing the skin later would bring that skin back.
        if (entry != null) SetOn(entry, false);
        else { entry = new SkinEntry { Gun = gun }; _skins.Add(entry); }
        entry.Slots.Clear();

        int logged = 0;
        foreach (var r in gun.GetComponentsInChildren<Renderer>())
        {
            if (r == null) continue;
            if (r.gameObject.name.Contains("JaldeMex_GunCamo")) continue;
            if (r.TryCast<LineRenderer>() != null) continue;

            var mats = r.materials; // reading this gives the renderer its own copies
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                var prop = FindProp(m);
                if (prop == null)
                {
                    // Only the first three per apply are logged, so a gun with many such materials
                    // can't flood the log.
                    if (logged++ < 3) _log.Msg("Gun material with no known texture slot. Shader: " + m.shader.name);
                    continue;
                }
                entry.Slots.Add(new Slot { Mat = m, Prop = prop, Original = m.GetTexture(prop), OriginalScale = m.GetTextureScale(prop) });
            }
        }

        // Nothing skinnable, so drop the entry. If the gun was skinned before, it was already
        // restored above.
        if (entry.Slots.Count == 0)
        {
            _skins.Remove(entry);
            Popup("Couldn't find this gun's texture slot", Color.yellow, NotificationType.Warning);
            return false;
        }
        entry.Applied = tex;
        // With Gun Skins off the slots are still recorded, so turning skins on later skins this
        // gun.
        if (_enabled) SetOn(entry, true);
        return true;
    }

    // --- camos and pictures -------------------------------------------------
    private Texture GetTexture(CamoPreset p)
    {
        // This stays null until a picture is loaded, and ApplyToHeld reports that case.
        if (p == CamoPreset.MyPicture) return _pictureTex;
        // A destroyed cached texture counts as missing and is made again.
        if (_cache.TryGetValue(p, out var t) && t != null) return t;
        t = MakeCamo(p);
        _cache[p] = t;
        return t;
    }

    private static readonly System.Random Rng = new System.Random();

    private static Texture2D MakeCamo(CamoPreset preset)
    {
        // 256 x 256, so one camo is 65,536 pixels.
        int size = 256;
        var pixels = new Color[size * size];

        // a fresh random offset every time, so making the same camo again actually
        // looks different instead of drawing the same one all over again
        float px = (float)Rng.NextDouble() * 100f;

        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // two layers of noise. the first is big blobby patches, the second is
            // small detail mixed in on top, which is the thing that makes them look
            // like real camo and not just a slap of green
            float u = x / (float)size, v = y / (float)size;
            // The weights add to 1, so n stays in the same range as a single Perlin sample. The
            // +40 offset keeps the detail layer from lining up with the patches.
            float n = 0.6f * Mathf.PerlinNoise(px + u * 5f, px + v * 5f)
                    + 0.4f * Mathf.PerlinNoise(px + 40f + u * 11f, px + 40f + v * 11f);

            Color c;
            switch (preset)
            {
                case CamoPreset.Woodland:
                    // Four bands, darkest for the lowest n. For example, n = 0.45 gives the second
                    // green.
                    c = n < 0.38f ? new Color(0.08f, 0.10f, 0.06f)
                      : n < 0.5f ? new Color(0.18f, 0.28f, 0.12f)
                      : n < 0.62f ? new Color(0.30f, 0.40f, 0.18f)
                      : new Color(0.38f, 0.30f, 0.18f);
                    break;

                case CamoPreset.Desert:
                    c = n < 0.4f ? new Color(0.55f, 0.45f, 0.30f)
                      : n < 0.55f ? new Color(0.72f, 0.62f, 0.42f)
                      : new Color(0.82f, 0.74f, 0.55f);
                    break;

                case CamoPreset.Snow:
                    // a thin grey speckle here and there, so a snow camo isn't just
                    // a perfectly flat white square
                    c = n > 0.62f ? new Color(0.80f, 0.84f, 0.88f) : new Color(0.94f, 0.96f, 0.98f);
                    break;

                case CamoPreset.Arctic:
                    // blue grey shadows first, white snow on top
                    c = n > 0.72f ? new Color(0.45f, 0.52f, 0.60f)
                      : n > 0.55f ? new Color(0.62f, 0.70f, 0.78f)
                      : new Color(0.90f, 0.93f, 0.96f);
                    break;

                case CamoPreset.Tiger:
                {
                    // stripes that curve and break up, instead of straight lines
                    float stripe = Mathf.PerlinNoise(px + u * 4f, px + v * 4f);
                    // Across the width the phase covers 9 half-turns, which is 4.5 stripes. Down
                    // the height it covers 8 stripes, and the stripe noise bends them. Values of w
                    // above 0.55 are the dark stripe cores.
                    float w = Mathf.Sin((u * 9f + v * 16f + stripe * 5f) * Mathf.PI);
                    c = w > 0.55f ? new Color(0.05f, 0.05f, 0.04f)
                      : n > 0.5f ? new Color(0.30f, 0.35f, 0.15f)
                      : new Color(0.50f, 0.42f, 0.22f);
                    break;
                }

                case CamoPreset.OrangeTiger:
                {
                    // the black stripes stretch out long and wander, like a tiger's
                    // actual stripes, rather than being small evenly-spaced dashes
                    float streak = 0.55f * Mathf.PerlinNoise(px + u * 3f, px + v * 14f)
                                + 0.45f * Mathf.PerlinNoise(px + 20f + u * 9f, px + 20f + v * 30f);
                    c = streak < 0.46f ? new Color(0.03f, 0.02f, 0.02f)
                      : new Color(0.80f, 0.45f, 0.12f);
                    // The 0.46 to 0.50 band puts a darker orange rim between a black stripe and
                    // the orange.
                    if (streak >= 0.46f && streak < 0.50f) c = new Color(0.55f, 0.30f, 0.08f);
                    break;
                }

                case CamoPreset.BloodRed:
                {
                    // long streaks of dark red through a load of strokes and rough spots
                    float big = Mathf.PerlinNoise(px + u * 4f, px + v * 4f);
                    // 1 - |2p - 1| peaks at 1 where the noise crosses 0.5 and falls to 0 at its
                    // extremes, which gives thin ridges.
                    float fold = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(px + 30f + u * 10f, px + 30f + v * 10f) - 1f);
                    float blob = Mathf.PerlinNoise(px + 70f + u * 40f, px + 70f + v * 40f);

                    // The blend stays 0 up to big of about 0.17 and reaches full dark red at big =
                    // 1.
                    c = Color.Lerp(new Color(0.72f, 0.42f, 0.42f), new Color(0.50f, 0.12f, 0.12f),
                        Mathf.Clamp01(big * 1.2f - 0.2f));
                    c = Color.Lerp(c, new Color(0.85f, 0.60f, 0.58f), fold * 0.25f);

                    // occasional really dark spots, like scars
                    if (blob > 0.72f) c = Color.Lerp(c, new Color(0.35f, 0.04f, 0.04f), 0.8f);

                    // the middle of the texture is the lightest part, pale pink
                    float mid = 1f - Mathf.Abs(v - 0.5f) * 1.2f;
                    // mid is 1 at v = 0.5. The blend starts only within 0.375 of the middle and
                    // peaks at 0.225 there.
                    c = Color.Lerp(c, new Color(0.90f, 0.60f, 0.60f), Mathf.Clamp01(mid - 0.55f) * 0.5f);
                    break;
                }

                case CamoPreset.Gold:
                {
                    // wavy gold streaks with light and dark gold shaded together,
                    // like melted gold, with the odd extra bright fleck on top
                    float wavy = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(px + u * 6f, px + v * 6f) - 1f);
                    float fine = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(px + 15f + u * 14f, px + 15f + v * 14f) - 1f);
                    float colour = Mathf.PerlinNoise(px + 33f + u * 3f, px + 33f + v * 3f);

                    // For example, wavy 0.8, fine 0.5 and colour 0.5 give 0.4 + 0.15 + 0.2 - 0.25
                    // = 0.5, halfway between dark and light gold.
                    float mix = Mathf.Clamp01(wavy * 0.5f + fine * 0.3f + colour * 0.4f - 0.25f);
                    c = Color.Lerp(new Color(0.72f, 0.45f, 0.05f), new Color(1.00f, 0.86f, 0.35f), mix);
                    // Only ridge tops above 0.93 get the bright fleck.
                    if (wavy > 0.93f) c = Color.Lerp(c, new Color(1.00f, 0.96f, 0.70f), 0.6f);
                    break;
                }

                default:
                    // Used by presets without their own case.
                    c = n < 0.4f ? new Color(0.12f, 0.2f, 0.07f)
                      : n < 0.6f ? new Color(0.30f, 0.35f, 0.12f)
                      : new Color(0.45f, 0.42f, 0.2f);
                    if ((x % 14 < 2 || y % 14 < 2) && n > 0.35f)
                        c = Color.Lerp(c, new Color(0.40f, 0.36f, 0.20f), 0.7f);
                    break;
            }

            // Forces full opacity, whatever the blends produced.
            c.a = 1f;
            pixels[y * size + x] = c;
        }

        // true builds mipmaps, and Apply uploads the pixels and fills those mip levels in.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.SetPixels(pixels);
        // Repeat lets tiling above 1 repeat the pattern instead of stretching the edge pixels.
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        return tex;
    }

    // A folder of our own in the app's data, one in UserData which is always
    // writable, and on Android the common /sdcard folders, because some phone file
    // browsers can't see the app's own private folder.
    private static List<string> Folders()
    {
        var f = new List<string>();
        // This must stay first, because BuildMenu creates and announces Folders()[0].
        f.Add(Path.Combine(Application.persistentDataPath, "JaldeMex_Camos"));
        f.Add(Path.Combine(Environment.CurrentDirectory, "UserData", "JaldeMex_Camos"));
        if (Application.platform == RuntimePlatform.Android)
        {
            f.Add("/sdcard/Download");
            f.Add("/sdcard/Pictures");
            f.Add("/sdcard/Oculus/Screenshots");
        }
        return f;
    }

    private List<(string name, string path)> PictureItems()
    {
        var files = new List<FileInfo>();
        foreach (var folder in Folders())
        {
            try
            {
                // Missing folders are skipped, and the per-folder catch means an unreadable folder
                // only loses its own files.
                if (!Directory.Exists(folder)) continue;
                foreach (var path in Directory.GetFiles(folder))
                {
                    // Lowercased so .PNG and .JPG match too.
                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") files.Add(new FileInfo(path));
                }
            }
            catch { }
        }
        // newest first, capped, so a folder full of screenshots doesn't take forever
        files.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return files.Take(200).Select(fi => (fi.Name, fi.FullName)).ToList();
    }

    private void LoadPicture(string name, string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // The limit is 8,000,000 bytes, checked before the file is read into memory.
            if (fi.Length > 8_000_000) { Popup("That picture is bigger than 8 MB", Color.yellow, NotificationType.Warning); return; }

            var bytes = File.ReadAllBytes(path);
            // 2 x 2 is a placeholder, because LoadImage resizes the texture to the picture.
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                Popup("Couldn't read that picture", Color.red, NotificationType.Error);
                return;
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            // A gun still skinned with the old picture keeps it.
            if (_pictureTex != null && !_skins.Exists(e => e.Applied == _pictureTex)) UnityEngine.Object.Destroy(_pictureTex);
            _pictureTex = tex;
            // Switching to MyPicture makes later Apply Skin presses use this picture.
            _preset = CamoPreset.MyPicture;

            // put it on whatever's in the hand right now, otherwise it just sits in
            // the cache and nothing changes until they notice the skin is still old.
            var gun = GetHeldGun();
            if (gun != null && ApplyToGun(gun, tex))
                Popup("Applied " + name + " to this gun", Color.green, NotificationType.Success);
            else
                Popup("Loaded " + name + ". Hold a gun and press Apply Skin",
                      Color.green, NotificationType.Success);
        }
        catch (Exception ex)
        {
            _log.Warning("Couldn't load the picture " + path + ": " + ex.Message);
            Popup("Couldn't load that picture", Color.red, NotificationType.Error);
        }
    }

    private void Popup(string text, Color color, NotificationType type)
    {
        // A failing notification never breaks the action that sent it.
        try
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Gun Skins", color),
                Message = new NotificationText(text, color),
                PopupLength = 1.5f, ShowTitleOnPopup = true, Type = type
            });
        }
        catch { }
    }
}
