/*
 * Runs as a Harmony postfix on PortProductsResolver.GetPortProducts(IoPort, bool, bool). For a
 * port on a machine with custom routing, it asks MachineOutputRoutingState which source port feeds
 * that physical port. When the two differ, it replaces the result with the products of the source
 * port. A thread-static flag stops the nested GetPortProducts call from being remapped again.
 */
using HarmonyLib;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;


namespace ConfigurableMachineOutputs;


// Keep floating port product icons aligned with the machine's output routing.
[HarmonyPatch]
internal static class PortProductsResolverRoutingPatch
{
    /// <summary>
    /// Set only while the postfix makes its own nested GetPortProducts call, which runs this
    /// postfix again. It is per thread, so a call on another thread is not skipped.
    /// </summary>
    [System.ThreadStatic]
    private static bool s_resolvingSourcePort;

    /// <summary>
    /// Shared across threads and used only to log the info message once.
    /// </summary>
    private static bool s_loggedVisualRouting;

    /// <summary>
    /// Harmony uses this to locate the patch target. If the overload is not found, the exception
    /// makes patching fail instead of silently patching nothing.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method(
                   typeof(PortProductsResolver),
                   nameof(PortProductsResolver.GetPortProducts),
                   new System.Type[] { typeof(IoPort), typeof(bool), typeof(bool) })
               ?? throw new System.MissingMethodException(
                   typeof(PortProductsResolver).FullName,
                   "GetPortProducts(IoPort, bool, bool)");
    }

    /// <summary>
    /// __0 to __2 are the target's arguments by position. __result is passed by ref so the postfix
    /// can replace the returned products.
    /// </summary>
    private static void Postfix(
        PortProductsResolver __instance,
        IoPort? __0,
        bool __1,
        bool __2,
        ref ImmutableArray<ProductProto> __result)
    {
        if (s_resolvingSourcePort)
        {
            return;
        }

        IoPort? port = __0;

        if (port is null)
        {
            return;
        }

        if (port.OwnerEntity is not Machine machine)
        {
            return;
        }

        if (!MachineOutputRoutingState.HasCustomRouting(machine))
        {
            return;
        }

        char sourcePort = MachineOutputRoutingState.GetSourcePortForPhysical(machine, port.Name);

        // A port that maps to itself needs no remapping.
        if (sourcePort == port.Name)
        {
            return;
        }

        IoPort? sourcePortInstance = FindPort(machine, sourcePort);

        if (sourcePortInstance is null)
        {
            return;
        }

        try
        {
            s_resolvingSourcePort = true;
            // The two flags are forwarded unchanged, so only the port is substituted.
            __result = __instance.GetPortProducts(sourcePortInstance, __1, __2);

            if (!s_loggedVisualRouting)
            {
                s_loggedVisualRouting = true;
                Mafi.Log.Info("ConfigurableMachineOutputs: floating product icons now follow generic routing.");
            }
        }
        finally
        {
            // Clearing the flag in finally keeps the guard from staying set if the nested call
            // throws.
            s_resolvingSourcePort = false;
        }
    }

    /// <summary>
    /// Linear search by one-character port name. Returns null when the machine has no such port.
    /// </summary>
    private static IoPort? FindPort(Machine machine, char portName)
    {
        foreach (IoPort candidate in machine.Ports)
        {
            if (candidate.Name == portName)
            {
                return candidate;
            }
        }

        return null;
    }
}
