/*
 * Drives the host program with scripted commands (press, scroll, click, wait, show, language) and
 * checks what it prints, the "show" dumps that Game.Shows splits out of that output, or the config
 * file written to disk. Each test builds its own Game, sometimes from its own world text or a
 * config written beforehand, so no state carries from one test to the next.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SkinCollection.Tests
{
    /// <summary>Jobs P1–P5, P10 and P11 on the sample world, played through the host program.</summary>
    public class GalleryTests
    {
        /// <summary>
        /// Collects every NameText value of one dump in page order; ".*" stops at the line end, so
        /// each match is one name.
        /// </summary>
        private static string[] Names(string show)
            => Regex.Matches(show, "text NameText: (.*)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void LoadBindsEverySettingAndAppliesThePatches()
        {
            var game = new Game();
            // With no commands the run only loads, which is enough for the load log and the first
            // config write.
            string output = game.Run();

            Assert.Contains("Skin Collection 1.1.2 loaded", output);
            Assert.DoesNotContain("Could not apply patch", output);
            // The config file is expected to hold every section and key with its default value
            // after a plain load.
            string config = File.ReadAllText(game.ConfigFile);
            foreach (string line in new[] { "[General]", "MissingAsSilhouette = true", "ShowUnobtainable = false",
                "TutorialHint = true", "[Controls]", "BindingOverrides = ", "[Debug]", "LogCatalogOnOpen = false" })
                Assert.Contains(line, config);
        }

        [Fact]
        public void OpenKeyShowsTheFirstPageAndClosesIt()
        {
            // shows[0] is taken after opening with K, shows[1] after pressing K again to close.
            string[] shows = Game.Shows(new Game().Run("press <Keyboard>/k", "wait 0.5", "show", "press <Keyboard>/k", "wait 1", "show"));

            Assert.Contains("[SkinCollectionCanvas]", shows[0]);
            Assert.Contains("text ProgressText: Boat: 2 / 4", shows[0]);
            Assert.Contains("text DripProgressText: Total: 9 / 17", shows[0]);
            Assert.Contains("text DripChanceText: Page 1 / 5", shows[0]);
            Assert.Contains("text CloseText: Close K", shows[0]);
            // Slot lines and their texts are joined by a newline and two spaces, so one substring
            // check fixes the order name, worth, bait; a Default skin has "-" as bait.
            Assert.Contains("slot Slot0: Dinghy (Wood)\n  text NameText: Wood\n  text WorthText: Default\n  text BaitText: -", shows[0]);
            // Under the default MissingAsSilhouette = true this slot is tinted black; the test at
            // 99 turns that setting off and expects grey.
            Assert.Contains("slot Slot1: Dinghy (Red Stripe) RGBA(0, 0, 0, 1)\n  text NameText: Red Stripe\n  text WorthText: Common\n  text BaitText: Islands 2, 3, 4, 5", shows[0]);
            Assert.Contains("slot Slot4: empty", shows[0]);
            Assert.Contains("text UnobtainableToggle: Show unobtainable U", shows[0]);
            Assert.DoesNotContain("Ghost Hull", shows[0]);
            Assert.DoesNotContain("SkinCollectionCanvas", shows[1]);
            Assert.Contains("[MainCanvas]", shows[1]);
        }

        [Fact]
        public void ScrollAndButtonsPageThroughWrappingAtBothEnds()
        {
            // Scrolling back from page 1 wraps to page 5, Next then wraps 5 to 1, and Prev wraps 1
            // back to 5.
            string[] shows = Game.Shows(new Game().Run("press <Keyboard>/k", "scroll -1", "show", "click NextButton", "show", "click PrevButton", "show"));

            Assert.Contains("Page 5 / 5", shows[0]);
            Assert.Contains("Bow: 1 / 2", shows[0]);
            Assert.Contains("Page 1 / 5", shows[1]);
            Assert.Contains("Page 5 / 5", shows[2]);
        }

        [Fact]
        public void ToggleShowsUnobtainableSkinsKeepsThePageAndIsSaved()
        {
            var game = new Game();
            // The toggle goes on by U, off by the button, and on again by the last U, so the saved
            // value must read true.
            string[] shows = Game.Shows(game.Run("press <Keyboard>/k", "scroll 1", "press <Keyboard>/u", "wait 1", "show",
                "click UnobtainableToggle", "wait 1", "show", "press <Keyboard>/u"));

            Assert.Contains("Page 2 / 5", shows[0]);
            Assert.Contains("text NameText: Prototype\n  text WorthText: Unobtainable\n  text BaitText: -", shows[0]);
            Assert.Contains("Hide unobtainable U", shows[0]);
            // Unobtainable skins never count.
            Assert.Contains("Fishing Rod: 3 / 5", shows[0]);
            Assert.Contains("Total: 9 / 17", shows[0]);
            Assert.DoesNotContain("Prototype", shows[1]);
            Assert.Contains("Show unobtainable U", shows[1]);
            Assert.Contains("ShowUnobtainable = true", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void JournalKeySwitchesFromTheGalleryToTheJournal()
        {
            string show = Game.Shows(new Game().Run("press <Keyboard>/k", "press <Keyboard>/tab", "wait 1", "show"))[0];

            Assert.Contains("[ThinkingCanvas]", show);
            Assert.Contains("text ThinkingText: Journal", show);
            Assert.DoesNotContain("SkinCollectionCanvas", show);
            Assert.DoesNotContain("MainCanvas", show);
        }

        [Fact]
        public void LogsTheCatalogOnOpeningOnlyAndDimsMissingSkins()
        {
            var game = new Game();
            // Writing the config before Run replaces the defaults for this game only.
            game.Configure("[General]\nMissingAsSilhouette = false\n[Debug]\nLogCatalogOnOpen = true\n");
            string output = game.Run("press <Keyboard>/k", "show", "press <Keyboard>/k");

            Assert.Contains("Raw save: 61:[1,3,4] | 63:[2] | boat:[2]", output);
            Assert.Contains("Fishing Rod (id 61): 3/5, islands [2,3,4,5]", output);
            Assert.Contains("[x]  4 Prototype (Default) - unobtainable", output);
            // Assert.Single proves the catalog is logged once, on opening, and not again on
            // closing.
            Assert.Single(Regex.Matches(output, "Total: 9/17 obtainable skins in 5 groups"));
            // With silhouettes off, the same missing skin gets RGBA(0.35, 0.35, 0.35, 1) instead
            // of black.
            Assert.Contains("slot Slot1: Dinghy (Red Stripe) RGBA(0.35, 0.35, 0.35, 1)", Game.Shows(output)[0]);
        }

        [Fact]
        public void TextsFollowTheGamesLanguage()
        {
            // The language changes while the gallery is open, and the second dump must show
            // English again.
            string[] shows = Game.Shows(new Game().Run("language de", "press <Keyboard>/k", "show", "language en", "show"));

            Assert.Contains("text ThinkingText: Skin-Sammlung", shows[0]);
            Assert.Contains("Seite 1 / 5", shows[0]);
            Assert.Contains("Gesamt: 9 / 17", shows[0]);
            Assert.Contains("Inseln 2, 3, 4, 5", shows[0]);
            Assert.Contains("Boot: 2 / 4", shows[0]);
            Assert.Contains("Unerhältliche zeigen U", shows[0]);
            Assert.Contains("text ThinkingText: Skin Collection", shows[1]);
            Assert.Contains("Boat: 2 / 4", shows[1]);
            Assert.Contains("Page 1 / 5", shows[1]);
        }

        [Fact]
        public void GroupsFollowTheDisplayOrderAndSkinsTheirRarity()
        {
            // Five dumps, one per group page, reached by scrolling forward one page at a time.
            string[] shows = Game.Shows(new Game().Run("press <Keyboard>/k", "show", "scroll 1", "wait 1", "show", "scroll 1", "wait 1", "show",
                "scroll 1", "show", "scroll 1", "show"));

            // The lazy ".*?" keeps only the text before the first colon, for example "Boat" from
            // "ProgressText: Boat: 2 / 4".
            string[] groups = shows.Select(s => Regex.Match(s, "ProgressText: (.*?):").Groups[1].Value).ToArray();
            Assert.Equal(new[] { "Boat", "Fishing Rod", "Lantern", "Bucket", "Bow" }, groups);
            Assert.Equal(new[] { "Classic", "Neon", "Camo", "Ocean Wave", "Golden Reel" }, Names(shows[1]));
            Assert.Contains("text NameText: Ember\n  text WorthText: Common\n  text BaitText: Island 1", shows[2]);
            Assert.Contains("text BaitText: Islands 1, 2", shows[3]);
            Assert.Contains("text BaitText: Bow Loot Chest", shows[4]);
        }

        [Fact]
        public void FilterChangeClampsThePageWithinTheGroup()
        {
            // Two slots per page and five Rod skins, so with unobtainable skins shown the group
            // spans three pages.
            var game = new Game("slots 2\nitem 61 Rod\nskin 61 Default A\nskin 61 Common B\nskin 61 Common C\nskin 61 Default D\nskin 61 Default E\n");
            // Scrolling back from page 1 wraps to the third page, which holds only E; turning the
            // filter off again leaves fewer pages.
            string[] shows = Game.Shows(game.Run("press <Keyboard>/k", "press <Keyboard>/u", "scroll -1", "show", "press <Keyboard>/u", "show"));

            Assert.Contains("Rod (3/3): 1 / 3", shows[0]);
            Assert.Equal(new[] { "E" }, Names(shows[0]));
            // The page is clamped from 3 to 2 rather than left empty, and the obtainable count 1 /
            // 3 is unchanged.
            Assert.Contains("Rod (2/2): 1 / 3", shows[1]);
            Assert.Equal(new[] { "C" }, Names(shows[1]));
        }

        [Fact]
        public void DoesNotOpenWhileTheGameCannotTakeItOrNothingHasSkins()
        {
            // The first Escape opens a screen that blocks K; the second closes it, and K then
            // opens the gallery.
            string[] shows = Game.Shows(new Game().Run("press <Keyboard>/escape", "press <Keyboard>/k", "show",
                "press <Keyboard>/escape", "press <Keyboard>/k", "show"));
            // A world whose only item has no skins must refuse to open and log why.
            string empty = new Game("item 10 Worm\n").Run("press <Keyboard>/k", "show");

            Assert.DoesNotContain("SkinCollectionCanvas", shows[0]);
            Assert.Contains("SkinCollectionCanvas", shows[1]);
            Assert.Contains("No skinnable items found; not opening the menu", empty);
            Assert.DoesNotContain("SkinCollectionCanvas", Game.Shows(empty)[0]);
        }
    }
}
