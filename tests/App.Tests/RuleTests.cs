/*
 * Checks the edge rules behind the jobs, using the same Game fixture. One rule is when a local
 * database is used instead of a download. Another is that a downloaded skin is installed only if
 * its bytes are the current version. The others are that names leading out of their folder are
 * refused and that every search rebuilds the list. Each test sets up its files or the server
 * address before Load.
 */
using System.IO;
using Xunit;

namespace SkinCollection.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void LocalDatabaseNotOlderThanTheServersIsUsedWithoutDownload()
        {
            using (Game game = new Game())
            {
                // This has the same dbversion as the server's copy (5, as A1 shows), so nothing is
                // downloaded and no skindb.zip appears under updates.
                File.WriteAllText(Path.Combine(game.Root, "updates", "skindb", "skindb.xml"),
                    "<Skins dbversion=\"5\"><Skin remote=\"r\" local=\"l\" model=\"Local\" /></Skins>");
                game.Load();

                game.Db.GetList(game.List, null);
                Assert.Equal("Local", Assert.Single(game.List).model);
                Assert.False(File.Exists(Path.Combine(game.Root, "updates", "skindb.zip")));
            }
        }

        [Fact]
        public void LocalDatabaseIsUsedWhenTheServerCannotBeReached()
        {
            using (Game game = new Game())
            {
                File.WriteAllText(Path.Combine(game.Root, "updates", "skindb", "skindb.xml"),
                    "<Skins dbversion=\"4\"><Skin remote=\"r\" local=\"l\" model=\"Local\" /></Skins>");
                // Adding a path to the server URL leaves the server unreachable, so the older
                // local database (dbversion 4) is kept.
                game.Url += "offline/";
                game.Load();

                game.Db.GetList(game.List, null);
                Assert.Equal("Local", Assert.Single(game.List).model);
            }
        }

        [Fact]
        public void DownloadedSkinThatIsNotTheCurrentVersionIsNotInstalled()
        {
            using (Game game = new Game())
            {
                // The served file is swapped for OldSkin, so its bytes match version 1 rather than
                // the current version 2, and the install must not happen.
                File.WriteAllBytes(Path.Combine(game.Served, "bf_jg52.dds"), Game.OldSkin);
                game.Load();

                game.Db.InstallSkin(game.Skin("Bf-109"));
                Assert.False(File.Exists(game.Installed("Bf-109", "bf_jg52.dds")));
            }
        }

        [Fact]
        public void ZipEntryAndScreenshotLeadingOutsideTheirFolderAreSkipped()
        {
            // One name climbs out of its folder with a backslash separator and the other with a
            // slash, so both separator kinds are covered.
            using (Game game = new Game("..\\evil.png", "../evil.txt"))
            {
                game.Load();

                // The screenshot is refused with null and neither escaping file is written. A
                // normal entry, bf.png, is still extracted into updates/skindb.
                Assert.Null(game.Db.DownloadScreenShotForSkin(game.Skin("Bf-109")));
                Assert.False(File.Exists(Path.Combine(game.Root, "evil.png")));
                Assert.False(File.Exists(Path.Combine(game.Root, "updates", "evil.txt")));
                Assert.True(File.Exists(Path.Combine(game.Root, "updates", "skindb", "bf.png")));
            }
        }

        [Fact]
        public void SearchMatchingNothingListsNothingAndAnEmptyOneListsAll()
        {
            using (Game game = new Game())
            {
                game.Load();

                // Filtering does not stick. After "Mustang" empties the list, a null search fills
                // it again with both skins, so GetList rebuilds the list on each call.
                game.Db.GetList(game.List, null);
                Assert.Equal(2, game.List.Count);
                game.Db.GetList(game.List, "Mustang");
                Assert.Empty(game.List);
                game.Db.GetList(game.List, null);
                Assert.Equal(2, game.List.Count);
            }
        }
    }
}
