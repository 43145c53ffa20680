using System.Collections.Generic;
using System.Linq;
using ConfigurableMachineOutputs;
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
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigurableMachineOutputs.Tests
{
    /// <summary>
    /// Plays the game's part for one test: a freshly constructed mod, a smelter prototype with
    /// pipe ports A, B and flat ports C, D, and a machine inspector.
    /// </summary>
    internal sealed class Game
    {
        private static int s_nextId;

        public readonly ConfigurableMachineOutputsMod Mod;
        public readonly ProductProto Steam = Product("Steam", "Fluid");
        public readonly ProductProto Water = Product("Water", "Fluid");
        public readonly ProductProto Iron = Product("Iron", "Countable");
        public readonly ProductProto Slag = Product("Slag", "Countable");
        public readonly RecipeProto Smelting;
        public readonly RecipeProto Venting;
        public readonly MachineProto Smelter;
        public readonly MachineInspector Inspector;
        public readonly PortProductsResolver Resolver = new PortProductsResolver();

        public Game()
        {
            PlayerPrefs.SetString("UserInterfaceLanguage", "en");
            Mod = new ConfigurableMachineOutputsMod(new ModManifest());
            IoPortTemplate a = Port('A'), b = Port('B'), c = Port('C', "FlatConveyor"), d = Port('D', "FlatConveyor");
            Smelting = new RecipeProto("Smelting", "Smelting", new RecipeOutput(Steam, a), new RecipeOutput(Water, b),
                new RecipeOutput(Iron, c), new RecipeOutput(Slag, d));
            // Under Venting both pipes carry steam, so the pipe group is redundant for it.
            Venting = new RecipeProto("Venting", "Venting", new RecipeOutput(Steam, a, b),
                new RecipeOutput(Slag, c), new RecipeOutput(Iron, d));
            Smelter = Prototype(new[] { a, b, c, d }, Smelting, Venting);
            // Made after the mod, as the game does, so the mod's patch adds its panel.
            Inspector = new MachineInspector(new UiContext(), new StatisticsWindow.Controller());
        }

        public List<ButtonIconText> Buttons => Inspector.Panels.Single().Cast<ButtonIconText>().ToList();

        public ButtonIconText Category => Buttons.First();

        public ButtonIconText Reset => Buttons.Last();

        public static IoPortTemplate Port(char name, string shape = "Pipe", IoPortType type = IoPortType.Output) =>
            new IoPortTemplate(name, type, new PortSpec(shape));

        public static ProductProto Product(string id, string type) => new ProductProto(id, id, type);

        /// <summary>
        /// Each prototype gets its own id, because the mod caches groups per prototype id.
        /// </summary>
        public static MachineProto Prototype(IoPortTemplate[] ports, params RecipeProto[] recipes) =>
            new MachineProto("Proto" + ++s_nextId, "Machine", ports, recipes);

        public static Machine Place(MachineProto prototype, params RecipeProto[] recipes)
        {
            var machine = new Machine(++s_nextId, prototype);
            machine.AssignRecipes(recipes);
            return machine;
        }

        public Machine Place(params RecipeProto[] recipes) => Place(Smelter, recipes);

        public void Show(Machine machine)
        {
            Inspector.Entity = machine;
            Inspector.Update();
        }

        /// <summary>
        /// Places a smelter with the recipes and shows it in the inspector with the panel expanded.
        /// </summary>
        public Machine Open(params RecipeProto[] recipes)
        {
            Machine machine = Place(recipes);
            Show(machine);
            Expand();
            return machine;
        }

        /// <summary>
        /// The expanded state is shared by every inspector, so it may be left over from another test.
        /// </summary>
        private void Expand()
        {
            if (Category.Text.StartsWith("[+]"))
            {
                Category.Click();
            }
        }

        public ButtonIconText RouteButton(char port) => Buttons.Single(b => b.IsVisible && b.Text.Contains($" {port} ←"));

        /// <summary>
        /// The visible buttons' texts, a selected one marked with *.
        /// </summary>
        public string[] Visible() => Buttons.Where(b => b.IsVisible).Select(b => b.Text + (b.IsSelected ? "*" : "")).ToArray();

        public string Config(string key = "output_port_mappings") => Mod.JsonConfig.GetString(key, "");

        public void Load(string key, string value) => Mod.JsonConfig.TrySetValue(key, value, out _);

        /// <summary>
        /// Which ports each output buffer feeds, e.g. "Steam>A Water>B".
        /// </summary>
        public static string Feeds(Machine machine) =>
            string.Join(" ", machine.OutputBuffers.Select(b => b.Product.Id + ">" + string.Concat(b.Ports.Select(p => p.Name))));

        /// <summary>
        /// What the game's port icons show, e.g. "A:Steam B:Water".
        /// </summary>
        public string Icons(Machine machine) =>
            string.Join(" ", machine.Ports.Select(p => p.Name + ":" + string.Join("/", Resolver.GetPortProducts(p, true, true).Select(x => x.Id))));
    }
}
