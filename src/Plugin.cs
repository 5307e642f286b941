/*
 * Turns on the Galleon crate patches only when both required mods are loaded at the exact minor
 * versions it binds to and every reflected member resolves. Galleon.Bind must succeed before
 * Galleon.Patch runs; any failure logs a warning and leaves the game unpatched.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace PoVGalleonCrate;

[BepInPlugin(Guid, "PoVGalleonCrate", PluginVersion)]
[BepInDependency(PovGuid)]
[BepInDependency(ArtisanGuid, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "calvetro.povgalleoncrate";
    public const string PluginVersion = "1.0.0";
    private const string PovGuid = "prirazo.pathofvalheiman";
    private const string ArtisanGuid = "Solrirex.Artisan_Mastery";
    /// <summary>
    /// Shared logger for Galleon, set first thing in Awake so every later path can log.
    /// </summary>
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        var pov = VersionOf(PovGuid);
        var artisan = VersionOf(ArtisanGuid);
        // The patches bind to the 7.5 and 1.1 internals; an unknown version stays
        // off instead of firing wrong.
        if (pov == null || pov.Major != 7 || pov.Minor != 5 || artisan == null || artisan.Major != 1 || artisan.Minor != 1)
        {
            Log.LogWarning($"Made for Path of Valheiman 7.5 and Artisan Mastery 1.1, found {pov?.ToString() ?? "none"} and {artisan?.ToString() ?? "none"}: turned off.");
            return;
        }
        // Bind returns the name of the first type or member it could not find, or null when all
        // resolved; Patch relies on the fields it fills.
        var missing = Galleon.Bind();
        if (missing != null)
        {
            Logger.LogWarning($"Path of Valheiman {pov} or Artisan Mastery {artisan} has no {missing}: turned off.");
            return;
        }
        Galleon.Patch(new Harmony(Guid));
        Logger.LogInfo("A Galleon packed by the Open Shipyard keeps its upgrades and the cargo of every chest on board.");
    }

    /// <summary>
    /// Null when the plugin is not loaded, which the version check treats as unsupported.
    /// </summary>
    private static System.Version VersionOf(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info.Metadata.Version : null;
}
