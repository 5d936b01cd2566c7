/*
 * Checks the gun camo and gun skin features end to end by sending newline-separated command
 * scripts to a HostRun and reading back its output lines and scene listings. Each test starts its
 * own HostRun. Saved settings are checked by quitting and opening a new HostRun on the same
 * folder. Camo is judged by the vertex count and size of the JaldeMex_GunCamo mesh. Skins are
 * judged by the texture size on the Pistol/Frame object. Picture tests write real PNG files into
 * the run's picture folder, and that folder must be rescanned before the menu lists them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JaldeMex.Tests
{
    public class GunLookTests
    {
        /// <summary>
        /// Menu entries are addressed by their pipe-joined path, so these prefixes plus an entry
        /// name form one complete menu path.
        /// </summary>
        private const string Camo = "JaldeMex|Gun Mods|";
        private const string Skins = "JaldeMex|Gun Camo Skins|";

        /// <summary>
        /// Directory.CreateDirectory returns the existing folder without failing, so every call
        /// yields the same GameData/JaldeMex_Camos path under this run's folder.
        /// </summary>
        private static string Pictures(HostRun run) => Directory.CreateDirectory(Path.Combine(run.Folder, "GameData", "JaldeMex_Camos")).FullName;

        /// <summary>
        /// The pixel buffer is w*h*4 zero bytes, one byte per RGBA component, so the image is fully
        /// transparent black. The write time is pushed minutesAgo minutes into the past so tests
        /// control which file counts as newest: 0 is newest.
        /// </summary>
        private static void Png(string path, int w, int h, int minutesAgo = 0)
        {
            using (var f = File.Create(path))
                new StbImageWriteSharp.ImageWriter().WritePng(new byte[w * h * 4], w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
        }

        /// <summary>
        /// Returns the text after " texture " on the frame's scene line. The bare pistol reads
        /// "8x8" in these tests and a preset skin reads "256x256".
        /// </summary>
        private static string Texture(HostRun run) => run.Scene("Pistol/Frame").Split(" texture ")[1];

        [Fact]
        public void CamoOfEachStyleLandsOnThePistolAndComesOff()
        {
            var run = new HostRun();
            // Density is set once, so every style in the loop is built at the same density.
            run.Do("hold right Pistol\nset " + Camo + "Camo Density 100");
            foreach (var (style, few) in new[] { ("Woodland", 300), ("Desert", 300), ("Ghillie", 1000) })
            {
                var said = run.Do($"set {Camo}Camo Style {style}\npress {Camo}Apply Camo To Held Gun");
                Assert.Contains("[popup] Gun Mods: Camo applied to this gun", said);
                // Skip(1) drops the first line of the listing, and Single then requires exactly
                // one camo object, so a new style must replace the previous camo rather than add
                // to it.
                var camo = run.Do("scene JaldeMex_GunCamo").Skip(1).Single().Split(" | ");
                Assert.EndsWith("Pistol/JaldeMex_GunCamo", camo[0]);
                Assert.Equal("on", camo[1]);
                int vertices = int.Parse(camo.Single(p => p.StartsWith("mesh ")).Split(' ')[1]);
                // For Woodland and Desert, few is the exact vertex count (300). For Ghillie it is
                // only a lower bound (more than 1000).
                if (style == "Ghillie") Assert.True(vertices > few); else Assert.Equal(few, vertices);
            }
            // Re-applying replaces the camo at its first size, measured from the gun alone.
            float Size() => UnityEngine.GameObject.All.Single(g => g.name == "JaldeMex_GunCamo").GetComponent<UnityEngine.MeshFilter>().sharedMesh.bounds.size.magnitude;
            float first = Size();
            // Two applies in a row must not grow the mesh. With a first size of 0.5, the check
            // allows 0.4 to 0.6.
            run.Do($"press {Camo}Apply Camo To Held Gun\npress {Camo}Apply Camo To Held Gun");
            Assert.InRange(Size(), first * 0.8f, first * 1.2f);
            run.Do("set JaldeMex|Gun Camo ON / OFF off");
            // Switching off leaves the object in the scene, marked off, so the toggle hides the
            // camo without destroying it.
            Assert.Contains("| off |", run.Scene("JaldeMex_GunCamo"));
            run.Do("set JaldeMex|Gun Camo ON / OFF on");
            Assert.Contains("| on |", run.Scene("JaldeMex_GunCamo"));
            run.Do($"press {Camo}Remove Camo From Held Gun");
            // Remove destroys the object outright, so the scene lookup returns null.
            Assert.Null(run.Scene("JaldeMex_GunCamo"));
            run.Do($"press {Camo}Apply Camo To Held Gun\npress {Camo}Remove Camo From ALL Guns");
            Assert.Null(run.Scene("JaldeMex_GunCamo"));

            // Quitting with the toggle off stores it, and the new HostRun on the same folder must
            // read it back as off.
            run.Do("set JaldeMex|Gun Camo ON / OFF off\nquit");
            var again = new HostRun(run.Folder);
            Assert.Contains("JaldeMex|Gun Camo ON / OFF  bool off", again.Do("menu"));
            // Applying while the toggle is saved off still attaches camo but leaves it hidden, and
            // the popup explains why.
            Assert.Contains("[popup] Gun Mods: Applied, but Gun Camo is OFF in the main menu",
                again.Do($"hold right Pistol\npress {Camo}Apply Camo To Held Gun"));
            Assert.Contains("| off |", again.Scene("JaldeMex_GunCamo"));
        }

        [Fact]
        public void SkinOfEachPresetAndAPictureLandOnThePistolAndComeOff()
        {
            var run = new HostRun();
            run.Do("hold right Pistol");
            // MyPicture is left out because it needs a picture file. That case is covered in
            // HarmlessMistakesAnswerWithAPopup.
            foreach (var preset in Enum.GetNames(typeof(CamoPreset)).Where(p => p != "MyPicture"))
            {
                var said = run.Do($"set {Skins}Skin {preset}\npress {Skins}Apply Skin To Held Gun");
                Assert.Contains("[popup] Gun Skins: Skin applied to this gun", said);
                Assert.Equal("256x256", Texture(run));
                run.Do($"press {Skins}Remove Skin From Held Gun");
                // Removing the skin restores the gun's own 8x8 texture, so each preset starts from
                // the bare gun.
                Assert.Equal("8x8", Texture(run));
            }

            // The toggle swaps the original texture back without forgetting the skin, which is why
            // turning it on again brings back 256x256.
            run.Do($"press {Skins}Apply Skin To Held Gun\nset JaldeMex|Gun Skins ON / OFF off");
            Assert.Equal("8x8", Texture(run));
            run.Do("set JaldeMex|Gun Skins ON / OFF on");
            Assert.Equal("256x256", Texture(run));
            run.Do($"press {Skins}Remove Skin From ALL Guns");
            Assert.Equal("8x8", Texture(run));

            Png(Path.Combine(Pictures(run), "stripes.png"), 40, 20);
            // The new file appears in the menu only after a rescan.
            run.Do($"press {Skins}Rescan Picture Folders");
            Assert.Contains($"{Skins}Pick Picture File|stripes.png  function", run.Do("menu"));
            // Picking a file while a gun is held applies it at once, at the picture's own 40x20
            // size.
            Assert.Contains("[popup] Gun Skins: Applied stripes.png to this gun", run.Do($"press {Skins}Pick Picture File|stripes.png"));
            Assert.Equal("40x20", Texture(run));
            // A second picture, loaded with no gun in hand, leaves the first on the gun wearing it.
            Png(Path.Combine(Pictures(run), "dots.png"), 30, 10);
            // With the hand empty there is no held gun, so the pick can reach no gun. The short
            // wait lets any delayed work run before the texture is checked again.
            run.Do($"hold right none\npress {Skins}Rescan Picture Folders\npress {Skins}Pick Picture File|dots.png\nwait 0.1");
            Assert.Equal("40x20", Texture(run));

            run.Do("set JaldeMex|Gun Skins ON / OFF off\nquit");
            Assert.Contains("JaldeMex|Gun Skins ON / OFF  bool off", new HostRun(run.Folder).Do("menu"));
        }

        [Fact]
        public void PicturePickerListsTheNewestEightAPage()
        {
            var run = new HostRun();
            // Nine 2x2 pictures, with p{i} aged i minutes, so p0 is newest and p8 is oldest.
            for (int i = 0; i < 9; i++) Png(Path.Combine(Pictures(run), $"p{i}.png"), 2, 2, i);
            run.Do($"press {Skins}Rescan Picture Folders");
            // Keeps the fourth pipe-separated part and cuts it at the double space. For example,
            // "JaldeMex|Gun Camo Skins|Pick Picture File|p0.png  function" gives "p0.png".
            string[] Page() => run.Do("menu").Where(l => l.StartsWith(Skins + "Pick Picture File|"))
                .Select(l => l.Split('|')[3].Split("  ")[0]).ToArray();
            // A page holds eight files, newest first, followed by a Next entry and a page counter.
            // Nine files make two pages.
            Assert.Equal(new[] { "p0.png", "p1.png", "p2.png", "p3.png", "p4.png", "p5.png", "p6.png", "p7.png", "Next >", "Page 1/2" }, Page());
            run.Do($"press {Skins}Pick Picture File|Next >");
            // The second page holds only the ninth, oldest file, with Prev instead of Next.
            Assert.Equal(new[] { "p8.png", "< Prev", "Page 2/2" }, Page());
        }

        [Fact]
        public void HarmlessMistakesAnswerWithAPopup()
        {
            var run = new HostRun();
            // With nothing held, both apply buttons answer with a popup instead of failing.
            Assert.Contains("[popup] Gun Mods: Hold a gun first", run.Do($"press {Camo}Apply Camo To Held Gun"));
            Assert.Contains("[popup] Gun Skins: Hold a gun first", run.Do($"press {Skins}Apply Skin To Held Gun"));
            run.Do("hold right Pistol");
            Assert.Contains("[popup] Gun Skins: Pick a picture file first", run.Do($"set {Skins}Skin MyPicture\npress {Skins}Apply Skin To Held Gun"));

            // A .jpg holding plain text gets past the folder scan but cannot be decoded.
            File.WriteAllText(Path.Combine(Pictures(run), "notes.jpg"), "not a picture");
            // The file is 8,000,001 zero bytes, one byte past eight million, which triggers the
            // size popup.
            File.WriteAllBytes(Path.Combine(Pictures(run), "huge.png"), new byte[8_000_001]);
            run.Do($"press {Skins}Rescan Picture Folders");
            Assert.Contains("[popup] Gun Skins: Couldn't read that picture", run.Do($"press {Skins}Pick Picture File|notes.jpg"));
            Assert.Contains("[popup] Gun Skins: That picture is bigger than 8 MB", run.Do($"press {Skins}Pick Picture File|huge.png"));
            // Neither failed pick changed the pistol's texture.
            Assert.Equal("8x8", Texture(run));
        }
    }
}
