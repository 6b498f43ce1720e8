/*
 * Drives the skin database through the Game fixture the way the app's window does. Each test
 * writes its files under game.Root, then calls Load, then calls one of Db.GetList,
 * DownloadScreenShotForSkin or InstallSkin. It then checks the returned data and the files left on
 * disk. Every test writes its files before Load, so whatever Load reads is already in place. Each
 * Game is disposed by its using block.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SkinCollection.Tests
{
    /// <summary>The desktop app's jobs A1-A4, called as MainWindow calls them.</summary>
    public class JobTests
    {
        [Fact]
        public void A1_LoadsTheNewerServerDatabaseWithEverySkin()
        {
            using (Game game = new Game())
            {
                string localDb = Path.Combine(game.Root, "updates", "skindb", "skindb.xml");
                // The local database is at dbversion 4 and holds a single Stale skin. The
                // assertions below show that it is replaced by the server's copy: that copy's two
                // skins come back, and dbversion 5 is then written to this file.
                File.WriteAllText(localDb, "<Skins dbversion=\"4\"><Skin remote=\"r\" local=\"l\" model=\"Stale\" /></Skins>");
                game.Load();

                // A null search text fills the caller's list with every skin.
                game.Db.GetList(game.List, null);
                Assert.Equal(new[] { "Bf-109", "Spitfire" }, game.List.Select(si => si.model));
                SkinInfo bf = game.List[0];
                Assert.Equal("Hans", bf.author);
                Assert.Equal("2", bf.version);
                Assert.Equal(new[] { "1", "2" }, bf.versionHistory.Select(v => v.version));
                // Version 1's checksum is the upper-case MD5 hex of OldSkin, the bytes that A3
                // installs and then sees reported as version 1.
                Assert.Equal(Game.Md5(Game.OldSkin).ToUpper(), bf.versionHistory[0].checksum);
                // The timestamp is compared in UTC, so the check does not depend on the machine's
                // time zone.
                Assert.Equal(new System.DateTime(2012, 11, 6, 11, 40, 0), bf.versionHistory[0].timestamp.ToUniversalTime());
                Assert.Equal(game.Url + "shot.png", bf.GetScreenshot().remote);
                Assert.Equal("Winter camouflage", bf.Description);
                Assert.Equal("JG52", bf.squad);
                Assert.Equal(new[] { "winter", "camo" }, bf.tags);
                Assert.Equal("thumbnail", File.ReadAllText(bf.Thumbnail));
                Assert.Contains("dbversion=\"5\"", File.ReadAllText(localDb));
            }
        }

        [Fact]
        public void A2_SearchListsSkinsWhoseModelSquadOrDescriptionHoldsTheText()
        {
            using (Game game = new Game())
            {
                game.Load();
                // "jg52" and "DESERT" differ in case from the stored text (A1 shows the squad as
                // JG52), so matching ignores case. "jg52" finds the Bf-109 through its squad, and
                // the other two texts find the Spitfire.
                foreach (string text in new[] { "spit", "jg52", "DESERT" })
                {
                    game.Db.GetList(game.List, text);
                    Assert.Equal(text == "jg52" ? "Bf-109" : "Spitfire", Assert.Single(game.List).model);
                }
            }
        }

        [Fact]
        public void A3_ShowsInstalledStatusAndDownloadsTheFirstScreenshot()
        {
            using (Game game = new Game())
            {
                // Only the Bf-109 is installed, and it holds the old version's bytes.
                File.WriteAllBytes(game.Installed("Bf-109", "bf_jg52.dds"), Game.OldSkin);
                game.Load();
                SkinInfo bf = game.Skin("Bf-109");

                // CheckLocal is false both for an outdated install and for a missing one.
                // localVersion tells the two apart: it is version 1 for the Bf-109 here and null
                // for the Spitfire.
                Assert.False(bf.CheckLocal());
                Assert.Equal("1", bf.localVersion.version);
                Assert.False(game.Skin("Spitfire").CheckLocal());
                Assert.Null(game.Skin("Spitfire").localVersion);
                string shot = game.Db.DownloadScreenShotForSkin(bf);
                // GetFullPath normalises the returned path, so the check holds whatever form
                // DownloadScreenShotForSkin returns the path in.
                Assert.Equal(Path.Combine(game.Root, "updates", "bf_shot.png"), Path.GetFullPath(shot));
                Assert.Equal(Game.Shot, File.ReadAllBytes(shot));
            }
        }

        [Fact]
        public void A4_InstallUpdatesTheSkinToTheCurrentVersion()
        {
            using (Game game = new Game())
            {
                string installed = game.Installed("Bf-109", "bf_jg52.dds");
                File.WriteAllBytes(installed, Game.OldSkin);
                game.Load();
                SkinInfo bf = game.Skin("Bf-109");

                // InstallSkin overwrites the old install with NewSkin and also leaves the
                // downloaded copy in updates. Afterwards CheckLocal is true and the local version
                // is 2.
                game.Db.InstallSkin(bf);
                Assert.Equal(Game.NewSkin, File.ReadAllBytes(installed));
                Assert.Equal(Game.NewSkin, File.ReadAllBytes(Path.Combine(game.Root, "updates", "bf_jg52.dds")));
                Assert.True(bf.CheckLocal());
                Assert.Equal("2", bf.localVersion.version);
            }
        }
    }
}
