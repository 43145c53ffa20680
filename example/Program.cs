// Plays the game's part: sets the language, constructs the mod, places a machine and drives the
// routing panel in the machine inspector, printing what the mod computes after each step.
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigurableMachineOutputs;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        // The first command-line argument picks the interface language, and "en" is used when none
        // is given; it is set before the mod is constructed, in the same order as the tests' Game
        // helper.
        PlayerPrefs.SetString("UserInterfaceLanguage", args.Length > 0 ? args[0] : "en");
        var mod = new ConfigurableMachineOutputsMod(new ModManifest());
        // The registrator passed here creates each IModData type the mod asks for and calls its
        // RegisterData with itself.
        mod.RegisterPrototypes(new ProtoRegistrator());

        var water = new ProductProto("Water", "Water", "Fluid");
        var steam = new ProductProto("Steam", "Steam", "Fluid");
        var iron = new ProductProto("Iron", "Iron", "Countable");
        var slag = new ProductProto("Slag", "Slag", "Countable");
        // A and B are pipe outputs and C and D are flat conveyor outputs. Smelting sends Steam,
        // Water, Iron and Slag to A, B, C and D, and Washing swaps each pair within its shape.
        var pipeA = new IoPortTemplate('A', IoPortType.Output, new PortSpec("Pipe"));
        var pipeB = new IoPortTemplate('B', IoPortType.Output, new PortSpec("Pipe"));
        var flatC = new IoPortTemplate('C', IoPortType.Output, new PortSpec("FlatConveyor"));
        var flatD = new IoPortTemplate('D', IoPortType.Output, new PortSpec("FlatConveyor"));
        var smelting = new RecipeProto("Smelting", "Smelting",
            new RecipeOutput(steam, pipeA), new RecipeOutput(water, pipeB),
            new RecipeOutput(iron, flatC), new RecipeOutput(slag, flatD));
        var washing = new RecipeProto("Washing", "Washing",
            new RecipeOutput(water, pipeA), new RecipeOutput(steam, pipeB),
            new RecipeOutput(slag, flatC), new RecipeOutput(iron, flatD));
        var smelter = new MachineProto("Smelter", "Smelter", new[] { pipeA, pipeB, flatC, flatD }, smelting, washing);

        // Assigning Smelting rebuilds the output buffers as one per product: Steam feeds A, Water
        // feeds B, Iron feeds C and Slag feeds D.
        var machine = new Machine(1, smelter);
        machine.AssignRecipes(smelting);
        // The machine is set as the shown entity, and one Update then runs every observer
        // registered on the inspector, as a frame would.
        var inspector = new MachineInspector(new UiContext(), new StatisticsWindow.Controller());
        inspector.Entity = machine;
        inspector.Update();

        // Single throws unless the inspector holds exactly one panel. Its buttons keep their
        // order: the category toggle comes first, reset comes last and the route buttons lie
        // between, with routes[0] used for port A and routes[2] for port C in the steps below.
        List<ButtonIconText> buttons = inspector.Panels.Single().Cast<ButtonIconText>().ToList();
        ButtonIconText category = buttons.First();
        ButtonIconText reset = buttons.Last();
        List<ButtonIconText> routes = buttons.Skip(1).Take(buttons.Count - 2).ToList();
        var resolver = new PortProductsResolver();

        // Prints the visible buttons, marking selected ones. When routing is true it also prints
        // which ports each buffer feeds, what the resolver reports for each port and the saved
        // mapping string.
        void Print(string step, bool routing)
        {
            Console.WriteLine($"== {step}");
            foreach (ButtonIconText button in buttons.Where(b => b.IsVisible))
            {
                Console.WriteLine($"   button: {button.Text}{(button.IsSelected ? "  (selected)" : "")}");
            }

            if (!routing)
            {
                return;
            }

            foreach (var buffer in machine.OutputBuffers)
            {
                Console.WriteLine($"   buffer {buffer.Product.Id} ({buffer.Quantity}) feeds {string.Join(",", buffer.Ports.Select(p => p.Name))}");
            }

            foreach (IoPort port in machine.Ports)
            {
                // With both flags true, the resolver falls back on all of the prototype's recipes
                // when none is assigned and drops repeated products.
                Console.WriteLine($"   port {port.Name} shows {string.Join(",", resolver.GetPortProducts(port, true, true).Select(p => p.Id))}");
            }

            // The mapping string is read back from the mod's config, and "" is printed when the
            // key is missing.
            Console.WriteLine($"   config: \"{mod.JsonConfig.GetString("output_port_mappings", "")}\"");
        }

        Print("machine shown in the inspector", true);
        category.Click();
        Print("category button clicked (expand)", false);
        routes[0].Click();
        Print("route button of port A clicked", true);
        // Steam now sits in a buffer, so the second click on A tests the mod's behaviour while a
        // buffer holds product. The tests show that such a change is refused with a warning text.
        machine.OutputBuffers.First(b => b.Product == steam).Store(new Quantity(10));
        routes[0].Click();
        Print("10 Steam in a buffer, route button of port A clicked again", true);
        // Emptying the steam buffer lets the following reset go through.
        machine.OutputBuffers.First(b => b.Product == steam).Empty();
        reset.Click();
        Print("buffer emptied, reset clicked", true);
        routes[2].Click();
        Print("route button of port C clicked", true);
        // Here the construction manager only records and logs the machine. The config is printed
        // afterwards to show what the mod kept for the destroyed machine.
        new ConstructionManager().DestroyEntity(machine, "deconstructed");
        Console.WriteLine($"== machine destroyed\n   config: \"{mod.JsonConfig.GetString("output_port_mappings", "")}\"");
    }
}
