/*
 * Covers lock-on and homing with the pistol. It checks the tracking and lock sounds and the
 * reticle colour, guided rounds crashing or only pushing their target, plain shots that crash an
 * aircraft after enough hits, and the menu settings that block locking or launching. Aimed gives
 * every test the same starting state: pistol in the right hand, lock-on allowed on it, any extra
 * settings applied, and the gun turned toward the helicopter. Each settings string ends in a
 * newline because it is joined directly before the turn command. Lock-on takes about 1.7 s of
 * aiming, which is why later tests wait that long before pulling the trigger.
 */
using System.Linq;
using Xunit;

namespace JaldeMex.Tests
{
    public class LockOnTests
    {
        private const string He = "JaldeMex|Homing & Explosion|";

        // The pistol in the right hand, marked for lock-on and aimed at the helicopter.
        private static HostRun Aimed(string settings = "")
        {
            var run = new HostRun();
            // The extra settings run before the turn, so they are already in force when tracking
            // starts.
            run.Do("wait 0.1\nhold right Pistol\npress JaldeMex|Lock-On|Allow Lock-On On Held Gun\n" + settings + "turn Pistol -90 3");
            return run;
        }

        /// <summary>
        /// Counts the scene lines that begin with the name. The result is 0 when no such object
        /// exists.
        /// </summary>
        private static int Count(HostRun run, string name) => run.Do("scene " + name).Count(l => l.StartsWith(name));

        [Fact]
        public void MarkedPistolTracksThenLocksAndLosesTheHelicopter()
        {
            var run = Aimed();
            // At 0.5 s the gun is still tracking: it beeps but has not locked, and the reticle is
            // red.
            var tracking = run.Do("wait 0.5");
            Assert.Contains("[sound] beep", tracking);
            Assert.DoesNotContain("[sound] lock", tracking);
            Assert.Contains("renderer on shader Sprites/Default colour RGBA(1.00, 0.00, 0.00, 1.00)", run.Scene("JaldeMex_LockReticle"));

            // At 1.7 s in total the lock is made: the lock and tone sounds play and the reticle
            // turns green.
            var locked = run.Do("wait 1.2");
            Assert.Contains("[sound] lock", locked);
            Assert.Contains("[sound] tone", locked);
            Assert.Contains("colour RGBA(0.00, 1.00, 0.00, 1.00)", run.Scene("JaldeMex_LockReticle"));
            Assert.Contains("audio tone playing", run.Scene("JaldeMex_LockAudio"));

            // Turning away does not drop the lock at once. It is still held after 0.2 s and lost
            // by 0.5 s.
            Assert.DoesNotContain("[sound] lost", run.Do("turn Pistol 180 0\nwait 0.2"));
            Assert.Contains("[sound] lost", run.Do("wait 0.3"));
            Assert.Contains("renderer off", run.Scene("JaldeMex_LockReticle"));
            Assert.Contains("audio tone stopped", run.Scene("JaldeMex_LockAudio"));
        }

        [Fact]
        public void GuidedRoundCrashesTheLockedHelicopterIntoDebrisAndFiresGoOut()
        {
            var run = Aimed("set " + He + "Explode Delay (s) 2\n");
            // The 1.7 s wait reaches lock before the trigger, so the shot becomes a guided round.
            run.Do("wait 1.7\nbutton right trigger 1\nwait 0.2");
            Assert.Contains("JaldeMex_GuidedRound | on", run.Scene("JaldeMex_GuidedRound"));
            var hit = run.Do("wait 0.5");
            Assert.Contains("[JaldeMex] Guided round hit Attack Helicopter. Explode on hit: True.", hit);
            Assert.Contains("[sound] alarm", hit);
            Assert.Null(run.Scene("JaldeMex_GuidedRound"));
            // The hit flings the helicopter past x = -40. Fire and alarm audio start, but no
            // debris appears during the 2 s delay.
            Assert.True(HostRun.Position(run.Scene("Attack Helicopter")).x < -40f);
            Assert.Contains("audio crackle playing | audio alarm playing", run.Scene("JaldeMex_BurnLight"));
            Assert.Equal(0, Count(run, "JaldeMex_Debris"));

            // Once the explode delay ends, the boom plays, the helicopter is switched off, and
            // debris and spheres appear.
            Assert.Contains("[sound] boom", run.Do("wait 2"));
            Assert.StartsWith("Attack Helicopter | off", run.Scene("Attack Helicopter"));
            Assert.True(Count(run, "JaldeMex_Debris") > 0);
            Assert.True(Count(run, "Sphere") > 0);

            run.Do("press " + He + "Put Out All Fires");
            // One press clears every debris piece, sphere and burn light.
            Assert.Equal(0, Count(run, "JaldeMex_Debris") + Count(run, "Sphere") + Count(run, "JaldeMex_BurnLight"));
        }

        [Fact]
        public void PlainShotsCrashTheHelicopterAfterHitsToExplodeButNotTheTruck()
        {
            // With the crash sequence off, the second hit explodes at once, with no alarm or
            // delay.
            var run = Aimed("set " + He + "Hits To Explode 2\nset " + He + "Crash Sequence (alarm, fire, boom) off\n");
            run.Do("fire right");
            Assert.StartsWith("Attack Helicopter | on", run.Scene("Attack Helicopter"));
            var second = run.Do("fire right");
            Assert.Contains("[JaldeMex] Direct gun hit on aircraft Attack Helicopter.", second);
            Assert.Contains("[sound] boom", second);
            Assert.StartsWith("Attack Helicopter | off", run.Scene("Attack Helicopter"));
            Assert.True(Count(run, "JaldeMex_Debris") > 0);

            // Turned toward the truck, plain shots print nothing and leave it at rest, so they
            // only affect aircraft.
            Assert.Empty(run.Do("turn Pistol 90 0\nfire right\nfire right"));
            Assert.Contains("velocity (0.00, 0.00, 0.00)", run.Scene("Utility Truck"));
        }

        [Fact]
        public void GuidedRoundOnlyPushesTheTruckWithNonAircraftOff()
        {
            // With non-aircraft explosions off, a guided round still hits and shoves the truck
            // past x = 6, but nothing explodes or burns.
            var run = Aimed("set " + He + "Explode Non-Aircraft Too off\n");
            var lines = run.Do("turn Pistol 90 0\nwait 1.7\nbutton right trigger 1\nwait 0.5");
            Assert.Contains("[JaldeMex] Guided round hit Utility Truck. Explode on hit: True.", lines);
            Assert.DoesNotContain(lines, l => l.Contains("Exploding") || l == "[sound] alarm" || l == "[sound] boom");
            Assert.True(HostRun.Position(run.Scene("Utility Truck")).x > 6f);
            Assert.Null(run.Scene("JaldeMex_BurnLight"));
        }

        [Fact]
        public void UnmarkedOrUnappliedGunsNeitherLockNorLaunch()
        {
            var run = Aimed("press JaldeMex|Lock-On|Remove Lock-On From Held Gun\n");
            Assert.DoesNotContain("[sound] beep", run.Do("wait 1"));

            // AppliedGunsOnly makes homing depend on Apply Homing as well as on lock-on, so the
            // gun locks but does not launch.
            run.Do("press JaldeMex|Lock-On|Allow Lock-On On Held Gun\nset " + He + "Homing Works On AppliedGunsOnly\nwait 1.7");
            var press = run.Do("button right trigger 1\nwait 0.1\nbutton right trigger 0\nwait 0.1");
            Assert.Contains("[JaldeMex] Trigger pressed. Homing allowed on this gun: False. Locked on a target: True.", press);
            Assert.DoesNotContain(press, l => l.Contains("launched"));

            // After Apply Homing the same trigger pull launches.
            run.Do("press JaldeMex|Gun Mods|Apply Homing To Held Gun");
            Assert.Contains("[JaldeMex] Guided round launched at Attack Helicopter.", run.Do("button right trigger 1\nwait 0.1"));
        }

        [Fact]
        public void HomingOffIsSavedAndLaunchesNothing()
        {
            var run = Aimed("set JaldeMex|Homing Rounds ON / OFF off\n");
            // With homing off, the trigger press is not even reported.
            Assert.DoesNotContain(run.Do("wait 1.7\nbutton right trigger 1\nwait 0.1"), l => l.Contains("Trigger pressed"));
            run.Do("quit");
            Assert.Contains("JaldeMex|Homing Rounds ON / OFF  bool off", new HostRun(run.Folder).Do("menu"));
        }

        [Fact]
        public void WithoutGunOrLockThePopupsSayWhatIsMissing()
        {
            var run = new HostRun();
            var lines = run.Do("press JaldeMex|Lock-On|Allow Lock-On On Held Gun\npress JaldeMex|Gun Mods|Apply Homing To Held Gun\n" +
                "press " + He + "Test: Crash Locked Target");
            // Each button reports only its own missing step, in order, and prints nothing else.
            Assert.Equal(new[] { "[popup] Lock-On: Hold a gun first", "[popup] Gun Mods: Hold a gun first", "[popup] Gun Mods: Lock onto something first" }, lines);
        }
    }
}
