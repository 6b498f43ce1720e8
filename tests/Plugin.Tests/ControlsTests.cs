/*
 * Runs the plugin in a game built by the Game fixture, usually as a script of commands passed to
 * Run. The commands are waits in seconds, key presses with an optional hold time, scheme and
 * language switches, and show dumps. Shows splits the output into one dump per show command, and
 * the assertions look in those dumps for canvas names, texts and saved config lines. Configure
 * supplies config text before a run, which is how saved binding overrides are fed in. The last
 * test runs the plugin in this process instead.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SkinCollection.Tests
{
    /// <summary>Jobs P6–P9: the tip, the Controls rows, saved rebinding and tap/hold on one button.</summary>
    public class ControlsTests
    {
        private const string Tip = "to open your skin collection.";

        /// <summary>
        /// The one-digit id completes the 11-digit last group into a full GUID (…516 plus "1" gives
        /// …5161), which picks the binding to override. The path and interactions arguments are raw
        /// JSON tokens, so callers pass a quoted empty string or null.
        /// </summary>
        private static string Overrides(string id, string path, string interactions)
            => "[Controls]\nBindingOverrides = {\"bindings\":[{\"action\":\"SkinCollection/OpenSkinMenu\",\"id\":\"5b1f0c1e-6a43-4f7e-9d0a-1c2e3f40516"
                + id + "\",\"path\":" + path + ",\"interactions\":" + interactions + ",\"processors\":null}]}\n";

        [Fact]
        public void TipNamesTheOpenKeyAfterFiveQuietSecondsAndEndsWhenTheGalleryOpens()
        {
            var game = new Game();
            // The waits add up. Nothing shows at 4.5 s, and at 5.5 s the tip names K for the
            // keyboard. It then names Select for the controller, and switches to German after the
            // language change. Two K presses open and close the gallery, after which the hint is
            // gone and TutorialHint = false is saved.
            string[] shows = Game.Shows(game.Run("wait 4.5", "show", "wait 1", "show", "scheme Controller", "show", "language de", "show",
                "press <Keyboard>/k", "press <Keyboard>/k", "wait 1", "show"));

            Assert.DoesNotContain(Tip, shows[0]);
            Assert.Contains("text Description: Press K " + Tip, shows[1]);
            Assert.Contains("text Description: Hold Select " + Tip, shows[2]);
            Assert.Contains("text Description: Halte Select, um deine Skin-Sammlung zu öffnen.", shows[3]);
            Assert.DoesNotContain("SkinCollectionHint", shows[4]);
            Assert.Contains("TutorialHint = false", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void TipCountRestartsAfterAVanillaBoxOrAPause()
        {
            // With a vanilla tutorial box in the world, no tip shows at 7.5 s, later than the 5.5
            // s of a plain run, and the tip appears by 8.5 s.
            string[] boxed = Game.Shows(new Game(Game.SampleWorld + "\ntutorial Fishing 3\n")
                .Run("wait 7.5", "show", "wait 1", "show"));
            // Escape pressed twice pauses and then resumes the game, and the count starts again
            // from the resume. So there is no tip 4.5 s after the resume and there is one 1 s
            // later, even though 8.5 s have passed in all.
            string[] paused = Game.Shows(new Game().Run("wait 3", "press <Keyboard>/escape", "press <Keyboard>/escape", "wait 4.5", "show", "wait 1", "show"));

            Assert.DoesNotContain(Tip, boxed[0]);
            Assert.Contains(Tip, boxed[1]);
            Assert.DoesNotContain(Tip, paused[0]);
            Assert.Contains(Tip, paused[1]);
        }

        [Fact]
        public void TipAsksForABindingWhenTheOpenKeyIsUnbound()
        {
            var game = new Game();
            // Setting binding 1 to an empty path leaves the default keyboard scheme with no key,
            // so the tip asks for a binding instead of naming a key.
            game.Configure(Overrides("1", "\"\"", "null"));

            Assert.Contains("Bind a key to \"Skin Collection\" in the Controls menu " + Tip, game.Run("wait 6", "show"));
        }

        [Fact]
        public void ControlsMenuShowsTheTwoRowsWithTheirBindings()
        {
            string show = Game.Shows(new Game().Run("controls", "show"))[0];

            // Each row is a label followed by a keyboard binding button and a controller binding
            // button. Only Skin Collection carries the (hold) tag, written as a rich-text size
            // tag.
            Assert.Contains("text Label: Inventory\n  image Button\n  text BindingText: I\n  image Button\n  text BindingText: Button North\n"
                + "  text Label: Skin Collection <size=75%>(hold)</size>\n  image Button\n  text BindingText: K\n  image Button\n  text BindingText: Select\n"
                + "  text Label: Show unobtainable skins\n  image Button\n  text BindingText: U\n  image Button\n  text BindingText: D-Pad Up", show);
        }

        [Fact]
        public void HoldTagAndTipFollowTheBinding()
        {
            var game = new Game();
            // Giving binding 2 a press interaction removes the (hold) tag from the label and
            // changes the controller tip to Press Select.
            game.Configure(Overrides("2", "null", "\"press\""));
            string show = Game.Shows(game.Run("scheme Controller", "controls", "wait 6", "show"))[0];

            Assert.Contains("text Label: Skin Collection\n", show);
            Assert.Contains("Press Select " + Tip, show);
        }

        [Fact]
        public void RebindingIsSavedAndAppliedAtTheNextStart()
        {
            var game = new Game();
            // The first Run saves the rebinding. The second Run is a fresh start that must load
            // it, so K no longer opens the gallery and J does, which the close text shows.
            game.Run("rebind OpenSkinMenu <Keyboard>/j");
            string[] shows = Game.Shows(game.Run("press <Keyboard>/k", "show", "press <Keyboard>/j", "show"));

            Assert.DoesNotContain("SkinCollectionCanvas", shows[0]);
            Assert.Contains("text CloseText: Close J", shows[1]);
        }

        [Fact]
        public void BrokenSavedBindingsAreIgnoredWithAWarning()
        {
            var game = new Game();
            // The override text cannot be parsed, so a warning is logged and the default K still
            // opens the gallery.
            game.Configure("[Controls]\nBindingOverrides = {broken\n");
            string output = game.Run("press <Keyboard>/k", "show");

            Assert.Contains("[Warning:Skin Collection] Ignoring invalid saved bindings", output);
            Assert.Contains("SkinCollectionCanvas", Game.Shows(output)[0]);
        }

        [Fact]
        public void HoldOpensOrClosesTheGalleryAndATapTogglesOnlyTheJournal()
        {
            // The number after the path is the hold time: 0.8 s counts as a hold and 0.1 s as a
            // tap. The first hold opens the gallery without ThinkingCanvas, and the second closes
            // it back to MainCanvas. The tap brings up ThinkingCanvas with no gallery.
            string[] shows = Game.Shows(new Game().Run("scheme Controller", "press <Gamepad>/select 0.8", "wait 0.5", "show",
                "press <Gamepad>/select 0.8", "wait 1", "show", "press <Gamepad>/select 0.1", "wait 1", "show"));

            Assert.Contains("SkinCollectionCanvas", shows[0]);
            Assert.DoesNotContain("ThinkingCanvas", shows[0]);
            Assert.Contains("[MainCanvas]", shows[1]);
            Assert.DoesNotContain("SkinCollectionCanvas", shows[1]);
            Assert.Contains("[ThinkingCanvas]", shows[2]);
            Assert.DoesNotContain("SkinCollectionCanvas", shows[2]);
        }

        [Fact]
        public void TapOverridesStayOutOfTheGamesSaveAndOffOtherPaths()
        {
            var game = new Game();
            // After Controls has been opened and closed, the game's bindings.json must not mention
            // tap. Holding Select still opens the gallery, and a 0.8 s hold of Tab, a different
            // path, still shows ThinkingCanvas.
            string[] shows = Game.Shows(game.Run("controls", "controls close", "scheme Controller", "press <Gamepad>/select 0.8", "wait 0.5", "show",
                "press <Keyboard>/escape", "wait 1", "press <Keyboard>/tab 0.8", "wait 1", "show"));

            Assert.DoesNotContain("tap", File.ReadAllText(Path.Combine(game.Data, "bindings.json")));
            Assert.Contains("SkinCollectionCanvas", shows[0]);
            Assert.DoesNotContain("ThinkingCanvas", shows[0]);
            Assert.Contains("[ThinkingCanvas]", shows[1]);
        }

        /// <summary>Runs in this process, to follow the buttons' navigation.</summary>
        [Fact]
        public void RowsGoOnceAfterTheShortestColumnWithNavigationChained()
        {
            var game = new Game();
            // ConfigPath is set before Chainloader.Start, so the plugin's config is read from the
            // game's data folder.
            Paths.ConfigPath = Path.Combine(game.Data, "BepInEx", "config");
            World.Load(game.WorldFile, game.Data);
            Chainloader.Start(Path.Combine(game.Folder, "plugins"));
            // One 0.1 s frame after each step lets the plugin react. Controls is opened, closed
            // and opened again, so the second opening must not add its rows a second time.
            PlayerLoop.Run(0.1f);
            GameMenus.OpenControls();
            PlayerLoop.Run(0.1f);
            GameMenus.CloseControls();
            GameMenus.OpenControls();
            PlayerLoop.Run(0.1f);

            Transform column = GameMenus.ControlsCanvas.transform.Find("Panel").Find("Column2");
            // Column2 holds the Pause child and exactly one copy of each row, with the plugin's
            // two rows after Inventory.
            Assert.Equal(new[] { "Pause", "Inventory", "SkinCollection_OpenSkinMenu", "SkinCollection_ToggleUnobtainableSkins" },
                column.Cast<Transform>().Select(t => t.name));
            // Skip(1) drops Pause, so the rows are Inventory, OpenSkinMenu and
            // ToggleUnobtainableSkins, each with its two buttons; inactive buttons are included.
            Selectable[][] rows = column.Cast<Transform>().Skip(1).Select(r => r.GetComponentsInChildren<Selectable>(true)).ToArray();
            // For i = 0 and 1 (a row's two buttons), Down and Up link the rows in order and stop
            // after the last row. In the middle row, i = 0 checks that Right of the first button
            // is the second button, and i = 1 checks that Left of the second is the first.
            for (int i = 0; i < 2; i++)
            {
                Assert.Same(rows[1][i], rows[0][i].navigation.selectOnDown);
                Assert.Same(rows[0][i], rows[1][i].navigation.selectOnUp);
                Assert.Same(rows[2][i], rows[1][i].navigation.selectOnDown);
                Assert.Same(rows[1][i], rows[2][i].navigation.selectOnUp);
                Assert.Null(rows[2][i].navigation.selectOnDown);
                Assert.Same(rows[1][1 - i], i == 0 ? rows[1][i].navigation.selectOnRight : rows[1][i].navigation.selectOnLeft);
            }
        }
    }
}
