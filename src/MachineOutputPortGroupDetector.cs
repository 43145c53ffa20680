/*
 * Works out, for each machine prototype, which output ports form interchangeable groups that
 * routing can switch between, and a display label for each grouped port. GetGroups and
 * GetGroupLabel both go through GetRoutingInfo. That method returns a shared empty result for a
 * null machine or an excluded prototype. Otherwise it returns a result cached under the prototype
 * id string, built from a registered manual override or else by DetectRoutingInfo. Detection
 * buckets ports by port type, transport label and shape, then drops buckets with one port or whose
 * ports carry the same products in every recipe. CreateRoutingInfo orders groups Pipe, Loose,
 * Flat, then anything else, and the cache lasts until ClearCache runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;

namespace ConfigurableMachineOutputs {
    internal static partial class MachineOutputPortGroupDetector {
        /// <summary>
        /// Shared zero-length array, so empty results allocate no new group arrays.
        /// </summary>
        private static readonly char[][] s_noGroups = Array.Empty<char[]>();

        /// <summary>
        /// One instance serves every empty case (null machine, excluded prototype, null override,
        /// no surviving group), so its array and dictionary are shared by all of them.
        /// </summary>
        private static readonly PrototypeRoutingInfo s_emptyInfo = new PrototypeRoutingInfo(
            s_noGroups,
            new Dictionary<char, string>()
        );

        /// <summary>
        /// Lazily filled by GetRoutingInfo with ordinal string keys; holds empty results too, and
        /// only ClearCache empties it.
        /// </summary>
        private static readonly Dictionary<string, PrototypeRoutingInfo> s_detectedInfo = new Dictionary<string, PrototypeRoutingInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Groups that replace automatic detection for a prototype id; read only when the cache has
        /// no entry for that id.
        /// </summary>
        private static readonly Dictionary<string, ManualGroup[]> s_manualOverrides = new Dictionary<string, ManualGroup[]>(StringComparer.Ordinal);
        /// <summary>
        /// Ids listed here get the empty result before the cache is consulted, so nothing is stored
        /// or logged for them.
        /// </summary>
        private static readonly HashSet<string> s_excludedPrototypeIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the label and ports as supplied; CreateManualInfo sorts a copy, so the supplied
        /// port order is left as it was.
        /// </summary>
        private sealed class ManualGroup {
            internal readonly string Label;
            internal readonly char[] Ports;

            internal ManualGroup(string label, params char[] ports) {
                this.Label = label;
                this.Ports = ports;
            }
        }

        /// <summary>
        /// Collects the distinct port names sharing one compatibility key; the transport label is
        /// part of that key, so every port added shares this Label.
        /// </summary>
        private sealed class CompatibilityBucket {
            internal readonly string Label;
            internal readonly HashSet<char> Ports = new HashSet<char>();

            internal CompatibilityBucket(string label) {
                this.Label = label;
            }
        }

        /// <summary>
        /// Manual and automatic groups both end up in this form so that CreateRoutingInfo can sort
        /// and index them the same way.
        /// </summary>
        private sealed class DetectedGroup {
            internal readonly string Label;
            internal readonly char[] Ports;

            internal DetectedGroup(string label, char[] ports) {
                this.Label = label;
                this.Ports = ports;
            }
        }

        /// <summary>
        /// Groups is in display order with each inner array sorted by port name; LabelsByPort
        /// covers only ports that belong to some group.
        /// </summary>
        private sealed class PrototypeRoutingInfo {
            internal readonly char[][] Groups;
            internal readonly Dictionary<char, string> LabelsByPort;

            internal PrototypeRoutingInfo(
                char[][] groups,
                Dictionary<char, string> labelsByPort
            ) {
                this.Groups = groups;
                this.LabelsByPort = labelsByPort;
            }
        }

        /// <summary>
        /// Hands back the cached array itself, so every machine of the prototype sees the same
        /// instance.
        /// </summary>
        internal static char[][] GetGroups(Machine machine) {
            return MachineOutputPortGroupDetector.GetRoutingInfo(machine).Groups;
        }

        /// <summary>
        /// A port outside every group, and any port when the result is empty, gets the fallback
        /// label.
        /// </summary>
        internal static string GetGroupLabel(Machine machine, char portName) {
            PrototypeRoutingInfo info = MachineOutputPortGroupDetector.GetRoutingInfo(machine);

            if (info.LabelsByPort.TryGetValue(portName, out string label)) {
                return label;
            }

            return "Output";
        }

        /// <summary>
        /// Only detected results are dropped; overrides and exclusions stay, and the next lookup
        /// for each prototype detects and logs again.
        /// </summary>
        internal static void ClearCache() {
            MachineOutputPortGroupDetector.s_detectedInfo.Clear();
        }

        /// <summary>
        /// Checks run in order: null machine or prototype, exclusion, cache, manual override,
        /// automatic detection.
        /// </summary>
        private static PrototypeRoutingInfo GetRoutingInfo(Machine machine) {
            if (machine == null || machine.Prototype == null) {
                return MachineOutputPortGroupDetector.s_emptyInfo;
            }

            // The string form of the prototype id is the cache key, so all machines of one
            // prototype share a single result.
            string prototypeId = machine.Prototype.Id.ToString();

            if (MachineOutputPortGroupDetector.s_excludedPrototypeIds.Contains(prototypeId)) {
                return MachineOutputPortGroupDetector.s_emptyInfo;
            }

            if (MachineOutputPortGroupDetector.s_detectedInfo.TryGetValue(prototypeId, out PrototypeRoutingInfo cachedInfo)) {
                return cachedInfo;
            }

            PrototypeRoutingInfo info;

            // When an override exists, automatic detection is skipped entirely, even if it would
            // have found other groups.
            if (MachineOutputPortGroupDetector.s_manualOverrides.TryGetValue(prototypeId, out ManualGroup[] manualGroups)) {
                info = MachineOutputPortGroupDetector.CreateManualInfo(manualGroups);

                Log.Info(
                    "ConfigurableMachineOutputs: using manual routing groups for " + prototypeId + ": " + MachineOutputPortGroupDetector.FormatGroups(info)
                );
            } else {
                info = MachineOutputPortGroupDetector.DetectRoutingInfo(machine.Prototype);

                if (info.Groups.Length > 0) {
                    Log.Info(
                        "ConfigurableMachineOutputs: automatically detected useful routing groups for " + prototypeId + ": " + MachineOutputPortGroupDetector.FormatGroups(info)
                    );
                } else {
                    Log.Info(
                        "ConfigurableMachineOutputs: no useful output-routing groups detected for " + prototypeId + "."
                    );
                }
            }

            // Empty results are cached as well, so a prototype without groups is neither scanned
            // nor logged again.
            MachineOutputPortGroupDetector.s_detectedInfo[prototypeId] = info;

            return info;
        }

        /// <summary>
        /// Ports that every recipe output leaves by are bucketed by compatibility key. A bucket of
        /// two or more ports becomes a group unless all its ports behave identically, since
        /// swapping those changes nothing.
        /// </summary>
        private static PrototypeRoutingInfo DetectRoutingInfo(MachineProto prototype) {
            Dictionary<string, CompatibilityBucket> buckets = new Dictionary<string, CompatibilityBucket>(StringComparer.Ordinal);
            // Nested map of port name, then recipe id, then product ids; used after bucketing to
            // tell whether two ports ever carry different products.
            Dictionary<char, Dictionary<string, HashSet<string>>> productsByPortByRecipe = new Dictionary<char, Dictionary<string, HashSet<string>>>();
            // Every recipe is recorded, including recipes that produce no output, so a port that
            // stays silent in one recipe compares as empty there.
            HashSet<string> allRecipeIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (RecipeProto recipe in prototype.Recipes) {
                string recipeId = recipe.Id.ToString();
                allRecipeIds.Add(recipeId);

                foreach (RecipeOutput output in recipe.Outputs) {
                    foreach (IoPortTemplate port in output.Ports) {
                        // The label depends on both the output and the port, so one port carrying
                        // outputs of different transport kinds can join more than one bucket.
                        string label = MachineOutputPortGroupDetector.DetectTransportLabel(output, port);
                        string key = MachineOutputPortGroupDetector.CreateCompatibilityKey(port, label);

                        if (!buckets.TryGetValue(key, out CompatibilityBucket bucket)) {
                            bucket = new CompatibilityBucket(label);
                            buckets[key] = bucket;
                        }

                        // Buckets are sets, so a port seen in several recipes counts once toward
                        // the two-port minimum.
                        bucket.Ports.Add(port.Name);
                        MachineOutputPortGroupDetector.AddPortProduct(
                            productsByPortByRecipe,
                            port.Name,
                            recipeId,
                            output.Product.Id.ToString()
                        );
                    }
                }
            }

            List<DetectedGroup> groups = new List<DetectedGroup>();

            foreach (CompatibilityBucket bucket in buckets.Values) {
                // A single port has nothing to be swapped with.
                if (bucket.Ports.Count < 2) {
                    continue;
                }

                char[] ports = bucket.Ports.ToArray();
                // Sorting makes the lowest port name first, which later serves as the comparison
                // reference and the group's sort key.
                Array.Sort(ports);

                // For example, if ports A and B both emit one product in recipe R1 and nothing in
                // R2, they match and the bucket is skipped; if A emits one product and B another
                // in R1, the group is kept.
                if (MachineOutputPortGroupDetector.AllPortsBehaveIdentically(ports, allRecipeIds, productsByPortByRecipe)) {
                    continue;
                }

                groups.Add(new DetectedGroup(bucket.Label, ports));
            }

            return MachineOutputPortGroupDetector.CreateRoutingInfo(groups);
        }

        /// <summary>
        /// A null array yields the empty result; null entries, null port arrays and arrays of fewer
        /// than two ports are skipped; duplicate port names are kept as given.
        /// </summary>
        private static PrototypeRoutingInfo CreateManualInfo(ManualGroup[] manualGroups) {
            if (manualGroups == null) {
                return MachineOutputPortGroupDetector.s_emptyInfo;
            }

            List<DetectedGroup> groups = new List<DetectedGroup>();

            foreach (ManualGroup manualGroup in manualGroups) {
                if (manualGroup == null || manualGroup.Ports == null || manualGroup.Ports.Length < 2) {
                    continue;
                }

                // The copy keeps Array.Sort from reordering the override's own array.
                char[] ports = (char[])manualGroup.Ports.Clone();
                Array.Sort(ports);

                string label = string.IsNullOrWhiteSpace(manualGroup.Label)
                    ? "Output"
                    : manualGroup.Label;

                groups.Add(new DetectedGroup(label, ports));
            }

            return MachineOutputPortGroupDetector.CreateRoutingInfo(groups);
        }

        /// <summary>
        /// Sorts the caller's list in place; a port that sits in two groups ends up with the label
        /// of the later group in sorted order, because each write overwrites the one before.
        /// </summary>
        private static PrototypeRoutingInfo CreateRoutingInfo(List<DetectedGroup> detectedGroups) {
            if (detectedGroups == null || detectedGroups.Count == 0) {
                return MachineOutputPortGroupDetector.s_emptyInfo;
            }

            // For example, Flat[A,B], Pipe[E,F] and Loose[C,D] come out as Pipe, Loose, Flat; two
            // Flat groups are ordered by their first port.
            detectedGroups.Sort(MachineOutputPortGroupDetector.CompareDetectedGroups);

            char[][] groups = new char[detectedGroups.Count][];
            Dictionary<char, string> labelsByPort = new Dictionary<char, string>();

            for (int i = 0; i < detectedGroups.Count; ++i) {
                DetectedGroup group = detectedGroups[i];
                groups[i] = group.Ports;

                foreach (char port in group.Ports) {
                    labelsByPort[port] = group.Label;
                }
            }

            return new PrototypeRoutingInfo(
                groups,
                labelsByPort
            );
        }

        /// <summary>
        /// Builds a key such as type + "|Pipe|" + shape, so ports join one bucket only when all
        /// three parts match exactly.
        /// </summary>
        private static string CreateCompatibilityKey(
            IoPortTemplate port,
            string transportLabel
        ) {
            string portType = Convert.ToString(port.Type);
            string portShape = MachineOutputPortGroupDetector.Normalize(
                Convert.ToString(port.Spec.Shape)
            );

            return portType + "|" + transportLabel + "|" + portShape;
        }

        /// <summary>
        /// Port shape is tested before product type and the first matching term wins, so a shape
        /// containing "flat" gives "Flat" even for a product type containing "fluid".
        /// </summary>
        private static string DetectTransportLabel(
            RecipeOutput output,
            IoPortTemplate port
        ) {
            string shape = MachineOutputPortGroupDetector.Normalize(
                Convert.ToString(port.Spec.Shape)
            );
            string productType = MachineOutputPortGroupDetector.Normalize(
                Convert.ToString(output.Product.Type)
            );

            if (MachineOutputPortGroupDetector.ContainsAny(
                    shape,
                    "pipe"
                )) {
                return "Pipe";
            }

            if (MachineOutputPortGroupDetector.ContainsAny(
                    shape,
                    "loose"
                )) {
                return "Loose";
            }

            if (MachineOutputPortGroupDetector.ContainsAny(
                    shape,
                    "flat"
                )) {
                return "Flat";
            }

            // Matching is by substring after normalizing, so any product type name that contains
            // one of these terms counts as Pipe.
            if (MachineOutputPortGroupDetector.ContainsAny(
                    productType,
                    "fluid",
                    "liquid",
                    "gas",
                    "steam",
                    "molten",
                    "pipe"
                )) {
                return "Pipe";
            }

            if (MachineOutputPortGroupDetector.ContainsAny(
                    productType,
                    "loose",
                    "bulk"
                )) {
                return "Loose";
            }

            if (MachineOutputPortGroupDetector.ContainsAny(
                    productType,
                    "flat",
                    "unit",
                    "item"
                )) {
                return "Flat";
            }

            // Used when neither the shape nor the product type matches a term; this label sorts
            // after the three transport kinds.
            return "Output";
        }

        /// <summary>
        /// Creates the per-port and per-recipe levels on first use, then adds the product id to the
        /// set.
        /// </summary>
        private static void AddPortProduct(
            Dictionary<char, Dictionary<string, HashSet<string>>> productsByPortByRecipe,
            char port,
            string recipe,
            string product
        ) {
            if (!productsByPortByRecipe.TryGetValue(port, out Dictionary<string, HashSet<string>> productsByRecipe)) {
                productsByRecipe = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                productsByPortByRecipe[port] = productsByRecipe;
            }

            if (!productsByRecipe.TryGetValue(recipe, out HashSet<string> products)) {
                products = new HashSet<string>(StringComparer.Ordinal);
                productsByRecipe[recipe] = products;
            }

            products.Add(product);
        }

        private static bool AllPortsBehaveIdentically(
            char[] ports,
            HashSet<string> allRecipeIds,
            Dictionary<char, Dictionary<string, HashSet<string>>> productsByPortByRecipe
        ) {
            // Fewer than two ports counts as identical, meaning there is nothing to route between.
            if (ports == null || ports.Length < 2) {
                return true;
            }

            // Set equality is transitive, so comparing every port against the first one is enough
            // to show all of them match.
            char firstPort = ports[0];

            for (int i = 1; i < ports.Length; ++i) {
                if (!MachineOutputPortGroupDetector.PortBehaviorsMatch(
                        firstPort,
                        ports[i],
                        allRecipeIds,
                        productsByPortByRecipe
                    )) {
                    return false;
                }
            }

            return true;
        }

        private static bool PortBehaviorsMatch(
            char leftPort,
            char rightPort,
            HashSet<string> allRecipeIds,
            Dictionary<char, Dictionary<string, HashSet<string>>> productsByPortByRecipe
        ) {
            // Runs over every recipe of the prototype, not only those in which the ports appear,
            // so a recipe where just one of them emits makes them differ.
            foreach (string recipe in allRecipeIds) {
                HashSet<string> leftProducts = MachineOutputPortGroupDetector.GetProducts(
                    productsByPortByRecipe,
                    leftPort,
                    recipe
                );

                HashSet<string> rightProducts = MachineOutputPortGroupDetector.GetProducts(
                    productsByPortByRecipe,
                    rightPort,
                    recipe
                );

                if (!MachineOutputPortGroupDetector.SetsEqual(
                        leftProducts,
                        rightProducts
                    )) {
                    return false;
                }
            }

            return true;
        }

        private static HashSet<string> GetProducts(
            Dictionary<char, Dictionary<string, HashSet<string>>> productsByPortByRecipe,
            char port,
            string recipe
        ) {
            // Returns null when the port or the recipe has no entry, and SetsEqual treats that the
            // same as an empty set.
            if (productsByPortByRecipe.TryGetValue(port, out Dictionary<string, HashSet<string>> productsByRecipe) && productsByRecipe.TryGetValue(recipe, out HashSet<string> products)) {
                return products;
            }

            return null;
        }

        private static bool SetsEqual(
            HashSet<string> left,
            HashSet<string> right
        ) {
            // Null and empty are treated as the same, so two ports unused by a recipe match for
            // that recipe.
            bool leftEmpty = left == null || left.Count == 0;
            bool rightEmpty = right == null || right.Count == 0;

            if (leftEmpty || rightEmpty) {
                return leftEmpty && rightEmpty;
            }

            return left.SetEquals(right);
        }

        private static int CompareDetectedGroups(
            DetectedGroup left,
            DetectedGroup right
        ) {
            // The transport order decides first; the port name only breaks ties.
            int labelCompare = MachineOutputPortGroupDetector.GetTransportOrder(left.Label).CompareTo(
                MachineOutputPortGroupDetector.GetTransportOrder(right.Label)
            );

            if (labelCompare != 0) {
                return labelCompare;
            }

            // A group with no ports would sort as '\0', ahead of any named port.
            char leftPort = left.Ports.Length == 0 ? '\0' : left.Ports[0];
            char rightPort = right.Ports.Length == 0 ? '\0' : right.Ports[0];

            return leftPort.CompareTo(rightPort);
        }

        /// <summary>
        /// Unknown labels, including "Output" and custom manual labels, all share order 3 and are
        /// then ordered by first port.
        /// </summary>
        private static int GetTransportOrder(string label) {
            switch (label) {
                case "Pipe":
                    return 0;

                case "Loose":
                    return 1;

                case "Flat":
                    return 2;

                default:
                    return 3;
            }
        }

        /// <summary>
        /// Strips underscores, hyphens and spaces and lower-cases the rest, e.g. "Loose_Bulk"
        /// becomes "loosebulk"; null or whitespace gives an empty string.
        /// </summary>
        private static string Normalize(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            return value
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Terms are normalized the same way as the value, so the call caller passes plain
        /// lowercase words; an empty value never matches.
        /// </summary>
        private static bool ContainsAny(
            string value,
            params string[] terms
        ) {
            if (string.IsNullOrEmpty(value)) {
                return false;
            }

            foreach (string term in terms) {
                string normalizedTerm = MachineOutputPortGroupDetector.Normalize(term);

                if (value.Contains(normalizedTerm)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Produces log text such as "Pipe[A,B] Flat[C,D]", taking each group's label from the
        /// entry for its first port.
        /// </summary>
        private static string FormatGroups(PrototypeRoutingInfo info) {
            List<string> formattedGroups = new List<string>(info.Groups.Length);

            foreach (char[] group in info.Groups) {
                string label = group.Length > 0 && info.LabelsByPort.TryGetValue(group[0], out string groupLabel)
                    ? groupLabel
                    : "Output";

                string[] portNames = Array.ConvertAll(
                    group,
                    port => port.ToString()
                );

                formattedGroups.Add(
                    label + "[" + string.Join(",", portNames) + "]"
                );
            }

            return string.Join(" ", formattedGroups);
        }
    }
}
