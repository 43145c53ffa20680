/*
 * Drives the mod's routing panel through the Game helper as a player would, by showing machines,
 * clicking the category, route and reset buttons, and then checking the visible texts, the saved
 * config string and the buffers. Each route text gives the group label, the port, the product now
 * routed there and, in brackets, the port that product leaves by under default routing. A trailing
 * * marks a changed route or the expanded category. The tests also pin down that a change or reset
 * is refused with a warning while a buffer holds product, and that returning to default routing
 * leaves the config empty.
 */
using System.Linq;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using Xunit;

namespace ConfigurableMachineOutputs.Tests
{
    public class InspectorTests
    {
        /// <summary>
        /// These are the expected texts for an expanded panel on a Smelting machine with default
        /// routing: each product sits at its own port, so no route button is marked.
        /// </summary>
        private static readonly string[] DefaultPanel =
        {
            "[-] Output routing*", "Pipe A ← Steam [A]", "Pipe B ← Water [B]", "Flat C ← Iron [C]", "Flat D ← Slag [D]", "Reset output routing",
        };

        [Fact]
        public void PanelFollowsTheShownMachineAndItsRecipesHidingRedundantGroups()
        {
            var game = new Game();
            IoPortTemplate a = Game.Port('A'), b = Game.Port('B');
            var venting = new RecipeProto("Venting", "Venting", new RecipeOutput(game.Steam, a, b));
            game.Show(Game.Place(Game.Prototype(new[] { a, b }, venting), venting));
            // A machine whose only port group is redundant shows no buttons at all, not even the
            // category toggle.
            Assert.Empty(game.Visible());

            Machine machine = game.Open(game.Smelting);
            Assert.Equal(DefaultPanel, game.Visible());

            // Under Venting both pipes carry steam, so the pipe buttons hide and the flat buttons
            // show Venting's swapped products. The explicit Update stands in for the frame that
            // notices the recipe change.
            machine.AssignRecipes(game.Venting);
            game.Inspector.Update();
            Assert.Equal(new[] { "[-] Output routing*", "Flat C ← Slag [C]", "Flat D ← Iron [D]", "Reset output routing" }, game.Visible());

            game.Category.Click();
            Assert.Equal(new[] { "[+] Output routing" }, game.Visible());
        }

        [Fact]
        public void RouteButtonCyclesItsPortUnlessABufferHoldsProduct()
        {
            var game = new Game();
            Machine machine = game.Open(game.Smelting);

            // Clicking A in a two-port group swaps the pair: A now gets Water, which defaults to
            // B, and B gets Steam, and both are marked as changed.
            game.RouteButton('A').Click();
            Assert.Equal(
                new[] { "[-] Output routing*", "Pipe A ← Water [B]*", "Pipe B ← Steam [A]*", "Flat C ← Iron [C]", "Flat D ← Slag [D]", "Reset output routing" },
                game.Visible());

            string saved = game.Config();
            machine.OutputBuffers.First().Store(new Quantity(5));
            // Buttons[1] is the A route button. With 5 units in the first buffer, the click is
            // refused, the button's text turns into the warning and the saved config stays as it
            // was.
            game.Buttons[1].Click();
            Assert.Equal("Empty machine outputs before changing routing", game.Buttons[1].Text);
            Assert.Equal(saved, game.Config());

            // Cycling a two-port group again comes back to the default, which is no longer saved.
            machine.OutputBuffers.First().Empty();
            game.Buttons[1].Click();
            Assert.Equal(DefaultPanel, game.Visible());
            Assert.Equal("", game.Config());
        }

        [Fact]
        public void ResetRestoresTheDefaultRoutingUnlessABufferHoldsProduct()
        {
            var game = new Game();
            Machine machine = game.Open(game.Smelting);
            // Clicking C swaps the flat pair, so C shows Slag from D. The Contains check after the
            // refused reset proves that the swap survived.
            game.RouteButton('C').Click();

            machine.OutputBuffers.First().Store(new Quantity(1));
            game.Reset.Click();
            Assert.Equal("Empty machine outputs before changing routing", game.Reset.Text);
            Assert.Contains("Flat C ← Slag [D]*", game.Visible());

            machine.OutputBuffers.First().Empty();
            game.Reset.Click();
            Assert.Equal(DefaultPanel, game.Visible());
            Assert.Equal("", game.Config());
        }
    }
}
