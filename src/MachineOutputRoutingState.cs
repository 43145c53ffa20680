/*
 * Keeps, for each machine, a table saying which recipe source port each physical output port
 * carries, and persists that table as strings in the mod's JSON config. Supported ports come in
 * groups from MachineOutputPortGroupDetector, and a stored mapping is kept as a permutation inside
 * each group. Reads pass through EnsureLoadedFromConfig, which reparses when the config instance
 * or its stored strings differ from the last snapshot, and then through EnsureMachineStateReady,
 * which migrates legacy X/Y swaps and drops mappings that no longer fit the machine. Changes go
 * through StoreMapping or Reset and then SaveToConfig. RebuildOutputs triggers the buffer rebuild
 * that MachineRebuildOutputBuffersPatch hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Mafi.Collections;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Ports.Io;
using Mafi.Core.Mods;

namespace ConfigurableMachineOutputs
{
    internal static class MachineOutputRoutingState
    {
        private const string MappingConfigKey = "output_port_mappings";
        /// <summary>
        /// Holds the older format, a list of machine IDs whose X and Y outputs were exchanged; IDs
        /// are added only by parsing and are removed once migrated or reset.
        /// </summary>
        private const string LegacySwapConfigKey = "swapped_machine_ids";

        /// <summary>
        /// Machine key to a map of physical port to source port. StoreMapping removes a machine
        /// instead of storing an identity map, so a key that is present means custom routing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<char, char>> s_machineMappings =
            new(StringComparer.Ordinal);

        private static readonly HashSet<string> s_legacySwappedMachineIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Snapshot of the config instance and the raw strings last loaded or saved, compared on
        /// each load so that unchanged config is not parsed again.
        /// </summary>
        private static ModJsonConfig s_loadedConfig;
        private static string s_loadedMappingsValue;
        private static string s_loadedLegacyValue;
        private static bool s_hasLoadedConfig;

        internal static bool IsSupported(Machine machine)
        {
            // A group of one port can only map to itself, so a machine counts as supported only
            // when some group has two or more ports.
            return GetSupportedPortGroups(machine).Any(group => group.Length >= 2);
        }

        internal static char[][] GetSupportedPortGroups(Machine machine)
        {
            return MachineOutputPortGroupDetector.GetGroups(machine);
        }

        /// <summary>
        /// Flattens the groups in order with two passes, one to size the array and one to fill it;
        /// groups [X,Y] and [Z] give [X,Y,Z].
        /// </summary>
        internal static char[] GetSupportedPorts(Machine machine)
        {
            char[][] groups = GetSupportedPortGroups(machine);
            int count = 0;

            foreach (char[] group in groups)
            {
                count += group.Length;
            }

            if (count == 0)
            {
                return Array.Empty<char>();
            }

            char[] ports = new char[count];
            int index = 0;

            foreach (char[] group in groups)
            {
                foreach (char port in group)
                {
                    ports[index] = port;
                    index++;
                }
            }

            return ports;
        }

        internal static string GetPortGroupLabel(Machine machine, char port)
        {
            return MachineOutputPortGroupDetector.GetGroupLabel(machine, port);
        }

        internal static bool HasCustomRouting(Machine machine)
        {
            if (!IsSupported(machine))
            {
                return false;
            }

            EnsureMachineStateReady(machine);
            return s_machineMappings.ContainsKey(GetMachineKey(machine));
        }

        /// <summary>
        /// Ports outside every group, and machines with no stored mapping, map to themselves.
        /// EnsureMachineStateReady runs first so that a mapping failing validation is dropped
        /// before the lookup.
        /// </summary>
        internal static char GetSourcePortForPhysical(Machine machine, char physicalPort)
        {
            if (FindCompatibleGroup(machine, physicalPort) == null)
            {
                return physicalPort;
            }

            EnsureMachineStateReady(machine);
            string machineKey = GetMachineKey(machine);

            if (s_machineMappings.TryGetValue(machineKey, out var mapping) &&
                mapping.TryGetValue(physicalPort, out char sourcePort))
            {
                return sourcePort;
            }

            return physicalPort;
        }

        /// <summary>
        /// Inverse of GetSourcePortForPhysical, found by a linear scan of the values. With the
        /// stored map {X:Y, Y:X}, source Y returns physical X. Validation keeps sources distinct
        /// within a group, so the scan does not have two matches to choose between inside one
        /// group.
        /// </summary>
        internal static char GetPhysicalPortForSource(Machine machine, char sourcePort)
        {
            if (FindCompatibleGroup(machine, sourcePort) == null)
            {
                return sourcePort;
            }

            EnsureMachineStateReady(machine);
            string machineKey = GetMachineKey(machine);

            if (!s_machineMappings.TryGetValue(machineKey, out var mapping))
            {
                return sourcePort;
            }

            foreach (KeyValuePair<char, char> pair in mapping)
            {
                if (pair.Value == sourcePort)
                {
                    return pair.Key;
                }
            }

            return sourcePort;
        }

        /// <summary>
        /// Moves the physical port's source to the next port in its group, wrapping around, and
        /// hands the old source to whichever physical port held the new one, so the map stays a
        /// permutation. With group [X,Y,Z] and identity routing, cycling X gives X&lt;-Y, Y&lt;-X;
        /// cycling X again gives X&lt;-Z, Z&lt;-Y, Y&lt;-X. Returns false when nothing changed.
        /// </summary>
        internal static bool CyclePhysicalPort(Machine machine, char physicalPort)
        {
            char[] group = FindCompatibleGroup(machine, physicalPort);
            if (group == null || group.Length < 2)
            {
                return false;
            }

            EnsureMachineStateReady(machine);
            Dictionary<char, char> mapping = GetFullMapping(machine);
            // GetFullMapping has an entry for every supported port, so indexing by a port of this
            // group does not throw.
            char currentSource = mapping[physicalPort];
            int currentIndex = IndexOfPort(group, currentSource);
            if (currentIndex < 0)
            {
                return false;
            }

            char newSource = group[(currentIndex + 1) % group.Length];
            // '\0' marks "no holder found"; the checks below abort rather than write a half-swap.
            char otherPhysical = '\0';
            foreach (char port in group)
            {
                if (mapping[port] == newSource)
                {
                    otherPhysical = port;
                    break;
                }
            }

            if (otherPhysical == '\0')
            {
                return false;
            }

            mapping[physicalPort] = newSource;
            mapping[otherPhysical] = currentSource;
            // If cycling brings every port back to itself, StoreMapping removes the machine's
            // entry instead of saving an identity map.
            StoreMapping(machine, mapping);
            return true;
        }

        internal static void Reset(Machine machine)
        {
            if (machine == null)
            {
                return;
            }

            // Loads first so the removal applies to the current config contents and the save that
            // follows does not overwrite them with a stale snapshot.
            EnsureLoadedFromConfig();
            string machineKey = GetMachineKey(machine);
            bool changed = s_machineMappings.Remove(machineKey);
            changed |= s_legacySwappedMachineIds.Remove(machineKey);

            if (changed)
            {
                SaveToConfig();
            }
        }

        /// <summary>
        /// Same removal as Reset, but keyed by the stored string, so it works without a Machine
        /// object. It saves and logs only when an entry was actually removed.
        /// </summary>
        internal static bool RemoveSavedMapping(string machineKey)
        {
            if (string.IsNullOrWhiteSpace(machineKey))
            {
                return false;
            }

            EnsureLoadedFromConfig();
            bool changed = s_machineMappings.Remove(machineKey);
            changed |= s_legacySwappedMachineIds.Remove(machineKey);

            if (!changed)
            {
                return false;
            }

            SaveToConfig();
            Mafi.Log.Info($"ConfigurableMachineOutputs: removed stale routing data for destroyed machine {machineKey}.");
            return true;
        }

        /// <summary>
        /// Lists every supported port as physical&lt;-source, for example "X&lt;-Y, Y&lt;-X,
        /// Z&lt;-Z".
        /// </summary>
        internal static string GetMappingDescription(Machine machine)
        {
            char[] ports = GetSupportedPorts(machine);
            if (ports.Length == 0)
            {
                return "Unsupported";
            }

            var parts = new List<string>(ports.Length);
            foreach (char physicalPort in ports)
            {
                char sourcePort = GetSourcePortForPhysical(machine, physicalPort);
                parts.Add($"{physicalPort}<-{sourcePort}");
            }

            return string.Join(", ", parts);
        }

        internal static void RebuildOutputs(Machine machine)
        {
            if (machine == null)
            {
                return;
            }

            // Calls the private rebuildOutputBuffers(bool) by reflection and throws if it cannot
            // be found; the Harmony postfix on that method then reapplies the stored routing.
            MethodInfo method = AccessTools.Method(typeof(Machine), "rebuildOutputBuffers", new[] { typeof(bool) });
            if (method == null)
            {
                throw new MissingMethodException(typeof(Machine).FullName, "rebuildOutputBuffers(bool)");
            }

            method.Invoke(machine, new object[] { false });
        }

        /// <summary>
        /// Returns the first group that contains the port, or null when no group does.
        /// </summary>
        private static char[] FindCompatibleGroup(Machine machine, char port)
        {
            foreach (char[] group in GetSupportedPortGroups(machine))
            {
                if (ContainsPort(group, port))
                {
                    return group;
                }
            }

            return null;
        }

        private static void EnsureMachineStateReady(Machine machine)
        {
            EnsureLoadedFromConfig();
            string machineKey = GetMachineKey(machine);

            // Migration: a legacy flag with no new-format entry becomes an identity map with X and
            // Y exchanged, but only if X and Y share a group. The flag is cleared and saved in
            // either case, so the migration is attempted only once per machine.
            if (!s_machineMappings.ContainsKey(machineKey) && s_legacySwappedMachineIds.Contains(machineKey))
            {
                char[] group = FindCompatibleGroup(machine, 'X');
                if (group != null && ContainsPort(group, 'Y'))
                {
                    Dictionary<char, char> migratedMapping = CreateIdentityMapping(machine);
                    migratedMapping['X'] = 'Y';
                    migratedMapping['Y'] = 'X';
                    s_machineMappings[machineKey] = migratedMapping;
                }

                s_legacySwappedMachineIds.Remove(machineKey);
                SaveToConfig();
            }

            if (!s_machineMappings.TryGetValue(machineKey, out var mapping))
            {
                return;
            }

            // A stored map that fails validation is dropped and the removal is saved, so later
            // lookups fall back to identity.
            if (!IsValidMapping(machine, mapping))
            {
                s_machineMappings.Remove(machineKey);
                SaveToConfig();
            }
        }

        /// <summary>
        /// Starts from identity over all supported ports and overlays the stored pairs. The result
        /// is a new dictionary, so callers can change it without touching stored state.
        /// </summary>
        private static Dictionary<char, char> GetFullMapping(Machine machine)
        {
            Dictionary<char, char> mapping = CreateIdentityMapping(machine);
            string machineKey = GetMachineKey(machine);

            if (s_machineMappings.TryGetValue(machineKey, out var storedMapping))
            {
                foreach (KeyValuePair<char, char> pair in storedMapping)
                {
                    mapping[pair.Key] = pair.Value;
                }
            }

            return mapping;
        }

        /// <summary>
        /// Stores a copy so that later edits to the caller's dictionary do not reach the stored
        /// state. Clears any legacy flag so it cannot be migrated over the new map.
        /// </summary>
        private static void StoreMapping(Machine machine, Dictionary<char, char> mapping)
        {
            string machineKey = GetMachineKey(machine);

            if (IsIdentityMapping(machine, mapping))
            {
                s_machineMappings.Remove(machineKey);
            }
            else
            {
                s_machineMappings[machineKey] = new Dictionary<char, char>(mapping);
            }

            s_legacySwappedMachineIds.Remove(machineKey);
            SaveToConfig();
        }

        /// <summary>
        /// Only supported ports are checked; extra keys in the map do not stop it counting as
        /// identity.
        /// </summary>
        private static bool IsIdentityMapping(Machine machine, Dictionary<char, char> mapping)
        {
            foreach (char port in GetSupportedPorts(machine))
            {
                if (!mapping.TryGetValue(port, out char source) || source != port)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Valid means the map has exactly one entry per supported port, and in each group every
        /// physical port maps to a distinct source from that same group. In group [X,Y], {X:Y, Y:X}
        /// passes, while {X:Y, Y:Y} fails on the repeated Y.
        /// </summary>
        private static bool IsValidMapping(Machine machine, Dictionary<char, char> mapping)
        {
            char[] ports = GetSupportedPorts(machine);
            if (mapping.Count != ports.Length)
            {
                return false;
            }

            foreach (char[] group in GetSupportedPortGroups(machine))
            {
                var usedSources = new HashSet<char>();

                foreach (char physicalPort in group)
                {
                    if (!mapping.TryGetValue(physicalPort, out char sourcePort))
                    {
                        return false;
                    }

                    if (!ContainsPort(group, sourcePort))
                    {
                        return false;
                    }

                    if (!usedSources.Add(sourcePort))
                    {
                        return false;
                    }
                }

                if (usedSources.Count != group.Length)
                {
                    return false;
                }
            }

            return true;
        }

        private static Dictionary<char, char> CreateIdentityMapping(Machine machine)
        {
            var mapping = new Dictionary<char, char>();
            foreach (char port in GetSupportedPorts(machine))
            {
                mapping[port] = port;
            }

            return mapping;
        }

        private static void EnsureLoadedFromConfig()
        {
            ModJsonConfig currentConfig = ConfigurableMachineOutputsMod.SavedConfig;
            // With no config available, whatever is already in memory is kept.
            if (currentConfig == null)
            {
                return;
            }

            string mappingsValue = currentConfig.GetString(MappingConfigKey, string.Empty);
            string legacyValue = currentConfig.GetString(LegacySwapConfigKey, string.Empty);

            bool configInstanceChanged = !ReferenceEquals(currentConfig, s_loadedConfig);
            bool mappingsChanged = !string.Equals(mappingsValue, s_loadedMappingsValue, StringComparison.Ordinal);
            bool legacyChanged = !string.Equals(legacyValue, s_loadedLegacyValue, StringComparison.Ordinal);

            if (s_hasLoadedConfig && !configInstanceChanged && !mappingsChanged && !legacyChanged)
            {
                return;
            }

            // A reload replaces all in-memory state, so any edits that were not saved are lost at
            // this point.
            s_machineMappings.Clear();
            s_legacySwappedMachineIds.Clear();

            ParseMappings(mappingsValue);
            ParseLegacySwaps(legacyValue);

            s_loadedConfig = currentConfig;
            s_loadedMappingsValue = mappingsValue;
            s_loadedLegacyValue = legacyValue;
            s_hasLoadedConfig = true;

            Mafi.Log.Info(
                $"ConfigurableMachineOutputs: loaded {s_machineMappings.Count} custom routing mapping(s) and {s_legacySwappedMachineIds.Count} legacy swap(s).");
        }

        /// <summary>
        /// The format is entries separated by ';', each being the Base64 machine key, '|', then
        /// comma-separated "physical:source" pairs. An entry with no key or nothing after the '|'
        /// is skipped. Base64 text uses none of the separator characters, so splitting cannot cut
        /// inside a key.
        /// </summary>
        private static void ParseMappings(string serializedValue)
        {
            if (string.IsNullOrWhiteSpace(serializedValue))
            {
                return;
            }

            foreach (string entry in serializedValue.Split(new[] { ';' },
                                                          StringSplitOptions.RemoveEmptyEntries))
            {
                int separatorIndex = entry.IndexOf('|');
                if (separatorIndex <= 0 || separatorIndex >= entry.Length - 1)
                {
                    continue;
                }

                try
                {
                    string machineKey = DecodeValue(entry.Substring(0, separatorIndex));
                    string mappingText = entry.Substring(separatorIndex + 1);
                    var mapping = new Dictionary<char, char>();

                    foreach (string assignment in mappingText.Split(new[] { ',' },
                                                                    StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = assignment.Split(':');
                        if (parts.Length != 2 || parts[0].Length != 1 || parts[1].Length != 1)
                        {
                            // A single malformed pair clears the whole map, so the entire entry is
                            // discarded rather than loaded partly.
                            mapping.Clear();
                            break;
                        }

                        mapping[parts[0][0]] = parts[1][0];
                    }

                    if (!string.IsNullOrWhiteSpace(machineKey) && mapping.Count > 0)
                    {
                        s_machineMappings[machineKey] = mapping;
                    }
                }
                catch (FormatException)
                {
                    Mafi.Log.Error("ConfigurableMachineOutputs: ignored an invalid saved routing entry.");
                }
            }
        }

        private static void ParseLegacySwaps(string serializedValue)
        {
            if (string.IsNullOrWhiteSpace(serializedValue))
            {
                return;
            }

            foreach (string encodedMachineId in serializedValue.Split(new[] { ';' },
                                                                     StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string machineId = DecodeValue(encodedMachineId);
                    if (!string.IsNullOrWhiteSpace(machineId))
                    {
                        s_legacySwappedMachineIds.Add(machineId);
                    }
                }
                catch (FormatException)
                {
                    Mafi.Log.Error("ConfigurableMachineOutputs: ignored an invalid legacy machine ID.");
                }
            }
        }

        private static void SaveToConfig()
        {
            ModJsonConfig currentConfig = ConfigurableMachineOutputsMod.SavedConfig;
            if (currentConfig == null)
            {
                Mafi.Log.Error("ConfigurableMachineOutputs: JsonConfig is unavailable. Routing was not saved.");
                return;
            }

            string mappingsValue = SerializeMappings();
            string legacyValue = SerializeLegacySwaps();

            // When the first write fails the snapshot is marked stale, so the next load reparses
            // the stored config and replaces the unsaved in-memory state.
            if (!currentConfig.TrySetValue(MappingConfigKey, mappingsValue, out string mappingError))
            {
                Mafi.Log.Error("ConfigurableMachineOutputs: failed to save output mappings. " + mappingError);
                s_hasLoadedConfig = false;
                return;
            }

            // If this second write fails, the snapshot is left as it was, so the next load
            // compares against the old strings and reparses whatever the config now holds.
            if (!currentConfig.TrySetValue(LegacySwapConfigKey, legacyValue, out string legacyError))
            {
                Mafi.Log.Error("ConfigurableMachineOutputs: failed to update legacy swap data. " + legacyError);
                return;
            }

            // Recording the strings just written keeps the next EnsureLoadedFromConfig from
            // reparsing this write.
            s_loadedConfig = currentConfig;
            s_loadedMappingsValue = mappingsValue;
            s_loadedLegacyValue = legacyValue;
            s_hasLoadedConfig = true;
            Mafi.Log.Info(
                $"ConfigurableMachineOutputs: stored {s_machineMappings.Count} custom routing mapping(s).");
        }

        /// <summary>
        /// Keys are sorted ordinally and ports by char value, so equal state always produces the
        /// same string. Machine "12" with {Y:X, X:Y} becomes the Base64 of "12" followed by
        /// "|X:Y,Y:X".
        /// </summary>
        private static string SerializeMappings()
        {
            var machineKeys = new List<string>(s_machineMappings.Keys);
            machineKeys.Sort(StringComparer.Ordinal);

            var entries = new List<string>(machineKeys.Count);
            foreach (string machineKey in machineKeys)
            {
                Dictionary<char, char> mapping = s_machineMappings[machineKey];
                var physicalPorts = new List<char>(mapping.Keys);
                physicalPorts.Sort();

                var assignments = new List<string>(physicalPorts.Count);
                foreach (char physicalPort in physicalPorts)
                {
                    assignments.Add($"{physicalPort}:{mapping[physicalPort]}");
                }

                entries.Add(EncodeValue(machineKey) + "|" + string.Join(",", assignments));
            }

            return string.Join(";", entries);
        }

        private static string SerializeLegacySwaps()
        {
            var machineIds = new List<string>(s_legacySwappedMachineIds);
            machineIds.Sort(StringComparer.Ordinal);

            var entries = new List<string>(machineIds.Count);
            foreach (string machineId in machineIds)
            {
                entries.Add(EncodeValue(machineId));
            }

            return string.Join(";", entries);
        }

        /// <summary>
        /// The machine Id's string form is the key used both in memory and in the saved config.
        /// </summary>
        private static string GetMachineKey(Machine machine)
        {
            return machine.Id.ToString();
        }

        private static bool ContainsPort(char[] ports, char port)
        {
            return IndexOfPort(ports, port) >= 0;
        }

        private static int IndexOfPort(char[] ports, char port)
        {
            for (int index = 0; index < ports.Length; index++)
            {
                if (ports[index] == port)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// UTF-8 then Base64, so keys written to the config never contain the ';', '|', ',' or ':'
        /// separators.
        /// </summary>
        private static string EncodeValue(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string DecodeValue(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
