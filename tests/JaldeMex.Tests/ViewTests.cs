/*
 * Tests the view features through HostRun. It covers the handheld camera (screen, grab and
 * release, photo file, follow modes), the loading-screen video (saving the link, playing,
 * stopping, and switching with level changes) and night vision (ambient boost, IR lasers, thermal
 * heat glows, and the forehead-grip toggle). Positions are checked with Near against scene lines.
 * Saved menu values are checked by quitting and opening a new HostRun on the same folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace JaldeMex.Tests
{
    public class ViewTests
    {
        private const string Cam = "JaldeMex|Camera|";
        private const string Vid = "JaldeMex|Loading Video";
        private const string Nv = "JaldeMex|Gear|Night Vision|";

        /// <summary>
        /// Fails when the parsed position is 0.03 m or more from the expected point, and shows the
        /// scene line in the message.
        /// </summary>
        private static void Near(float x, float y, float z, string sceneLine)
        {
            var p = HostRun.Position(sceneLine);
            Assert.True((p - new Vector3(x, y, z)).magnitude < 0.03f, sceneLine);
        }

        [Fact]
        public void CameraShowsItsScreenIsCarriedAndTakesAPhoto()
        {
            var run = new HostRun();
            // High quality gives a 640x360 screen texture. The camera appears at (0, 1.55, 1.5).
            run.Do($"set {Cam}Screen Quality High\nset {Cam}Camera ON / OFF on\nwait 0.1");
            Near(0, 1.55f, 1.5f, run.Scene("JaldeMex_Camera"));
            Assert.Contains("texture 640x360", run.Scene("JaldeMex_Camera/Quad"));
            // The view sits 0.1 m out on the lens side, toward the player.
            Near(0, 1.55f, 1.4f, run.Scene("JaldeMex_CameraView"));

            // Grip within 0.3 m grabs it; it keeps its offset from the moving hand.
            run.Do("move HandRt 0 1.55 1.3\nbutton right grip 1\nwait 0.1\nmove HandRt 0.3 1.2 0.5\nwait 0.1");
            Near(0.3f, 1.2f, 0.7f, run.Scene("JaldeMex_Camera"));

            var shot = run.Do("button right trigger 1\nwait 0.1");
            // Substring(24) removes the 24-character "[JaldeMex] Photo saved: " prefix and leaves
            // the file path.
            var saved = shot.Single(l => l.StartsWith("[JaldeMex] Photo saved: ")).Substring(24);
            Assert.Equal(Path.Combine(run.Folder, "GameData", "JaldeMex_Photos"), Path.GetDirectoryName(saved));
            Assert.Matches(new Regex(@"^JaldeMex_\d{8}_\d{6}\.png$"), Path.GetFileName(saved));
            var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(saved));
            // The saved photo is 1920x1080, larger than the 640x360 on-screen texture.
            Assert.Equal((1920, 1080), (img.Width, img.Height));

            // Release drops it where it is.
            run.Do("button right grip 0\nwait 0.1\nmove HandRt 0 1 0\nwait 0.1");
            Near(0.3f, 1.2f, 0.7f, run.Scene("JaldeMex_Camera"));
        }

        [Fact]
        public void CameraModesFollowChestAndHeadAndPhotoNeedsItOn()
        {
            var run = new HostRun();
            // Taking a photo while the camera is off only shows a popup.
            Assert.Contains(run.Do($"press {Cam}Take Photo"), l => l == "[popup] Camera: Turn the camera on first");

            run.Do($"set {Cam}Camera ON / OFF on\nset {Cam}Camera Mode ChestFirstPerson\nwait 1");
            // The first chest-like body of the rig (Spine) plus 0.16 m ahead.
            Near(0, 1.15f, 0.16f, run.Scene("JaldeMex_Camera"));

            // Selfie Distance of 200 cm puts the camera 2 m out at z = 2. After 3 s it has settled
            // there.
            run.Do($"set {Cam}Selfie Distance (cm) 200\nset {Cam}Camera Mode Selfie\nwait 3");
            Near(0, 1.5f, 2f, run.Scene("JaldeMex_Camera"));
            // It faces the head: the lens (+z) is on the head's side of the body.
            Assert.True(HostRun.Position(run.Scene("JaldeMex_Camera/Sphere")).z < 1.95f);
        }

        [Fact]
        public void LoadingVideoSavesLinkPlaysOnLoadingLevelsAndStopsElsewhere()
        {
            var run = new HostRun();
            // The link is saved even though it does not end in .mp4, with a warning. The menu then
            // shows it.
            var saved = run.Do($"clipboard http://example.com/clip\npress {Vid}|Use Clipboard Link\nmenu");
            Assert.Contains("[popup] Loading Video: Saved, but it should be a direct .mp4 link", saved);
            Assert.Contains($"{Vid}|Link: http://example.com/clip  function", saved);

            run.Do($"set {Vid}|Volume % 50\npress {Vid}|Test Play\nwait 0.1");
            var screen = run.Scene("JaldeMex_LoadingVideo");
            Assert.Contains("video http://example.com/clip playing", screen);
            Near(0, 1.7f, 1.6f, screen);
            var player = GameObject.All.First(g => g.name == "JaldeMex_LoadingVideo").GetComponent<UnityEngine.Video.VideoPlayer>();
            // Volume 50% becomes a volume of 0.5 on the player's audio source.
            Assert.Equal(0.5f, player.TargetAudioSource.volume);
            run.Do($"press {Vid}|Stop\nwait 0.1");
            Assert.Null(run.Scene("JaldeMex_LoadingVideo"));

            // A loading level starts the video by itself once the toggle is on, and a normal level
            // removes it.
            run.Do($"set {Vid} ON / OFF on\nlevel Host.Levels.Menu Loading Screen\nwait 0.1");
            Assert.Contains("playing", run.Scene("JaldeMex_LoadingVideo"));
            run.Do("level Host.Levels.Arena Arena\nwait 0.1\nquit");
            Assert.Null(run.Scene("JaldeMex_LoadingVideo"));

            // The toggle and the link both survive the restart.
            var menu = new HostRun(run.Folder).Do("menu");
            Assert.Contains($"{Vid} ON / OFF  bool on", menu);
            Assert.Contains($"{Vid}|Link: http://example.com/clip  function", menu);
        }

        [Fact]
        public void LoadingVideoRefusesNonLinksAndNeedsOne()
        {
            var run = new HostRun();
            // Text with no link is refused and leaves the link at none, so Test Play then asks for
            // one and creates no screen.
            var lines = run.Do($"clipboard not a link\npress {Vid}|Use Clipboard Link\npress {Vid}|Test Play\nmenu");
            Assert.Contains("[popup] Loading Video: Your clipboard has no link", lines);
            Assert.Contains("[popup] Loading Video: Set a video link first", lines);
            Assert.Contains($"{Vid}|Link: none  function", lines);
            Assert.Null(run.Scene("JaldeMex_LoadingVideo"));
        }

        /// <summary>
        /// The first night-vision object's shared material texture, compared by reference to tell
        /// whether the overlay was rebuilt.
        /// </summary>
        private static Texture Overlay() =>
            GameObject.All.First(g => g.name == "JaldeMex_NightVision").GetComponent<Renderer>().sharedMaterial.mainTexture;

        [Fact]
        public void NightVisionLightsUpShowsHeatAndHidesIrLasersWhenOff()
        {
            var run = new HostRun();
            // IR lasers stay hidden while the goggles are off.
            run.Do($"set {Nv}IR Lasers (only seen in goggles) on\nwait 0.1");
            Assert.Contains("renderer off", run.Scene("LaserSight"));

            var on = run.Do($"set {Nv}Night Vision ON / OFF on\nwait 0.1\nscene JaldeMex_NightVision");
            // The next-to-last line of the output reports the boosted ambient light. The last line
            // is the goggle object, placed at (0, 1.7, 1.5).
            Assert.Equal("ambient light RGBA(0.47, 0.47, 0.47, 1.00) intensity 2", on[^2]);
            Assert.Contains("on | (0.00, 1.70, 1.50)", on[^1]);
            Assert.Contains("light on", run.Scene("JaldeMex_NVLight"));
            Assert.Contains("renderer on", run.Scene("LaserSight"));

            var twoTubes = Overlay();
            // Changing the tube count rebuilds the overlay texture. Thermal mode with a 20 m range
            // switches the helper light off.
            run.Do($"set {Nv}Goggle Tubes: 1 / 2 / 4 / 8 Four\nset {Nv}Vision: Green / Thermal Thermal\nset {Nv}Thermal Range (m) 20\nwait 0.6");
            Assert.NotSame(twoTubes, Overlay());
            Assert.Contains("light off", run.Scene("JaldeMex_NVLight"));
            // The player's own rig gives no heat; the heavy truck does, the helicopter 40 m off is out of range.
            var glows = run.Do("scene JaldeMex_HeatGlow").Skip(1).Where(l => l.Contains("| on |")).ToList();
            // Only the truck near (6, 1, 0) glows. The wait of 0.6 s gives the glows time to
            // update.
            Assert.Single(glows);
            Near(6, 1, 0, glows[0]);

            // A new level brings its own lighting, which the goggles boost anew and give back when off.
            run.Do("level Host.Levels.Arena Arena\nwait 0.1");
            var off = run.Do($"set {Nv}Night Vision ON / OFF off\nwait 0.1\nscene JaldeMex_HeatGlow");
            // Switching off after a level change restores that level's own ambient light, not the
            // light captured before it.
            Assert.Equal("ambient light RGBA(0.20, 0.20, 0.20, 1.00) intensity 1", off[^2]);
            Assert.Contains("| off |", off[^1]);
            Assert.Contains("renderer off", run.Scene("LaserSight"));
        }

        [Fact]
        public void NightVisionGripAtForeheadTogglesItAndTheMenuFollows()
        {
            var run = new HostRun();
            // A grip away from the head does nothing.
            Assert.DoesNotContain(run.Do("button left grip 1\nwait 0.1\nbutton left grip 0\nwait 0.1"), l => l.StartsWith("[popup] Night Vision"));

            // At y = 1.83 the hand is at the forehead. Assert.Single requires the ON popup exactly
            // once for one grip.
            var on = run.Do("move HandLf 0 1.83 0\nbutton left grip 1\nwait 0.1\nmenu");
            Assert.Single(on, "[popup] Night Vision: Night vision ON");
            Assert.Contains($"{Nv}Night Vision ON / OFF  bool on", on);

            // The grip must be released and pressed again to toggle back. The menu entry follows
            // the gesture both ways.
            var off = run.Do("button left grip 0\nwait 0.7\nbutton left grip 1\nwait 0.1\nmenu");
            Assert.Contains("[popup] Night Vision: Night vision OFF", off);
            Assert.Contains($"{Nv}Night Vision ON / OFF  bool off", off);
        }
    }
}
