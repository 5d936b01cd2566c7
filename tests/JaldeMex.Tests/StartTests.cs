/*
 * Checks that a fresh start logs where camo pictures go, builds every feature's menu entry with
 * its default on or off state, and keeps a changed toggle after a restart on the same folder.
 */
using System.Linq;
using Xunit;

namespace JaldeMex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsEveryMenuAndSavesToggles()
        {
            var run = new HostRun();
            // Startup lines are read from run.Lines, which is available without sending any
            // command.
            Assert.Contains(run.Lines, l => l.StartsWith("[JaldeMex] Gun camo pictures: put .png or .jpg files in "));
            var menu = run.Do("menu");
            // Each entry is a menu path, two spaces, then its kind and, for toggles, the starting
            // value.
            string[] expected =
            {
                "JaldeMex|Gear|Breaching Charge ON / OFF  bool on", "JaldeMex|Gear|Gas Mask|Gas Mask ON / OFF  bool off",
                "JaldeMex|Gear|Tear Gas|Spawn Tear Gas Canister  function", "JaldeMex|Gear|Night Vision|Night Vision ON / OFF  bool off",
                "JaldeMex|Mobility|Prone ON / OFF  bool on", "JaldeMex|Camera|Camera ON / OFF  bool off",
                "JaldeMex|Lock-On|Lock-On Enabled  bool on", "JaldeMex|Gun Camo ON / OFF  bool on", "JaldeMex|Gun Skins ON / OFF  bool on",
                "JaldeMex|Slide ON / OFF  bool on", "JaldeMex|Fall Pose ON / OFF  bool on", "JaldeMex|Harness ON / OFF  bool on",
                "JaldeMex|Lean Out ON / OFF  bool on", "JaldeMex|Loading Video ON / OFF  bool off",
            };
            foreach (var e in expected) Assert.Contains(e, menu);

            // After quitting, the new HostRun reads the saved toggle from the same folder.
            run.Do("set JaldeMex|Slide ON / OFF off\nquit");
            var again = new HostRun(run.Folder);
            Assert.Contains("JaldeMex|Slide ON / OFF  bool off", again.Do("menu"));
        }
    }
}
