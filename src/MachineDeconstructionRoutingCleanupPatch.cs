/*
 * Clears the mod's saved routing for a machine once the game's deconstruction teardown has run.
 * TargetMethod finds the four-parameter destroyDeconstructionState by reflection. The prefix
 * records the machine id in Harmony's per-call state, and the postfix reads it back after the
 * original returns and removes the mapping. A missing type or method throws during patching rather
 * than letting the patch bind to the wrong member.
 */
using System;
using System.Linq;
using System.Reflection;

using HarmonyLib;

namespace ConfigurableMachineOutputs
{
    /// <summary>
    /// Keep saved machine routing aligned with native machine removal.
    ///
    /// We only remove the mod's saved entity mapping after the native
    /// ConstructionManager.destroyDeconstructionState path returns.
    ///
    /// This patch never mutates machine.Outputs, product buffer sizes, recipe
    /// configuration or input routing.
    /// </summary>
    [HarmonyPatch]
    internal static class MachineDeconstructionRoutingCleanupPatch
    {
        private const BindingFlags AllInstanceMembers =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static MethodBase TargetMethod()
        {
            Type constructionManagerType =
                AccessTools.TypeByName("Mafi.Core.Entities.Static.ConstructionManager");

            if (constructionManagerType == null)
            {
                throw new TypeLoadException(
                    "Could not locate Mafi.Core.Entities.Static.ConstructionManager.");
            }

            MethodInfo destroyDeconstructionState = constructionManagerType
                .GetMethods(AllInstanceMembers)
                .FirstOrDefault(method =>
                    method.Name == "destroyDeconstructionState"
                    && method.GetParameters().Length == 4);

            if (destroyDeconstructionState == null)
            {
                throw new MissingMethodException(
                    constructionManagerType.FullName,
                    "destroyDeconstructionState");
            }

            return destroyDeconstructionState;
        }

        /// <summary>
        /// Leaves the state null unless the fourth argument is non-null and the first is a Machine,
        /// and in that case the postfix does nothing. The id is captured here, before the original
        /// runs.
        /// </summary>
        private static void Prefix(object[] __args, ref string __state)
        {
            __state = null;

            if (__args == null
                || __args.Length < 4
                || __args[3] == null)
            {
                return;
            }

            if (!(__args[0] is Mafi.Core.Factory.Machines.Machine machine))
            {
                return;
            }

            __state = machine.Id.ToString();
        }

        /// <summary>
        /// Harmony skips a plain postfix when the original throws, so a failed teardown leaves the
        /// saved mapping in place.
        /// </summary>
        private static void Postfix(string __state)
        {
            if (string.IsNullOrWhiteSpace(__state))
            {
                return;
            }

            MachineOutputRoutingState.RemoveSavedMapping(__state);
        }
    }
}
