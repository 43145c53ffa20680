/*
 * Harmony postfix on Machine.rebuildOutputBuffers(bool) that rewires output buffers after the
 * machine rebuilds them, for machines with a stored custom mapping. For each buffer it gathers the
 * source ports the assigned recipes use for that buffer's product, clears the buffer's ports, and
 * attaches the physical ports that MachineOutputRoutingState maps those sources to. Buffers and
 * their members are reached by reflection, and a missing member throws. Postfix catches every
 * exception and logs the first success and the first failure once each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Ports.Io;

namespace ConfigurableMachineOutputs
{
    [HarmonyPatch]
    internal static partial class MachineRebuildOutputBuffersPatch
    {
        private const BindingFlags AllInstanceMembers = BindingFlags.Instance | BindingFlags.Public |
                                                        BindingFlags.NonPublic;
        /// <summary>
        /// Static flags, so each message is logged at most once while the process runs.
        /// </summary>
        private static bool s_loggedSuccess;
        private static bool s_loggedError;

        /// <summary>
        /// Harmony calls this to resolve the patch target; throwing here makes the patching itself
        /// fail.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo method = AccessTools.Method(typeof(Machine), "rebuildOutputBuffers", new[] { typeof(bool) });
            if (method == null)
            {
                throw new MissingMethodException(typeof(Machine).FullName, "rebuildOutputBuffers(bool)");
            }

            return method;
        }

        private static void Postfix(Machine __instance)
        {
            if (!MachineOutputRoutingState.IsSupported(__instance))
            {
                return;
            }

            if (!MachineOutputRoutingState.HasCustomRouting(__instance))
            {
                return;
            }

            // Exceptions are caught here so a routing failure does not propagate out of the
            // machine's rebuild.
            try
            {
                RemapOutputs(__instance);

                if (!s_loggedSuccess)
                {
                    s_loggedSuccess = true;
                    Mafi.Log.Info("ConfigurableMachineOutputs: generic output-port routing was applied.");
                }
            }
            catch (Exception exception)
            {
                if (!s_loggedError)
                {
                    s_loggedError = true;
                    Mafi.Log.Error("ConfigurableMachineOutputs: failed to apply generic output routing. " +
                                       exception);
                }
            }
        }

        /// <summary>
        /// Connects each output buffer to the physical ports that carry the source ports its
        /// product leaves by under the assigned recipes. A buffer whose product no assigned recipe
        /// outputs keeps its ports.
        /// </summary>
        private static void RemapOutputs(Machine machine)
        {
            var field = AccessTools.Field(typeof(Machine), "m_outputBuffers");
            if (field == null)
            {
                throw new MissingFieldException(typeof(Machine).FullName, "m_outputBuffers");
            }

            var buffers = field.GetValue(machine);
            if (buffers == null)
            {
                return;
            }

            foreach (var buffer in EnumerateCollection(buffers))
            {
                var product = GetBufferProduct(buffer);
                // Distinct source ports in first-seen order. If the product leaves by X and Z and
                // the mapping is X<-Y, Y<-X, Z<-Z, the buffer ends up on physical ports Y and Z.
                var sourcePorts = new List<char>();

                foreach (var recipe in machine.RecipesAssigned)
                {
                    foreach (var output in recipe.Outputs)
                    {
                        // A buffer with a null product matches no output, ends with no source
                        // ports, and is skipped below.
                        if (product == null || !output.Product.Id.Equals(product.Id))
                        {
                            continue;
                        }

                        foreach (var port in output.Ports)
                        {
                            if (!sourcePorts.Contains(port.Name))
                            {
                                sourcePorts.Add(port.Name);
                            }
                        }
                    }
                }

                if (sourcePorts.Count == 0)
                {
                    continue;
                }

                // Ports are cleared only after sources were found, so buffers the recipes do not
                // cover keep the ports the game gave them.
                ClearAllPorts(buffer);

                foreach (var sourcePort in sourcePorts)
                {
                    // A mapped port that the machine does not have is skipped, which can leave the
                    // buffer with fewer ports than sources.
                    var physicalPort = FindPort(machine, MachineOutputRoutingState.GetPhysicalPortForSource(machine, sourcePort));
                    if (physicalPort != null)
                    {
                        AddPort(buffer, physicalPort);
                    }
                }
            }
        }

        /// <summary>
        /// Tries a Product property first, then a field named Product, then m_product, and throws
        /// if none of them exists.
        /// </summary>
        private static Mafi.Core.Products.ProductProto GetBufferProduct(object buffer)
        {
            var type = buffer.GetType();
            var product = type.GetProperty("Product", AllInstanceMembers);
            if (product != null)
            {
                return product.GetValue(buffer) as Mafi.Core.Products.ProductProto;
            }

            var field = type.GetField("Product", AllInstanceMembers) ??
                        type.GetField("m_product", AllInstanceMembers);
            if (field != null)
            {
                return field.GetValue(buffer) as Mafi.Core.Products.ProductProto;
            }

            throw new MissingMemberException(type.FullName, "Product");
        }

        private static void ClearAllPorts(object buffer)
        {
            var method = buffer.GetType().GetMethod("ClearAllPorts", AllInstanceMembers, null, Type.EmptyTypes, null);
            if (method == null)
            {
                throw new MissingMethodException(buffer.GetType().FullName, "ClearAllPorts()");
            }

            method.Invoke(buffer, null);
        }

        private static void AddPort(object buffer, IoPort port)
        {
            var method = buffer.GetType().GetMethod("AddPort", AllInstanceMembers, null, new[] { typeof(IoPort) },
                                                    null);
            if (method == null)
            {
                throw new MissingMethodException(buffer.GetType().FullName, "AddPort(IoPort)");
            }

            method.Invoke(buffer, new object[] { port });
        }

        private static IoPort FindPort(Machine machine, char portName)
        {
            foreach (var port in machine.Ports)
            {
                if (port.Name == portName)
                {
                    return port;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks any object exposing GetEnumerator/MoveNext/Current by reflection. The enumerator
        /// is kept as one boxed object, so the state MoveNext changes persists between calls even
        /// for struct enumerators. Because this is a lazy iterator, missing-member exceptions
        /// surface on the first iteration, inside RemapOutputs' loop.
        /// </summary>
        private static IEnumerable<object> EnumerateCollection(object collection)
        {
            var type = collection.GetType();
            var getEnumerator = type.GetMethod("GetEnumerator", AllInstanceMembers, null, Type.EmptyTypes, null);
            if (getEnumerator == null)
            {
                throw new MissingMethodException(type.FullName, "GetEnumerator()");
            }

            var enumerator = getEnumerator.Invoke(collection, null);
            if (enumerator == null)
            {
                yield break;
            }

            var enumeratorType = enumerator.GetType();
            var moveNext = enumeratorType.GetMethod("MoveNext", AllInstanceMembers, null, Type.EmptyTypes, null);
            var currentProperty = enumeratorType.GetProperty("Current", AllInstanceMembers);
            var currentField = enumeratorType.GetField("Current", AllInstanceMembers);
            if (moveNext == null)
            {
                throw new MissingMethodException(enumeratorType.FullName, "MoveNext()");
            }

            if (currentProperty == null && currentField == null)
            {
                throw new MissingMemberException(enumeratorType.FullName, "Current");
            }

            while ((bool)moveNext.Invoke(enumerator, null))
            {
                object current = currentProperty != null
                                     ? currentProperty.GetValue(enumerator)
                                     : currentField.GetValue(enumerator);
                yield return current;
            }
        }

    }
}
