/*
 * Mod entry point. The constructor stores the instance so static code can reach its JSON config,
 * and it applies every Harmony patch in this assembly. Prototype registration hands over to the
 * data type. A static flag stops a second construction from patching the same methods twice.
 */
using System.Reflection;

using Mafi;
using Mafi.Collections;
using Mafi.Core.Mods;

using HarmonyLib;

namespace ConfigurableMachineOutputs
{
    public sealed class ConfigurableMachineOutputsMod : DataOnlyMod
    {
        /// <summary>
        /// Process-wide, so a later mod instance sees that patching already happened.
        /// </summary>
        private static bool s_patchesApplied;

        internal static ConfigurableMachineOutputsMod Instance { get; private set; }

        internal static ModJsonConfig SavedConfig => Instance?.JsonConfig;

        public ConfigurableMachineOutputsMod(ModManifest manifest) : base(manifest)
        {
            Instance = this;
            Log.Info("ConfigurableMachineOutputs: constructed");

            if (!s_patchesApplied)
            {
                var harmony = new Harmony("SollaDex.ConfigurableMachineOutputs");
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                s_patchesApplied = true;

                Log.Info("ConfigurableMachineOutputs: Harmony patches applied");
            }
        }

        public override void RegisterPrototypes(ProtoRegistrator registrator)
        {
            Log.Info("ConfigurableMachineOutputs: registering prototypes");
            registrator.RegisterData<ConfigurableMachineOutputsData>();
        }

        public override void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
        }
    }
}
