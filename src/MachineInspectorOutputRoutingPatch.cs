/*
 * Adds a collapsible output-routing section to the machine inspector by postfixing its
 * constructor. The postfix builds one category button, a fixed pool of route buttons and a reset
 * button, and adds them as a single panel. It then registers observers that call RefreshControls
 * when the inspected machine, its assigned recipe set or the language changes. RefreshControls
 * alone decides visibility and labels: it hides everything, then fills route buttons in order from
 * the non-redundant port groups. It records in portBySlot which physical port each slot stands
 * for, so the click handlers know which port to cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using HarmonyLib;

using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace ConfigurableMachineOutputs
{
    /// <summary>
    /// UI-only routing editor. The native inspector continues to display and
    /// edit recipes. This patch never replaces RecipesAssigned or its callback.
    ///
    /// A category button is added, followed by the routing buttons and a reset
    /// button in a collapsible section. Port groups whose ports produce
    /// identical products for every assigned recipe are hidden.
    ///
    /// Controls are refreshed whenever the inspected machine, its assigned
    /// recipes or the current language change.
    /// </summary>
    [HarmonyPatch]
    internal static partial class MachineInspectorOutputRoutingPatch
    {
        /// <summary>
        /// Size of the reusable button pool; ports beyond this count get no button.
        /// </summary>
        private const int MaximumRoutingButtons = 26;
        private const string SwapIconPath =
            "Assets/ConfigurableMachineOutputs/Icons/SwapSymbol_256.png";
        private const BindingFlags AllInstanceMembers =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Static, so the expanded or collapsed choice is shared by every inspector instance and
        /// kept across machines.
        /// </summary>
        private static bool s_isRoutingExpanded;

        /// <summary>
        /// Picks the first constructor with two parameters whose first parameter type is named
        /// UiContext; the second parameter's type is not checked.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type machineInspectorType =
                AccessTools.TypeByName("Mafi.Unity.Ui.Inspectors.MachineInspector");

            if (machineInspectorType == null)
            {
                throw new TypeLoadException("Could not locate MachineInspector.");
            }

            ConstructorInfo constructor = machineInspectorType
                .GetConstructors(AllInstanceMembers)
                .FirstOrDefault(candidate =>
                {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    return parameters.Length == 2
                        && parameters[0].ParameterType.Name == "UiContext";
                });

            if (constructor == null)
            {
                throw new MissingMethodException(
                    machineInspectorType.FullName,
                    ".ctor(UiContext, StatisticsWindow.Controller)");
            }

            return constructor;
        }

        /// <summary>
        /// Handlers and observers capture the inspector, not a machine, and resolve the current
        /// machine on each call. One inspector is reused for whichever machine is being inspected.
        /// Any exception is logged and not rethrown out of the constructor patch.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                var routeButtons = new List<ButtonIconText>(MaximumRoutingButtons);
                // Slot-to-port table shared by reference between RefreshControls and the click
                // handlers; '\0' marks a hidden, unmapped slot.
                var portBySlot = new char[MaximumRoutingButtons];
                // Declared before the lambdas that capture it; those lambdas only run after the
                // assignment below, so they read the real button.
                ButtonIconText resetButton = null;

                var categoryButton = new ButtonIconText(
                    SwapIconPath,
                    ModLocalization.Get("ExpandOutputRouting").AsLoc()).Toggleable();

                categoryButton.OnClick(delegate
                {
                    // Toggles the shared flag and redraws from scratch; expansion is stored
                    // nowhere else.
                    s_isRoutingExpanded = !s_isRoutingExpanded;
                    RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, GetCurrentMachine(__instance));
                });

                for (int slotIndex = 0; slotIndex < MaximumRoutingButtons; slotIndex++)
                {
                    // Copied per iteration so each handler reads its own slot rather than the
                    // loop's final value.
                    int capturedSlotIndex = slotIndex;
                    var routeButton = new ButtonIconText(
                            SwapIconPath,
                            ModLocalization.Get("OutputRouting").AsLoc())
                        .Toggleable();

                    routeButton.OnClick(delegate
                    {
                        Machine machine = GetCurrentMachine(__instance);
                        char displayPort = portBySlot[capturedSlotIndex];

                        // A click on a slot that has since been cleared, or on a machine that is
                        // no longer supported, only redraws instead of changing routing.
                        if (displayPort == '\0'
                            || !MachineOutputRoutingState.IsSupported(machine))
                        {
                            RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, machine);
                            return;
                        }

                        // When blocked, the reason replaces the clicked button's label and no
                        // redraw happens, so the message stays until the next refresh.
                        if (!MachineOutputRoutingSafety.CanChangeRouting(
                                machine,
                                out string blockedMessage))
                        {
                            routeButton.SetValue(blockedMessage.AsLoc());
                            Log.Info(
                                "ConfigurableMachineOutputs: routing change blocked for machine "
                                + $"{machine.Id}: {blockedMessage}");
                            return;
                        }

                        // Outputs are rebuilt only when the cycle reports a change; the redraw
                        // below runs either way.
                        if (MachineOutputRoutingState.CyclePhysicalPort(machine, displayPort))
                        {
                            MachineOutputRoutingState.RebuildOutputs(machine);
                        }

                        RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, machine);
                        Log.Info(
                            "ConfigurableMachineOutputs: "
                            + $"Machine {machine.Id} routing: "
                            + MachineOutputRoutingState.GetMappingDescription(machine));
                    });

                    routeButtons.Add(routeButton);
                }

                resetButton = new ButtonIconText(
                    SwapIconPath,
                    ModLocalization.Get("ResetOutputRouting").AsLoc());

                // Uses the same guard order as a route click: the support check, then the safety
                // check, whose message replaces the reset label until the next refresh restores
                // it.
                resetButton.OnClick(delegate
                {
                    Machine machine = GetCurrentMachine(__instance);
                    if (!MachineOutputRoutingState.IsSupported(machine))
                    {
                        return;
                    }

                    if (!MachineOutputRoutingSafety.CanChangeRouting(
                            machine,
                            out string blockedMessage))
                    {
                        resetButton.SetValue(blockedMessage.AsLoc());
                        Log.Info(
                            "ConfigurableMachineOutputs: routing reset blocked for machine "
                            + $"{machine.Id}: {blockedMessage}");
                        return;
                    }

                    // Reset followed by rebuild, the same pairing a route click uses after a
                    // successful cycle.
                    MachineOutputRoutingState.Reset(machine);
                    MachineOutputRoutingState.RebuildOutputs(machine);
                    RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, machine);
                    Log.Info($"ConfigurableMachineOutputs: Machine {machine.Id} routing reset.");
                });

                // Fixes the panel order: category button, every pooled route button, then reset.
                // Hidden buttons keep their place.
                var components = new List<UiComponent>(routeButtons.Count + 2);
                components.Add(categoryButton);

                foreach (ButtonIconText routeButton in routeButtons)
                {
                    components.Add(routeButton);
                }

                components.Add(resetButton);

                AddPanel(__instance, components.ToArray());

                // Without the registrar interface, the controls are drawn once below and never
                // refreshed by observation.
                if (__instance is IUpdaterRegistrar updaterRegistrar)
                {
                    updaterRegistrar
                        .Observe(() => GetCurrentMachine(__instance))
                        .Do(machine => RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, machine));

                    // The signature changes when the machine or its set of recipe ids changes, so
                    // adding or removing a recipe triggers a redraw even while the machine stays
                    // the same.
                    updaterRegistrar
                        .Observe(() => GetAssignedRecipeSignature(GetCurrentMachine(__instance)))
                        .Do(ignoredSignature =>
                            RefreshControls(
                                categoryButton,
                                routeButtons,
                                portBySlot,
                                resetButton,
                                GetCurrentMachine(__instance)));

                    updaterRegistrar
                        .Observe(() => ModLocalization.CurrentLanguageCode)
                        .Do(ignoredLanguage =>
                            RefreshControls(
                                categoryButton,
                                routeButtons,
                                portBySlot,
                                resetButton,
                                GetCurrentMachine(__instance)));
                }

                // Initial draw, so the section is correct before any observer fires.
                RefreshControls(categoryButton, routeButtons, portBySlot, resetButton, GetCurrentMachine(__instance));
                Log.Info("ConfigurableMachineOutputs: added collapsible localized routing controls.");
            }
            catch (Exception exception)
            {
                Log.Error("ConfigurableMachineOutputs: failed to add routing controls. " + exception);
            }
        }

        /// <summary>
        /// Every call starts from all buttons hidden, unselected and unmapped, so a previous
        /// machine's labels or slot mappings never linger. A supported machine shows the category
        /// button, and route buttons are filled only when expanded. Example: with groups {A,B} and
        /// {C,D}, where every assigned recipe puts the same products on C and D, slots 0 and 1 get
        /// A and B, and slot 2 onward stays '\0'.
        /// </summary>
        private static void RefreshControls(
            ButtonIconText categoryButton,
            List<ButtonIconText> routeButtons,
            char[] portBySlot,
            ButtonIconText resetButton,
            Machine machine)
        {
            categoryButton.Visible(false).Selected(false);

            for (int slotIndex = 0; slotIndex < routeButtons.Count; slotIndex++)
            {
                routeButtons[slotIndex].Visible(false).Selected(false);
                portBySlot[slotIndex] = '\0';
            }

            if (resetButton != null)
            {
                resetButton.Visible(false);
                // Restores the default label, clearing any blocked message left by a reset click.
                resetButton.SetValue(ModLocalization.Get("ResetOutputRouting").AsLoc());
            }

            if (!MachineOutputRoutingState.IsSupported(machine))
            {
                return;
            }

            categoryButton.SetValue(
                ModLocalization.Get(s_isRoutingExpanded
                        ? "CollapseOutputRouting"
                        : "ExpandOutputRouting")
                    .AsLoc());
            categoryButton.Selected(s_isRoutingExpanded).Visible(true);

            if (!s_isRoutingExpanded)
            {
                return;
            }

            char[][] portGroups = MachineOutputRoutingState.GetSupportedPortGroups(machine);
            int logicalButtonIndex = 0;

            for (int groupIndex = 0; groupIndex < portGroups.Length; groupIndex++)
            {
                char[] group = portGroups[groupIndex];

                // Groups with fewer than two ports are always skipped. With no assigned recipes
                // nothing counts as redundant, so every larger group is shown.
                if (IsGroupRedundantForAssignedRecipes(machine, group))
                {
                    continue;
                }

                for (int portIndex = 0; portIndex < group.Length; portIndex++)
                {
                    // Stops filling once the pool is used up. The break only leaves the inner
                    // loop, so later groups also hit it and are dropped.
                    if (logicalButtonIndex >= routeButtons.Count)
                    {
                        break;
                    }

                    ButtonIconText routeButton = routeButtons[logicalButtonIndex];
                    char displayPort = group[portIndex];
                    char sourcePort =
                        MachineOutputRoutingState.GetSourcePortForPhysical(
                            machine,
                            displayPort);

                    string transport = ModLocalization.GetTransportLabel(
                        MachineOutputRoutingState.GetPortGroupLabel(
                            machine,
                            displayPort));
                    string products =
                        GetProductNamesForPhysicalPort(machine, displayPort);

                    // The label shows transport type, physical port, the products reaching it and,
                    // in brackets, the source port feeding it. The button shows as selected when
                    // those two ports differ.
                    routeButton.SetValue(
                        $"{transport} {displayPort} ← {products} [{sourcePort}]".AsLoc());
                    routeButton.Selected(displayPort != sourcePort);
                    routeButton.Visible(true);

                    portBySlot[logicalButtonIndex] = displayPort;
                    logicalButtonIndex++;
                }
            }

            if (resetButton != null)
            {
                // Reset also stays visible when no route button was shown but custom routing
                // exists, so a mapping can still be cleared after its groups become redundant.
                resetButton.Visible(
                    logicalButtonIndex > 0
                    || MachineOutputRoutingState.HasCustomRouting(machine));
            }
        }

        /// <summary>
        /// True means hide. The group is redundant only if there is at least one assigned recipe
        /// and every assigned recipe puts the same product set on each of its ports; one differing
        /// recipe makes it worth showing. A null machine or group, or a group of fewer than two
        /// ports, also counts as redundant.
        /// </summary>
        private static bool IsGroupRedundantForAssignedRecipes(
            Machine machine,
            char[] group)
        {
            if (machine == null
                || group == null
                || group.Length < 2)
            {
                return true;
            }

            bool foundAssignedRecipe = false;

            foreach (RecipeProto recipe in machine.RecipesAssigned)
            {
                foundAssignedRecipe = true;

                if (!GroupProducesIdenticalProducts(machine, recipe, group))
                {
                    return false;
                }
            }

            return foundAssignedRecipe;
        }

        private static bool GroupProducesIdenticalProducts(
            Machine machine,
            RecipeProto recipe,
            char[] group)
        {
            // Compares each port's set with the first port's set. Set equality ignores order and
            // amounts, so two ports carrying product X match even if their quantities differ.
            HashSet<ProductProto.ID> firstSet =
                GetProductIdsForPhysicalPortInRecipe(machine, recipe, group[0]);

            for (int index = 1; index < group.Length; index++)
            {
                HashSet<ProductProto.ID> otherSet =
                    GetProductIdsForPhysicalPortInRecipe(machine, recipe, group[index]);

                if (!firstSet.SetEquals(otherSet))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The ids of the recipe's products that leave by the source port routed to the physical
        /// port.
        /// </summary>
        private static HashSet<ProductProto.ID> GetProductIdsForPhysicalPortInRecipe(
            Machine machine,
            RecipeProto recipe,
            char physicalPort)
        {
            // Looks through the routing first: products are gathered for the source port mapped to
            // this physical port, matching RecipeOutput ports by name.
            char sourcePort =
                MachineOutputRoutingState.GetSourcePortForPhysical(machine, physicalPort);
            var productIds = new HashSet<ProductProto.ID>();

            foreach (RecipeOutput output in recipe.Outputs)
            {
                if (output.Ports.Any(port => port.Name == sourcePort))
                {
                    productIds.Add(output.Product.Id);
                }
            }

            return productIds;
        }

        /// <summary>
        /// Appends, in recipe order, the recipe's products that leave by the source port routed to
        /// the physical port, skipping any already seen.
        /// </summary>
        private static void AddProductsFromRecipe(
            Machine machine,
            RecipeProto recipe,
            char physicalPort,
            List<ProductProto> products,
            HashSet<ProductProto.ID> seenProductIds)
        {
            char sourcePort =
                MachineOutputRoutingState.GetSourcePortForPhysical(machine, physicalPort);

            foreach (RecipeOutput output in recipe.Outputs)
            {
                // Add returns false for a repeated id, so a product listed by several recipes
                // appears once, at its first position.
                if (output.Ports.Any(port => port.Name == sourcePort)
                    && seenProductIds.Add(output.Product.Id))
                {
                    products.Add(output.Product);
                }
            }
        }

        /// <summary>
        /// Builds the label text for one physical port. Assigned recipes are used when any exist;
        /// otherwise every recipe of the prototype is scanned, so an idle machine still lists what
        /// each port could carry. Example: assigned recipes giving X, then Y and X, on the same
        /// source port yield "X / Y". No products yields the localized Unused text.
        /// </summary>
        private static string GetProductNamesForPhysicalPort(
            Machine machine,
            char requestedPhysicalPort)
        {
            var products = new List<ProductProto>();
            var seenProductIds = new HashSet<ProductProto.ID>();
            bool hasAssignedRecipes = false;

            foreach (RecipeProto recipe in machine.RecipesAssigned)
            {
                hasAssignedRecipes = true;
                AddProductsFromRecipe(
                    machine,
                    recipe,
                    requestedPhysicalPort,
                    products,
                    seenProductIds);
            }

            if (!hasAssignedRecipes)
            {
                foreach (RecipeProto recipe in machine.Prototype.Recipes)
                {
                    AddProductsFromRecipe(
                        machine,
                        recipe,
                        requestedPhysicalPort,
                        products,
                        seenProductIds);
                }
            }

            if (products.Count == 0)
            {
                return ModLocalization.Get("Unused");
            }

            var productNames = new List<string>(products.Count);

            foreach (ProductProto product in products)
            {
                productNames.Add(GetProductDisplayName(product));
            }

            return string.Join(" / ", productNames);
        }

        private static string GetProductDisplayName(ProductProto product)
        {
            if (product == null)
            {
                return ModLocalization.Get("Unknown");
            }

            // Falls back to the id when the localized name is blank.
            string localizedName = product.Strings.Name.ToString();

            if (!string.IsNullOrWhiteSpace(localizedName))
            {
                return localizedName;
            }

            return product.Id.ToString();
        }

        /// <summary>
        /// Machine id plus recipe ids sorted ordinally, so the same set in another order gives the
        /// same string and the observer does not fire. Null recipes are left out, and a null
        /// machine yields an empty string.
        /// </summary>
        private static string GetAssignedRecipeSignature(Machine machine)
        {
            if (machine == null)
            {
                return string.Empty;
            }

            var recipeIds = new List<string>();

            foreach (RecipeProto recipe in machine.RecipesAssigned)
            {
                if (recipe != null)
                {
                    recipeIds.Add(recipe.Id.ToString());
                }
            }

            recipeIds.Sort(StringComparer.Ordinal);

            return machine.Id.ToString() + "|" + string.Join(",", recipeIds);
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, checking at each level a declared
        /// property and then a declared field named Entity; the first one holding a Machine wins.
        /// Returns null when none does, including when Entity holds an entity that is not a
        /// machine.
        /// </summary>
        private static Machine GetCurrentMachine(object inspector)
        {
            if (inspector == null)
            {
                return null;
            }

            Type inspectorType = inspector.GetType();

            for (Type currentType = inspectorType;
                 currentType != null;
                 currentType = currentType.BaseType)
            {
                PropertyInfo property = currentType.GetProperty(
                    "Entity",
                    AllInstanceMembers | BindingFlags.DeclaredOnly);

                if (property != null && property.GetValue(inspector) is Machine machine)
                {
                    return machine;
                }

                FieldInfo field = currentType.GetField(
                    "Entity",
                    AllInstanceMembers | BindingFlags.DeclaredOnly);

                if (field != null && field.GetValue(inspector) is Machine fieldMachine)
                {
                    return fieldMachine;
                }
            }

            return null;
        }

        /// <summary>
        /// Passes the components array as the single argument, wrapped in an object array so
        /// reflection does not spread it across parameters.
        /// </summary>
        private static void AddPanel(object inspector, params UiComponent[] components)
        {
            MethodInfo addPanel = FindAddPanelMethod(inspector.GetType());

            if (addPanel == null)
            {
                throw new MissingMethodException(
                    inspector.GetType().FullName,
                    "AddPanelWithHeader(UiComponent[])");
            }

            addPanel.Invoke(inspector, new object[] { components });
        }

        private static MethodInfo FindAddPanelMethod(Type inspectorType)
        {
            for (Type currentType = inspectorType;
                 currentType != null;
                 currentType = currentType.BaseType)
            {
                // Only an exact UiComponent[] parameter type matches. The first match found
                // walking upward from the runtime type is used, so a subclass declaration takes
                // precedence.
                MethodInfo method = currentType
                    .GetMethods(AllInstanceMembers | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(candidate =>
                    {
                        if (candidate.Name != "AddPanelWithHeader")
                        {
                            return false;
                        }

                        ParameterInfo[] parameters = candidate.GetParameters();
                        return parameters.Length == 1
                            && parameters[0].ParameterType == typeof(UiComponent[]);
                    });

                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }
    }
}
