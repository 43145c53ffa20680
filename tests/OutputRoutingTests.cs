/*
 * Drives a smelting machine's output routing through the inspector's route and reset buttons. It
 * checks both the product fed to each port and the icon each port shows.
 */
using Mafi.Core.Factory.Machines;
using Xunit;

namespace ConfigurableMachineOutputs.Tests
{
    public class OutputRoutingTests
    {
        [Fact]
        public void OutputBuffersFollowTheRoutingThroughLaterRebuildsUntilReset()
        {
            var game = new Game();
            Machine machine = game.Open(game.Smelting);
            // Each pair reads product>port, so with no routing every product goes to the port its
            // recipe names.
            Assert.Equal("Steam>A Water>B Iron>C Slag>D", Game.Feeds(machine));

            // Clicking A's button swaps ports A and B, as the next assertion shows.
            game.RouteButton('A').Click();
            Assert.Equal("Steam>B Water>A Iron>C Slag>D", Game.Feeds(machine));

            // Reassigning the recipe rebuilds the output buffers, and the swap still holds
            // afterwards.
            machine.AssignRecipes(game.Smelting);
            Assert.Equal("Steam>B Water>A Iron>C Slag>D", Game.Feeds(machine));

            game.Reset.Click();
            Assert.Equal("Steam>A Water>B Iron>C Slag>D", Game.Feeds(machine));
        }

        [Fact]
        public void PortIconsShowTheProductsOfTheRoutedSourcePort()
        {
            var game = new Game();
            Machine machine = game.Open(game.Smelting);
            Assert.Equal("A:Steam B:Water C:Iron D:Slag", game.Icons(machine));

            game.RouteButton('C').Click();
            Assert.Equal("A:Steam B:Water C:Slag D:Iron", game.Icons(machine));
        }
    }
}
