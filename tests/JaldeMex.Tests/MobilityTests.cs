/*
 * Tests the body-movement features by driving stick and button input and head and pelvis positions
 * through HostRun, then reading the positions and velocities of body parts back from scene lines.
 * Prone is held on the right stick by default, and the slide uses a short downward flick on the
 * same stick. So the tests also check how prone and slide share that stick and how a cooldown and
 * speed gate the slide. Fall pose, lean out and their saved toggles are covered too. Each test
 * uses its own HostRun.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JaldeMex.Tests
{
    public class MobilityTests
    {
        private const string ProneSet = "JaldeMex|Mobility|Prone Settings|";
        /// <summary>
        /// The right stick is held fully down for 3.1 s and then released, which is long enough to
        /// toggle prone.
        /// </summary>
        private const string HoldStick = "axis right 0 -1\nwait 3.1\naxis right 0 0\nwait 0.1";
        /// <summary>
        /// The stick is down for only 0.1 s, which is short enough to count as a slide flick.
        /// </summary>
        private const string Flick = "axis right 0 -1\nwait 0.1\naxis right 0 0\nwait 0.1";
        private const string Whoosh = "[sound] slide_whoosh";
        private const string LieOnBack = "move Head 0 1 -0.75\nturn Head 0 70";

        /// <summary>
        /// Three quick presses of the b button on that hand, each 0.05 s down and 0.05 s up, 0.3 s
        /// in all.
        /// </summary>
        private static string Taps(string hand) =>
            string.Concat(Enumerable.Repeat($"button {hand} b 1\nwait 0.05\nbutton {hand} b 0\nwait 0.05\n", 3));

        private static Vector3 At(HostRun run, string name) => HostRun.Position(run.Scene(name));

        private static Vector3 Velocity(HostRun run, string name) => HostRun.Velocity(run.Scene(name));

        [Fact]
        public void ProneHoldLaysBodyAlongFacingCapsCrawlAndStandsUp()
        {
            var run = new HostRun();
            // Turning the head to face +x first shows that the body is laid along the facing: the
            // head ends near x = 0.72, low to the ground.
            Assert.Contains("[popup] Prone: Prone", run.Do("turn Head 90 0\n" + HoldStick + "\nwait 1.5"));
            var head = At(run, "Head");
            Assert.Equal(0.72f, head.x, 0.05f);
            Assert.Equal(0.26f, head.y, 0.05f);
            Assert.Equal(0.07f, At(run, "FootRt").y, 0.05f);
            // Pelvis speed is set to 5, but reads back as 1.2, so crawling speed is capped.
            run.Do("velocity Pelvis 0 0 5\nwait 0.1");
            Assert.Equal(1.2f, Velocity(run, "Pelvis").magnitude, 0.01f);
            Assert.Contains("[popup] Prone: Standing up", run.Do(HoldStick));

            // MenuOnly: the stick no longer toggles, the menu entry does.
            var held = run.Do($"set {ProneSet}Prone Button (hold) MenuOnly\n" + HoldStick);
            var menu = run.Do($"press {ProneSet}Go Prone / Stand Up\nwait 0.1\npress {ProneSet}Go Prone / Stand Up");
            Assert.DoesNotContain(held, l => l.StartsWith("[popup] Prone"));
            Assert.Equal(new[] { "[popup] Prone: Prone", "[popup] Prone: Standing up" }, menu);
        }

        [Fact]
        public void SlideFlickPushesBodyAlongCrouchesAndPosesLegs()
        {
            var run = new HostRun();
            // The flick starts at 3 m/s forward, the speed needed for a slide.
            Assert.Contains(Whoosh, run.Do("velocity Pelvis 0 0 3\n" + Flick + "\nwait 0.1"));
            var pelvis = Velocity(run, "Pelvis");
            // The slide adds forward speed beyond the starting 3 m/s, pulls the body down, and
            // adds nothing sideways.
            Assert.True(pelvis.z > 3f && pelvis.y < 0f, pelvis.ToString());
            Assert.Equal(0f, pelvis.x, 0.01f);
            Assert.True(Velocity(run, "Head").y < 0f);
            Assert.True(At(run, "FootRt").z > At(run, "FootLf").z + 0.3f); // the right foot leads
            // The slide also spawns a sphere with this colour.
            Assert.Contains(run.Do("scene Sphere"), l => l.Contains("colour RGBA(0.70, 0.65, 0.55"));
            run.Do("wait 1");
            Assert.Equal(0f, Velocity(run, "Spine").z, 0.1f); // the push has faded
        }

        [Fact]
        public void SlideNeedsAShortFlickNoCooldownAndNoProne()
        {
            var run = new HostRun();
            // With prone on the same stick, a hold past 0.4 s is no slide, nor is a slow flick.
            Assert.DoesNotContain(Whoosh, run.Do("velocity Pelvis 0 0 3\naxis right 0 -1\nwait 0.5\naxis right 0 0\nwait 0.1"));
            // At 1 m/s the same flick gives no slide, so a minimum speed is required.
            Assert.DoesNotContain(Whoosh, run.Do("velocity Pelvis 0 0 1\n" + Flick));
            // Prone on another button: the stick slides as it goes down.
            Assert.Contains(Whoosh, run.Do($"set {ProneSet}Prone Button (hold) A\nvelocity Pelvis 0 0 3\naxis right 0 -1\nwait 0.1"));
            Assert.DoesNotContain(Whoosh, run.Do("axis right 0 0\nwait 1\nvelocity Pelvis 0 0 3\n" + Flick));
            Assert.Contains(Whoosh, run.Do("wait 1\nvelocity Pelvis 0 0 3\n" + Flick));
            // Need To Be Moving is turned off, so speed cannot be what blocks this flick: a flick
            // made while prone gives no slide.
            var prone = run.Do($"wait 2\nset JaldeMex|Slide Settings|Need To Be Moving off\npress {ProneSet}Go Prone / Stand Up\n" + Flick +
                $"\npress {ProneSet}Go Prone / Stand Up");
            Assert.Contains("[popup] Prone: Standing up", prone);
            Assert.DoesNotContain(Whoosh, prone);
        }

        [Fact]
        public void FallPoseHoldsTheNamedLegStretchedForHoldTime()
        {
            var run = new HostRun();
            // Hold Time is 1 s and the right leg is named, so after lying face up for 1.2 s the
            // right foot is held out straight and the left knee is bent.
            run.Do("set JaldeMex|Fall Pose Settings|Hold Time (s) 1\nset JaldeMex|Fall Pose Settings|Stretched Leg Right\n" +
                LieOnBack + "\nwait 1.2");
            var stretched = At(run, "FootRt");
            Assert.Equal(0.12f, stretched.x, 0.03f);
            Assert.Equal(0.95f, stretched.z, 0.03f);
            Assert.Equal(0.4f, At(run, "FootLf").z, 0.03f);
            Assert.Equal(0.5f, At(run, "KneeLf").y, 0.03f);
            // The hold is over: the legs are let go.
            run.Do("wait 0.2\nvelocity FootRt 0 1 0\nwait 0.2");
            Assert.Equal(1f, Velocity(run, "FootRt").y, 0.01f);
        }

        [Fact]
        public void FallPoseNeedsFaceUpAndSlow()
        {
            var run = new HostRun();
            // Lying face down (tilt -70) leaves the foot where it was at z = 0.05, with no pose.
            run.Do("move Head 0 1 -0.75\nturn Head 0 -70\nwait 1");
            Assert.Equal(0.05f, At(run, "FootLf").z, 0.01f);
            // Face up but moving at 3 m/s still gives no pose.
            run.Do("turn Head 0 70\nvelocity Pelvis 3 0 0\nwait 0.6");
            Assert.Equal(0.05f, At(run, "FootLf").z, 0.01f);
            // Once stopped, the pose appears and the left foot moves to z = 0.95.
            run.Do("velocity Pelvis 0 0 0\nmove Pelvis 0 0.95 0\nwait 0.5");
            Assert.Equal(0.95f, At(run, "FootLf").z, 0.05f);
        }

        [Fact]
        public void LeanOutTapsLeanTheUpperBodyOutOfTheVehicleAndBack()
        {
            var run = new HostRun();
            // The rig is moved to x = 6, where the vehicle is. By default, the left-hand taps lean
            // the head 0.6 m toward -x, while the pelvis stays put.
            run.Do("move [RigManager] 6 0 0\n" + Taps("left") + "wait 0.6");
            var head = At(run, "Head");
            Assert.Equal(5.4f, head.x, 0.05f);
            Assert.Equal(1.58f, head.y, 0.05f);
            Assert.Equal(6f, At(run, "Pelvis").x, 0.01f);
            run.Do(Taps("left") + "wait 0.2");
            // A second set of taps brings the upper body back: the head moves past its leaned
            // position toward +x.
            Assert.True(At(run, "Head").x > head.x + 0.25f && Velocity(run, "Head").x > 0f);

            var other = new HostRun();
            // AlwaysRight with 100 cm leans the head 1 m toward +x, from 6 to 7, whichever hand
            // taps.
            other.Do("set JaldeMex|Lean Out Settings|Which Side AlwaysRight\nset JaldeMex|Lean Out Settings|Lean Distance (cm) 100\n" +
                "move [RigManager] 6 0 0\n" + Taps("left") + "wait 0.8");
            Assert.Equal(7f, At(other, "Head").x, 0.05f);
        }

        [Fact]
        public void LeanOutOutsideAVehicleAsksToGetIn()
        {
            var run = new HostRun();
            const string popup = "[popup] Lean Out: Get in a vehicle first";
            Assert.Contains(popup, run.Do(Taps("right"))); // only the light door is near
            Assert.Contains(popup, run.Do("move [RigManager] 4 0 0\n" + Taps("right"))); // beside the truck
            // A refused lean leaves the head at standing height.
            Assert.Equal(1.7f, At(run, "Head").y, 0.01f);
        }

        [Fact]
        public void MobilityTogglesAreSaved()
        {
            var run = new HostRun();
            run.Do("set JaldeMex|Mobility|Prone ON / OFF off\nset JaldeMex|Fall Pose ON / OFF off\nset JaldeMex|Lean Out ON / OFF off\nquit");
            var again = new HostRun(run.Folder);
            var menu = again.Do("menu");
            foreach (var e in new[] { "Mobility|Prone", "Fall Pose", "Lean Out" }) Assert.Contains($"JaldeMex|{e} ON / OFF  bool off", menu);
            Assert.Contains("[popup] Prone: Prone is OFF", again.Do($"press {ProneSet}Go Prone / Stand Up"));
            // With Lean Out saved off, the taps give no popup and the head stays over the pelvis
            // at x = 6.
            Assert.DoesNotContain(again.Do("move [RigManager] 6 0 0\n" + Taps("right") + "wait 0.6"), l => l.StartsWith("[popup]"));
            Assert.Equal(6f, At(again, "Head").x, 0.01f);
            again.Do(LieOnBack + "\nwait 1");
            // With Fall Pose saved off, lying face up leaves the foot unposed.
            Assert.Equal(0.05f, At(again, "FootLf").z, 0.01f);
        }
    }
}
