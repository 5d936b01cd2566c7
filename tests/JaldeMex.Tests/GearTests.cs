/*
 * Runs the gear features end to end through HostRun. Each test sends a newline-separated script of
 * commands: menu presses, controller buttons and axes, waits, settings, moves and turns. It then
 * checks the returned output lines for popups and sounds, and queries scene objects for their
 * state, position and velocity. The tap counts, windows and lifetimes asserted below follow from
 * the waits written into these scripts. Saved settings are checked by quitting and opening a new
 * HostRun on the same Folder.
 */
using System.Linq;
using Xunit;

namespace JaldeMex.Tests
{
    public class GearTests
    {
        private const string Breach = "JaldeMex|Gear|Breaching Charge";
        private const string Place = "press " + Breach + "|Place Charge (where I'm looking)";
        /// <summary>
        /// One tap presses and releases the right stick click with 0.05 s after each step, so three
        /// taps in a row span 0.3 s. The tap-count checks below depend on this spacing.
        /// </summary>
        private const string Tap = "button right stick 1\nwait 0.05\nbutton right stick 0\nwait 0.05";
        private const string Spawn = "press JaldeMex|Gear|Tear Gas|Spawn Tear Gas Canister";
        /// <summary>
        /// The same press-and-release on the left stick click; the harness tests use it to clip on.
        /// </summary>
        private const string Clip = "button left stick 1\nwait 0.05\nbutton left stick 0\nwait 0.05";

        [Fact]
        public void BreachingChargeRidesTheDoorAndThreeTapsBlowItIntoTheWall()
        {
            var run = new HostRun();
            var placed = run.Do(Place + "\nwait 0.05");
            Assert.Contains("[popup] Breaching Charge: Charge placed (1). Tap right stick 3x to detonate", placed);
            Assert.Contains("[sound] beep", placed);
            // Plate, brick and LED, parented to the door just in front of its face.
            var parts = run.Do("scene JaldeMex_BreachingCharge").Skip(1).ToList();
            // Four lines: the charge root plus its three pieces, every path starting under Door.
            Assert.Equal(4, parts.Count);
            Assert.All(parts, l => Assert.StartsWith("Door/JaldeMex_BreachingCharge", l));
            var led = run.Scene("JaldeMex_BreachingCharge/Sphere");
            Assert.Contains("| on |", led);
            Assert.Equal(1.76f, HostRun.Position(led).y, 2);
            Assert.Equal(1.91f, HostRun.Position(led).z, 2);
            // Half a second later the same LED is listed as off, so it does not stay lit.
            Assert.Contains("| off |", run.Do("wait 0.5\nscene JaldeMex_BreachingCharge/Sphere")[1]);

            run.Do("move Door 0 1 2.5");
            // After the door moves to z 2.5, the charge follows to z 2.43, 0.07 short of the
            // door's new z. This shows it rides the door instead of staying where it was placed.
            Assert.Equal(2.43f, HostRun.Position(run.Scene("JaldeMex_BreachingCharge")).z, 2);

            var taps = run.Do(Tap + "\n" + Tap + "\n" + Tap);
            // Three taps inside the window: the first two only beep and the third detonates. After
            // that the charge is gone, and the blast has thrown the door (z speed above 50) and
            // the pistol.
            Assert.Equal(new[] { "[sound] beep", "[sound] beep", "[sound] boom" }, taps.Where(l => l.StartsWith("[sound]")));
            Assert.Null(run.Scene("JaldeMex_BreachingCharge"));
            Assert.True(HostRun.Velocity(run.Scene("Door")).z > 50f);
            Assert.True(HostRun.Velocity(run.Scene("Pistol")).magnitude > 1f);
            Assert.True(run.Do("scene Sphere").Count > 3);
        }

        [Fact]
        public void BreachingChargeRulesAndMistakes()
        {
            var run = new HostRun();
            // Looking away from everything within Place Range.
            Assert.Contains("[popup] Breaching Charge: Nothing to stick it to", run.Do("turn Head 180 0\n" + Place));
            Assert.Null(run.Scene("JaldeMex_BreachingCharge"));

            // The oldest charge is dropped past Max Charges; the Place Button places too.
            run.Do("turn Head 0 0\nset " + Breach + "|Max Charges 1\n" + Place + "\nturn Head 10 0\nbutton left a 1\nwait 0.05\nbutton left a 0");
            // Keeps only lines whose first field ends in Charge, so each charge counts once and
            // its pieces are left out.
            var charge = run.Do("scene JaldeMex_BreachingCharge").Skip(1).Where(l => l.Split(" | ")[0].EndsWith("Charge")).ToList();
            Assert.Single(charge);
            Assert.True(HostRun.Position(charge[0]).x > 0.2f);

            // Taps spread wider than the Tap Window start the count again.
            Assert.DoesNotContain("[sound] boom", run.Do(Tap + "\nwait 0.5\n" + Tap + "\nwait 0.5\n" + Tap));
            // Remove All Charges: no blast.
            Assert.DoesNotContain("[sound] boom", run.Do("press " + Breach + "|Remove All Charges\nwait 0.05"));
            Assert.Null(run.Scene("JaldeMex_BreachingCharge"));

            // OFF removes charges, refuses to place, and is saved.
            run.Do(Place + "\nset " + Breach + " ON / OFF off");
            Assert.Null(run.Scene("JaldeMex_BreachingCharge"));
            Assert.Contains("[popup] Breaching Charge: Breaching charge is OFF", run.Do(Place));
            run.Do("quit");
            Assert.Contains(Breach + " ON / OFF  bool off", new HostRun(run.Folder).Do("menu"));
        }

        [Fact]
        public void GasMaskFollowsTheHeadBreathesAndKeepsTearGasOut()
        {
            var run = new HostRun();
            // After the head turns 90 degrees, the mask sits at x 1.5, y 1.7, so its place is set
            // by the head's turn.
            var on = run.Do("set JaldeMex|Gear|Gas Mask|Gas Mask ON / OFF on\nturn Head 90 0\nwait 0.05");
            Assert.Contains("[sound] breath", on);
            var mask = run.Scene("JaldeMex_GasMask");
            Assert.Contains("texture 512x512", mask);
            Assert.Equal(1.5f, HostRun.Position(mask).x, 2);
            Assert.Equal(1.7f, HostRun.Position(mask).y, 2);
            Assert.Contains("audio breath playing", run.Scene("JaldeMex_GasMaskAudio"));

            // A canister bursting at the hand: the head is inside the cloud, but no exposure builds.
            var gas = run.Do(Spawn + "\nbutton right grip 1\nwait 0.1\nbutton right grip 0\nwait 4");
            Assert.Contains("[sound] hiss", gas);
            Assert.DoesNotContain("[sound] cough", gas);
            Assert.Null(run.Scene("JaldeMex_GasHaze"));

            run.Do("set JaldeMex|Gear|Gas Mask|Gas Mask ON / OFF off\nwait 0.05");
            Assert.Contains("| off |", run.Scene("JaldeMex_GasMask"));
            Assert.Contains("audio breath stopped", run.Scene("JaldeMex_GasMaskAudio"));
        }

        [Fact]
        public void TearGasThrownFromTheHandBurstsIntoACloudThatMakesYouCough()
        {
            var run = new HostRun();
            // Gas Lasts is set to 5 s first. The canister is gripped, the hand moves to z 0.4
            // while holding it, and the canister follows to that z.
            var held = run.Do("set JaldeMex|Gear|Tear Gas|Gas Lasts (s) 5\n" + Spawn + "\nbutton right grip 1\nwait 0.1\nmove HandRt 0.3 1.1 0.4\nwait 0.1");
            Assert.Contains("[popup] Tear Gas: Canister ready. Grab it with the side trigger", held);
            Assert.Equal(0.4f, HostRun.Position(run.Scene("JaldeMex_TearGas")).z, 2);
            run.Do("button right grip 0\nwait 0.05");
            // Releasing the grip leaves the canister with a forward z speed above 0.5, so the
            // release throws it.
            Assert.True(HostRun.Velocity(run.Scene("JaldeMex_TearGas")).z > 0.5f);

            var burst = run.Do("wait 1.5");
            Assert.Contains("[sound] pop", burst);
            Assert.Contains("audio hiss playing", run.Scene("JaldeMex_TearGas"));
            // The burst comes within 1.5 s of release, and a cough within a further 2 s.
            Assert.Contains("[sound] cough", run.Do("wait 2"));
            Assert.Contains("| on |", run.Scene("JaldeMex_GasHaze"));
            Assert.Contains(run.Do("scene Sphere"), l => l.Contains("colour RGBA(0.92, 0.95, 0.85"));

            // The cloud ends after Gas Lasts, and the haze fades away.
            run.Do("wait 3.5");
            // From release, 0.05 + 1.5 + 2 + 3.5 = 7.05 s have passed. Even a burst as late as
            // 1.55 s is then 5.5 s old, past the 5 s Gas Lasts.
            Assert.Null(run.Scene("JaldeMex_TearGas"));
            run.Do("wait 4.5");
            Assert.Contains("| off |", run.Scene("JaldeMex_GasHaze"));
        }

        [Fact]
        public void TearGasKeepsThreeCanistersAndDropsUnthrownOnes()
        {
            var run = new HostRun();
            run.Do(string.Join("\n", Enumerable.Repeat(Spawn, 4)) + "\nwait 0.05");
            // Four spawns, but only three canisters are listed.
            Assert.Equal(3, run.Do("scene JaldeMex_TearGas").Count(l => l.StartsWith("JaldeMex_TearGas |")));
            run.Do("wait 61");
            // After 61 s without a throw, no canister is left.
            Assert.Null(run.Scene("JaldeMex_TearGas"));
            // One more canister is spawned so Remove All Canisters has something to remove, and
            // its popup confirms it.
            Assert.Contains("[popup] Tear Gas: Canisters removed", run.Do(Spawn + "\npress JaldeMex|Gear|Tear Gas|Remove All Canisters\nwait 0.05"));
            Assert.Null(run.Scene("JaldeMex_TearGas"));
        }

        [Fact]
        public void HarnessClipsTheWaistWithARopeAndUnclipsByStick()
        {
            var run = new HostRun();
            Assert.Contains("[popup] Harness: Clipped", run.Do(Clip + "\nwait 0.2"));
            Assert.Contains("JaldeMex|Harness|Clip: attached  function", run.Do("menu"));
            var pelvis = run.Scene("Pelvis");
            // Clipping adds a joint on Pelvis to the point (0, 1.70, 1.95), listed with a max of
            // 1.84. Within 0.2 s the pelvis already moves toward +z, the anchor's side.
            Assert.Contains("joint to (0.00, 1.70, 1.95)", pelvis);
            Assert.Contains("max 1.84", pelvis);
            Assert.True(HostRun.Velocity(pelvis).z > 0.5f);
            var rope = run.Scene("JaldeMex_HarnessRope");
            // The rope's listing starts at the anchor point with its renderer on, drawn in opaque
            // black.
            Assert.Contains("(0.00, 1.70, 1.95) | renderer on", rope);
            Assert.Contains("colour RGBA(0.00, 0.00, 0.00, 1.00)", rope);

            // A double tap of the right stick unclips.
            Assert.Contains("[popup] Harness: Clip removed", run.Do(Tap + "\n" + Tap));
            Assert.DoesNotContain("joint", run.Scene("Pelvis"));
            Assert.Contains("renderer off", run.Scene("JaldeMex_HarnessRope"));
            Assert.Contains("JaldeMex|Harness|Clip: none  function", run.Do("menu"));

            // So do three pushes of the left stick down.
            run.Do("velocity Pelvis 0 0 0\nmove Pelvis 0 0.95 0\n" + Clip);
            // The left stick is held fully down for 0.05 s, then centred for 0.05 s; three of
            // these unclip.
            var push = "axis left 0 -1\nwait 0.05\naxis left 0 0\nwait 0.05";
            Assert.Contains("[popup] Harness: Clip removed", run.Do(push + "\n" + push + "\n" + push));
            Assert.DoesNotContain("joint", run.Scene("Pelvis"));
        }

        [Fact]
        public void HarnessNeedsASurfaceAndOffUnclipsAndIsSaved()
        {
            var run = new HostRun();
            // Looking away leaves nothing to clip to, so no joint is made.
            Assert.Contains("[popup] Harness: Nothing to clip to", run.Do("turn Head 180 0\n" + Clip));
            Assert.DoesNotContain("joint", run.Scene("Pelvis"));

            run.Do("turn Head 0 0\n" + Clip + "\nset JaldeMex|Harness ON / OFF off\nwait 0.05");
            Assert.DoesNotContain("joint", run.Scene("Pelvis"));
            // The OFF popup came from the previous Do, whose result was not kept, so it is looked
            // for in run.Lines.
            Assert.Contains("[popup] Harness: Harness OFF", run.Lines);
            run.Do("quit");
            Assert.Contains("JaldeMex|Harness ON / OFF  bool off", new HostRun(run.Folder).Do("menu"));
        }
    }
}
