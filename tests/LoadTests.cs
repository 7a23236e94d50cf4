/*
 * Awake applies the patch groups that the config file asks for under the plug-in's Harmony
 * id, and OnDestroy removes them all.
 */
using HarmonyLib;
using LogisticsAutoDeploy;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// GetPatchInfo gives null for a method with no patches, so the null-conditional turns that
    /// case into false; otherwise the plug-in's Harmony id must be among the patch owners.
    /// </summary>
    private static bool PatchedBySelf(Type type, string name) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, name))?.Owners.Contains(LogisticsAutoDeployPlugin.PluginGuid) == true;

    /// <summary>
    /// The four Mecha methods that the mecha group patches; both tests below check them as one set.
    /// </summary>
    private static readonly string[] MechaMethods = { "AutoReplenishFuelAll", "AutoReplenishFuel", "AutoReplenishWarper", "GameTick" };

    [Fact]
    public void AwakeAppliesBothGroupsAndOnDestroyRemovesThem()
    {
        // No config lines means an empty config file, so every setting takes its default and both
        // groups are expected to be applied.
        using (new Host())
        {
            Assert.True(PatchedBySelf(typeof(PlanetFactory), nameof(PlanetFactory.EntityAutoReplenishIfNeeded)));
            Assert.True(PatchedBySelf(typeof(PlanetFactory), nameof(PlanetFactory.StationAutoReplenishIfNeeded)));
            Assert.True(PatchedBySelf(typeof(UIControlPanelDispenserInspector), nameof(UIControlPanelDispenserInspector.OnCourierIconClick)));
            Assert.True(PatchedBySelf(typeof(UIMechaWindow), nameof(UIMechaWindow.OnAutoReplenishButtonClick)));
            Assert.All(MechaMethods, name => Assert.True(PatchedBySelf(typeof(Mecha), name)));
        }

        // This runs after Dispose has sent OnDestroy, and no patched method anywhere in the
        // process may still list the plug-in's id.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(LogisticsAutoDeployPlugin.PluginGuid));
    }

    [Fact]
    public void BothMechaSettingsOffLeaveTheMechaGroupUnapplied()
    {
        using (new Host("[MechaFuel]", "EnableMechaFuelAutoRefill = false", "[MechaWarper]", "EnableMechaWarperAutoRefill = false"))
        {
            // The transport group stays applied even with both mecha switches off.
            Assert.True(PatchedBySelf(typeof(UIStationWindow), nameof(UIStationWindow.OnWarperIconClick)));
            Assert.All(MechaMethods, name => Assert.False(PatchedBySelf(typeof(Mecha), name)));
            Assert.False(PatchedBySelf(typeof(UIMechaWindow), nameof(UIMechaWindow.OnAutoReplenishButtonClick)));
        }
    }
}
