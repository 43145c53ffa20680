/*
 * Covers how routings persist. Each saved entry is a machine key, a pipe, and comma-separated
 * source:target port pairs, and entries are joined by semicolons. The tests write a routing and
 * read saves back. They also cover migrating the older list of swapped ids, dropping mappings
 * whose ports no longer fit, skipping undecodable keys with a message on standard error, and
 * forgetting a destroyed machine. The panel is also checked to follow the game's language.
 */
using System;
using System.IO;
using System.Text;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using UnityEngine;
using Xunit;

namespace ConfigurableMachineOutputs.Tests
{
    public class SavedRoutingTests
    {
        /// <summary>
        /// Builds the key the config stores, which is the Base64 of the machine id's text in UTF-8.
        /// </summary>
        private static string Key(Machine machine) => Convert.ToBase64String(Encoding.UTF8.GetBytes(machine.Id.ToString()));

        [Fact]
        public void RoutingIsSavedAndReadBackWhenALoadedSaveChangesTheConfig()
        {
            var game = new Game();
            Machine machine = game.Open(game.Smelting);
            game.RouteButton('A').Click();
            Assert.Equal(Key(machine) + "|A:B,B:A,C:C,D:D", game.Config());

            // Loading replaces the routing in memory, so the icons now show the saved C/D swap
            // instead of the A/B swap clicked above.
            game.Load("output_port_mappings", Key(machine) + "|A:A,B:B,C:D,D:C");
            Assert.Equal("A:Steam B:Water C:Slag D:Iron", game.Icons(machine));
        }

        [Fact]
        public void LoadingMigratesLegacySwapsDropsMappingsThatNoLongerFitAndSkipsInvalidEntries()
        {
            var game = new Game();
            IoPortTemplate x = Game.Port('X'), y = Game.Port('Y');
            var recipe = new RecipeProto("R", "R", new RecipeOutput(game.Steam, x), new RecipeOutput(game.Water, y));
            MachineProto prototype = Game.Prototype(new[] { x, y }, recipe);
            Machine legacy = Game.Place(prototype, recipe), misfit = Game.Place(prototype, recipe), kept = Game.Place(prototype, recipe);
            TextWriter standardError = Console.Error;
            var errors = new StringWriter();
            // Standard error is captured so the skipped-entry message can be checked. It is
            // restored in finally so a failing assertion does not leave it redirected.
            Console.SetError(errors);
            try
            {
                game.Load("swapped_machine_ids", Key(legacy));
                // The first key is not Base64. The misfit entry maps Y to a port Z that the
                // prototype lacks, and the kept entry holds a valid swap.
                game.Load("output_port_mappings", $"not-base64!|X:Y,Y:X;{Key(misfit)}|X:X,Y:Z;{Key(kept)}|X:Y,Y:X");

                Assert.Equal("X:Water Y:Steam", game.Icons(legacy));
                // The misfit loses its whole mapping, not only the Y:Z pair, so it keeps recipe
                // order.
                Assert.Equal("X:Steam Y:Water", game.Icons(misfit));
                Assert.Equal("X:Water Y:Steam", game.Icons(kept));
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("ignored an invalid saved routing entry", errors.ToString());
            // Once migrated, the legacy setting is emptied and its swap is rewritten in the new
            // format. The misfit entry is not saved back.
            Assert.Equal("", game.Config("swapped_machine_ids"));
            Assert.Contains(Key(legacy) + "|X:Y,Y:X", game.Config());
            Assert.DoesNotContain(Key(misfit), game.Config());
        }

        [Fact]
        public void DestroyingAMachineRemovesOnlyItsSavedRouting()
        {
            var game = new Game();
            Machine destroyed = game.Open(game.Smelting);
            game.RouteButton('A').Click();
            Machine other = game.Open(game.Smelting);
            game.RouteButton('C').Click();

            // Only the destroyed machine's entry goes, and the other machine's C/D swap remains.
            new ConstructionManager().DestroyEntity(destroyed, "deconstructed");
            Assert.Equal(Key(other) + "|A:A,B:B,C:D,D:C", game.Config());
        }

        [Fact]
        public void PanelTextsFollowTheGamesLanguageOnTheNextFrameUpdate()
        {
            var game = new Game();
            game.Open(game.Smelting);

            PlayerPrefs.SetString("UserInterfaceLanguage", "pt-BR");
            game.Inspector.Update();
            Assert.Equal(
                new[] { "[-] Roteamento de saídas*", "Tubo A ← Steam [A]", "Tubo B ← Water [B]", "Plano C ← Iron [C]", "Plano D ← Slag [D]", "Redefinir roteamento" },
                game.Visible());

            // The underscored zh_CN selects a translation just as the hyphenated pt-BR does, while
            // sv shows the English text.
            PlayerPrefs.SetString("UserInterfaceLanguage", "zh_CN");
            game.Inspector.Update();
            Assert.Equal("[-] 输出路由", game.Category.Text);

            PlayerPrefs.SetString("UserInterfaceLanguage", "sv");
            game.Inspector.Update();
            Assert.Equal("[-] Output routing", game.Category.Text);
        }
    }
}
