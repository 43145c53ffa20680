/*
 * Checks that constructing the test Game twice leaves each of four game methods with exactly one
 * postfix owned by the mod's Harmony id, so a repeated load does not stack patches. Three of the
 * methods are found by name through AccessTools, and the fourth is MachineInspector's only
 * constructor.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Unity.Ui.Inspectors;
using Xunit;

namespace ConfigurableMachineOutputs.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void ConstructingTheModTwicePatchesEachGameMethodOnce()
        {
            new Game();
            new Game();

            MethodBase[] targets =
            {
                AccessTools.Method(typeof(Machine), "rebuildOutputBuffers"),
                AccessTools.Method(typeof(PortProductsResolver), "GetPortProducts"),
                AccessTools.Method(typeof(ConstructionManager), "destroyDeconstructionState"),
                typeof(MachineInspector).GetConstructors().Single(),
            };

            foreach (MethodBase target in targets)
            {
                // Postfixes from other owners are ignored, and only one entry may carry this id.
                Assert.Single(Harmony.GetPatchInfo(target).Postfixes, patch => patch.owner == "SollaDex.ConfigurableMachineOutputs");
            }
        }
    }
}
