/*
 * With the optional orbital-ring add-on loaded, the vessel click fill takes the add-on's
 * vessel item and the add-on's replenish methods draw on the delivery slots (only while
 * EnableTransportAutoDeploy is on). The add-on is loaded before the plug-in, as the host does.
 */
using System.Reflection;
using ProjectOrbitalRing.Patches.Logic.CurvatureLogistics;
using Xunit;
using static Host;

public class OrbitalRingTests
{
    private const int RingVessel = CurvatureLogistics.OrbitalVesselItemId;

    private static void ClickAndReplenish((int, int, int) expectedVessels, params string[] configLines)
    {
        Assembly.Load("ProjectOrbitalRing");
        using Host host = new Host(configLines);
        CurvatureLogistics.RingPlanets.Add(host.Factory);
        Put(host.Player.package, RingVessel, 2);
        Put(host.Player.deliveryPackage, RingVessel, 30);

        new UIStationWindow { player = host.Player, transport = host.Transport, factory = host.Factory, stationId = 1 }.OnShipIconClick(0);
        Assert.Equal((5, 0, 27), (host.Station(1).idleShipCount, host.Backpack(RingVessel), host.Delivery(RingVessel)));

        Put(host.Player.package, RingVessel, 2);
        CurvatureLogistics.PlanetFactory_StationAutoReplenishIfNeeded_Patch(host.Factory, 2, false);
        host.Station(2).idleShipCount = 0;
        CurvatureLogistics.PlanetFactory_EntityAutoReplenishIfNeeded_PrePatch(host.Factory, 2);
        Assert.Equal(expectedVessels, (host.Station(2).idleShipCount, host.Backpack(RingVessel), host.Delivery(RingVessel)));
    }

    [Fact]
    public void VesselClickTakesTheAddOnItemAndItsReplenishDrawsOnDeliverySlots()
    {
        ClickAndReplenish((5, 0, 19));
    }

    [Fact]
    public void WithAutoDeployOffTheClickStillTakesTheAddOnItemWhileItsReplenishUsesTheBackpackAlone()
    {
        ClickAndReplenish((0, 0, 27), "[Transport]", "EnableTransportAutoDeploy = false");
    }
}
