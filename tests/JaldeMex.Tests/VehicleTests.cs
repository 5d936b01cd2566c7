/*
 * Tests the vehicle picker: the paged list of vehicles, the option that widens it to all
 * spawnables, and spawning the picked vehicle in front of the player. It also checks that spawning
 * with nothing picked asks for a pick.
 */
using System.Linq;
using Xunit;

namespace JaldeMex.Tests
{
    public class VehicleTests
    {
        [Fact]
        public void PickVehicleListsCratesAndSpawnsThePickAhead()
        {
            var run = new HostRun();
            var picks = run.Do("menu").Where(l => l.StartsWith("JaldeMex|Lock-On|Pick Vehicle|")).ToList();
            // By default only vehicles are listed, two of them, fitting on one page. The label is
            // the fourth pipe-separated part, cut at the double space.
            Assert.Equal(new[] { "Utility Truck", "Attack Helicopter", "Page 1/1" }, picks.Select(l => l.Split('|')[3].Split("  ")[0]));

            run.Do("set JaldeMex|Lock-On|List All Spawnables on");
            // List All Spawnables adds non-vehicles such as the crate.
            Assert.Contains("JaldeMex|Lock-On|Pick Vehicle|Wooden Crate  function", run.Do("menu"));

            run.Do("press JaldeMex|Lock-On|Pick Vehicle|Attack Helicopter\npress JaldeMex|Lock-On|Spawn Selected Vehicle");
            Assert.Contains("JaldeMex|Lock-On|Vehicle: Attack Helicopter  function", run.Do("menu"));
            // Skip(1) drops the first line of the listing, which leaves the helicopter already in
            // the scene plus the new one.
            var helis = run.Do("scene Attack Helicopter").Skip(1).ToList();
            Assert.Equal(2, helis.Count);
            var spawned = HostRun.Position(helis[1]);
            // The spawned helicopter appears 8 m ahead on z and centred on x, checked to one
            // decimal place.
            Assert.Equal(8f, spawned.z, 1);
            Assert.Equal(0f, spawned.x, 1);
        }

        [Fact]
        public void SpawnWithoutPickAsksForOne()
        {
            var run = new HostRun();
            Assert.Contains(run.Do("press JaldeMex|Lock-On|Spawn Selected Vehicle"), l => l.Contains("Pick a vehicle first"));
        }
    }
}
