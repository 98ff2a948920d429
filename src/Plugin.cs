using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace LordeTec
{
    [BepInPlugin("com.nro.valrolio.overlay", "Ngoc Rong LordeTec", "1.0.0")]
    public class Plugin : BasePlugin
    {
        internal static ManualLogSource Logger;
        /// <summary>
        /// This is the ValrolioAssets folder next to this dll, or in the plugins folder if that
        /// directory is null. It is never checked to exist.
        /// </summary>
        internal static string AssetsRoot;

        private Harmony _harmony;

        public override void Load()
        {
            // Set before patching so the static logger is ready before any patched method runs.
            Logger = Log;
            // Resolve the assets folder relative to this plugin's own dll.
            AssetsRoot = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                    ?? Paths.PluginPath,
                "ValrolioAssets");

            Logger.LogInfo($"[LordeTec] Loaded. AssetsRoot={AssetsRoot}");

            _harmony = new Harmony("com.nro.valrolio.overlay");
            // Only GamePatches is patched. The list in the log line below is written by hand and
            // must be kept in step.
            _harmony.PatchAll(typeof(GamePatches));
            Logger.LogInfo("[LordeTec] Harmony patches applied (Logo, Zone, PhucLoi, Wheel, Stats, ShowBoss, GameScr).");
        }
    }
}
