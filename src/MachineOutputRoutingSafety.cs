/*
 * Decides whether a machine's output routing may be changed by reading the machine's private
 * m_outputBuffers through reflection and checking that every buffer's Quantity reports IsZero. It
 * blocks only for a null machine or a non-empty buffer. A missing field or member, a null value or
 * a thrown exception all allow the change. Such failures are logged as an error at most once,
 * guarded by a static flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Factory.Machines;

namespace ConfigurableMachineOutputs {
    internal static class MachineOutputRoutingSafety {
        /// <summary>
        /// Covers non-public members as well, because the field and the members of the buffer and
        /// quantity types are looked up by name whatever their visibility.
        /// </summary>
        private const BindingFlags AllInstanceMembers =
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic;

        /// <summary>
        /// Set by the first logged failure; every later failure is silent.
        /// </summary>
        private static bool s_loggedInspectionFailure;

        /// <summary>
        /// True allows the change and leaves blockedMessage empty; false comes with a message meant
        /// for display.
        /// </summary>
        internal static bool CanChangeRouting(
            Machine machine,
            out string blockedMessage
        ) {
            blockedMessage = string.Empty;

            if (machine == null) {
                blockedMessage = "No machine is selected";
                return false;
            }

            try {
                FieldInfo field = AccessTools.Field(
                    typeof(Machine),
                    "m_outputBuffers"
                );

                // A missing field is logged and allows the change instead of blocking routing.
                if (field == null) {
                    LogInspectionFailure("m_outputBuffers was not found.");
                    return true;
                }

                object buffers = field.GetValue(machine);

                if (buffers == null) {
                    return true;
                }

                // Enumerates by reflection, so the concrete collection type of the buffers does
                // not have to be known here.
                foreach (object rawBuffer in EnumerateCollection(buffers)) {
                    if (rawBuffer == null) {
                        continue;
                    }

                    // The first buffer holding anything stops the scan and blocks the change.
                    if (!IsBufferEmpty(rawBuffer)) {
                        blockedMessage = ModLocalization.Get("EmptyOutputsWarning");
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex) {
                // EnumerateCollection is an iterator, so its missing-member exceptions and failed
                // bool casts are raised during the foreach above and end up here, which lets the
                // change go ahead.
                LogInspectionFailure(ex.ToString());

                return true;
            }
        }

        /// <summary>
        /// A buffer counts as non-empty only when IsZero actually returns false; a missing member,
        /// a null Quantity or a non-bool result all count as empty.
        /// </summary>
        private static bool IsBufferEmpty(object buffer) {
            Type bufferType = buffer.GetType();

            PropertyInfo quantityProperty = bufferType.GetProperty(
                "Quantity",
                AllInstanceMembers
            );

            if (quantityProperty == null) {
                LogInspectionFailure(bufferType.FullName + ".Quantity was not found.");
                return true;
            }

            object quantity = quantityProperty.GetValue(buffer);

            if (quantity == null) {
                return true;
            }

            Type quantityType = quantity.GetType();

            PropertyInfo isZeroProperty = quantityType.GetProperty(
                "IsZero",
                AllInstanceMembers
            );

            if (isZeroProperty == null) {
                LogInspectionFailure(quantityType.FullName + ".IsZero was not found.");
                return true;
            }

            object result = isZeroProperty.GetValue(quantity);

            // A bool false means non-empty; true, or any result that is not a bool, means empty.
            return !(result is bool isZero) || isZero;
        }

        /// <summary>
        /// Mimics foreach by duck typing: a parameterless GetEnumerator, a MoveNext, and Current as
        /// either a property or a field. Because the method is lazy, these checks run only when
        /// enumeration starts.
        /// </summary>
        private static IEnumerable<object> EnumerateCollection(object collection) {
            Type collectionType = collection.GetType();

            MethodInfo getEnumerator = collectionType.GetMethod(
                "GetEnumerator",
                AllInstanceMembers,
                null,
                Type.EmptyTypes,
                null
            );

            if (getEnumerator == null) {
                throw new MissingMethodException(
                    collectionType.FullName,
                    "GetEnumerator()"
                );
            }

            object enumerator = getEnumerator.Invoke(collection, null);

            if (enumerator == null) {
                yield break;
            }

            Type enumeratorType = enumerator.GetType();

            MethodInfo moveNext = enumeratorType.GetMethod(
                "MoveNext",
                AllInstanceMembers,
                null,
                Type.EmptyTypes,
                null
            );

            PropertyInfo currentProperty = enumeratorType.GetProperty(
                "Current",
                AllInstanceMembers
            );

            FieldInfo currentField = enumeratorType.GetField(
                "Current",
                AllInstanceMembers
            );

            if (moveNext == null) {
                throw new MissingMethodException(
                    enumeratorType.FullName,
                    "MoveNext()"
                );
            }

            if (currentProperty == null && currentField == null) {
                throw new MissingMemberException(
                    enumeratorType.FullName,
                    "Current"
                );
            }

            // Unboxing the MoveNext result throws if it is not a bool, and CanChangeRouting
            // catches that.
            while ((bool)moveNext.Invoke(enumerator, null)) {
                // The Current property is preferred, and the field is used only when no property
                // exists.
                object current = currentProperty != null
                    ? currentProperty.GetValue(enumerator)
                    : currentField.GetValue(enumerator);

                yield return current;
            }
        }

        /// <summary>
        /// Only the first failure reaches the log, which keeps the error from repeating on every
        /// check.
        /// </summary>
        private static void LogInspectionFailure(string details) {
            if (s_loggedInspectionFailure) {
                return;
            }

            s_loggedInspectionFailure = true;

            Log.Error(
                "ConfigurableMachineOutputs: could not inspect machine output buffers. " +
                details
            );
        }
    }
}
