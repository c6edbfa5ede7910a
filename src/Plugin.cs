/*
 * Starts and stops the knight skin: on start it binds the fleece setting and applies every Harmony
 * patch in this assembly, and on stop it removes them and releases the portrait
 * KnightPortraitPatch holds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace HollowKnightCult;

[BepInPlugin(Guid, "Knight skin", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The one id names both the plug-in and the Harmony instance, so UnpatchAll(Guid) removes only
    /// the patches made under it.
    /// </summary>
    private const string Guid = "HollowKnightCult";
    private Harmony _harmony;

    private void Awake()
    {
        SkinSelection.Bind(Config);
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    private void OnDestroy()
    {
        _harmony.UnpatchAll(Guid);
        KnightPortraitPatch.Release();
    }
}

internal static class SkinSelection
{
    private static ConfigEntry<int> _knightFleece;

    internal static void Bind(ConfigFile config)
    {
        _knightFleece = config.Bind("Knight", "Fleece", 0, "The fleece that the knight replaces, by its number in the game.");
    }

    internal static bool IsEquipped(int fleece) { return fleece == _knightFleece.Value; }
}
