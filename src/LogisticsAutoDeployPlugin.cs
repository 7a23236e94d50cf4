/*
 * Loads the add-on by binding six on/off settings, then applies the Harmony patch groups for
 * station transport and for mecha fuel and warpers, each only when at least one of its settings is
 * on. Settings are read once here to decide whether to patch. The patch code reads the same
 * entries again at run time, so a patched group can still be switched off per feature. OnDestroy
 * removes every patch made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LogisticsAutoDeploy;

/// <summary>
/// The soft dependencies make this plugin load after those plugins when they are installed, and it
/// still loads without them.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("org.ProfessorCat305.OrbitalRing", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("starfi5h.plugin.DeliverySlotsTweaks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("DSPGAME.exe")]
public class LogisticsAutoDeployPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.dalneza.dsp.logisticsautodeploy";
    public const string PluginName = "LogisticsAutoDeploy";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Assigned first in Awake so that patch code can log through it, and it is null until Awake
    /// runs.
    /// </summary>
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> EnableTransportAutoDeploy;
    internal static ConfigEntry<bool> AutoReplenishWarpersInILS;
    internal static ConfigEntry<bool> EnableEmptySlotClickFill;
    internal static ConfigEntry<bool> EnableMechaFuelAutoRefill;
    internal static ConfigEntry<bool> FillEmptyFuelChamberSlots;
    internal static ConfigEntry<bool> EnableMechaWarperAutoRefill;

    /// <summary>
    /// There is one Harmony instance keyed by PluginGuid, so UnpatchSelf removes exactly the
    /// patches applied through it.
    /// </summary>
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;

        EnableTransportAutoDeploy = Config.Bind("Transport", "EnableTransportAutoDeploy", true,
            "Allow auto-deploy / auto-replenish of Logistics Bots, Drones, and Vessels to pull from backpack first, then logistics slots.");
        AutoReplenishWarpersInILS = Config.Bind("Transport", "AutoReplenishWarpersInILS", true,
            "When ILS vessel auto-deploy runs, also auto-replenish Space Warpers from backpack first, then logistics slots.");
        EnableEmptySlotClickFill = Config.Bind("Transport", "EnableEmptySlotClickFill", true,
            "Clicking an empty Bot, Drone, Vessel, or Warper slot in a Dispenser/Station/Control Panel window fills it from backpack first, then logistics slots.");

        EnableMechaFuelAutoRefill = Config.Bind("MechaFuel", "EnableMechaFuelAutoRefill", true,
            "When Mecha fuel auto-replenish is enabled, top up and refill the Fuel Chamber from backpack first, then logistics slots.");
        FillEmptyFuelChamberSlots = Config.Bind("MechaFuel", "FillEmptyFuelChamberSlots", true,
            "Also fill empty Fuel Chamber slots automatically when Mecha fuel auto-replenish is enabled.");
        EnableMechaWarperAutoRefill = Config.Bind("MechaWarper", "EnableMechaWarperAutoRefill", true,
            "When Mecha warper auto-replenish is enabled, refill Space Warpers in Mecha warp storage from backpack first, then logistics slots.");

        _harmony = new Harmony(PluginGuid);

        // Any one of the three transport settings installs the transport patches, and
        // PatchOptionalMods runs only after the main set is applied.
        if (EnableTransportAutoDeploy.Value || AutoReplenishWarpersInILS.Value || EnableEmptySlotClickFill.Value)
        {
            _harmony.PatchAll(typeof(TransportReplenishPatch));
            TransportReplenishPatch.PatchOptionalMods(_harmony);
        }

        // The mecha patch class holds both the fuel and the warper patches, so enabling either
        // setting installs all of them, and the postfixes check each setting again.
        if (EnableMechaFuelAutoRefill.Value || EnableMechaWarperAutoRefill.Value)
        {
            _harmony.PatchAll(typeof(MechaFuelPatch));
        }

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        if (_harmony != null)
        {
            _harmony.UnpatchSelf();
            _harmony = null;
        }
    }
}
