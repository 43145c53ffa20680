/*
 * Checks how the mod finds the groups of output ports a player can reroute, and how it labels each
 * group. Each test builds ports, recipes and a placed machine with the Game helpers, then calls
 * MachineOutputRoutingState's static methods directly, with no inspector involved. The cases show
 * that output ports of one shape carrying different products form a group, and that input ports
 * and ports of other shapes stay out. They also show that ports carrying the same product under
 * each recipe form no group, and that a group on an unnamed shape is split and labelled by product
 * type.
 */
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Xunit;

namespace ConfigurableMachineOutputs.Tests
{
    public class DetectionTests
    {
        private static readonly ProductProto Water = Game.Product("Water", "Fluid");
        private static readonly ProductProto Steam = Game.Product("Steam", "Fluid");

        [Fact]
        public void PipeOutputsWithDifferentProductsFormOneGroupApartFromOtherShapesAndTypes()
        {
            // D is a pipe but an input, and C is an output of another shape, so only A and B are
            // expected to group, even though Water also leaves by C and Steam by D.
            IoPortTemplate a = Game.Port('A'), b = Game.Port('B'), c = Game.Port('C', "FlatConveyor"), d = Game.Port('D', "Pipe", IoPortType.Input);
            var recipe = new RecipeProto("R", "R", new RecipeOutput(Water, a, c), new RecipeOutput(Steam, b, d));
            Machine machine = Game.Place(Game.Prototype(new[] { a, b, c, d }, recipe), recipe);

            Assert.Equal(new[] { 'A', 'B' }, Assert.Single(MachineOutputRoutingState.GetSupportedPortGroups(machine)));
            Assert.Equal("Pipe", MachineOutputRoutingState.GetPortGroupLabel(machine, 'A'));
            Assert.True(MachineOutputRoutingState.IsSupported(machine));
        }

        [Fact]
        public void PortsCarryingTheSameProductsInEveryRecipeFormNoGroup()
        {
            IoPortTemplate a = Game.Port('A'), b = Game.Port('B');
            var venting = new RecipeProto("Venting", "Venting", new RecipeOutput(Steam, a, b));
            var draining = new RecipeProto("Draining", "Draining", new RecipeOutput(Water, a, b));
            // Under each recipe both ports carry the one product together, so swapping them would
            // change nothing.
            Machine machine = Game.Place(Game.Prototype(new[] { a, b }, venting, draining), venting);

            Assert.Empty(MachineOutputRoutingState.GetSupportedPortGroups(machine));
            Assert.False(MachineOutputRoutingState.IsSupported(machine));
        }

        [Fact]
        public void LabelFallsBackOnTheProductTypeWhenTheShapeNamesNoTransport()
        {
            // All four ports share the shape Chute, so the split into A,B and C,D can only come
            // from the product types Loose and Countable. The Countable group is labelled Output.
            IoPortTemplate a = Game.Port('A', "Chute"), b = Game.Port('B', "Chute"), c = Game.Port('C', "Chute"), d = Game.Port('D', "Chute");
            var recipe = new RecipeProto("R", "R",
                new RecipeOutput(Game.Product("Sand", "Loose"), a), new RecipeOutput(Game.Product("Gravel", "Loose"), b),
                new RecipeOutput(Game.Product("Iron", "Countable"), c), new RecipeOutput(Game.Product("Slag", "Countable"), d));
            Machine machine = Game.Place(Game.Prototype(new[] { a, b, c, d }, recipe), recipe);

            Assert.Equal(new[] { new[] { 'A', 'B' }, new[] { 'C', 'D' } }, MachineOutputRoutingState.GetSupportedPortGroups(machine));
            Assert.Equal("Loose", MachineOutputRoutingState.GetPortGroupLabel(machine, 'A'));
            Assert.Equal("Output", MachineOutputRoutingState.GetPortGroupLabel(machine, 'C'));
        }
    }
}
