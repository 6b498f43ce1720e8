using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SkinCollection.Stubs;
using Xunit;

// The app works in the process-wide current directory: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkinCollection.Tests
{
    /// <summary>
    /// A temporary game root whose app folder (root/bin/app) is the current directory, and a
    /// server folder served by the stand-in: dbversion 5, skindb.zip (skindb.xml, a thumbnail),
    /// the skins and a screenshot. Two skins: Bf-109 (JG52, versions 1 and 2) and Spitfire.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public static readonly byte[] OldSkin = Encoding.ASCII.GetBytes("bf skin v1");
        public static readonly byte[] NewSkin = Encoding.ASCII.GetBytes("bf skin v2");
        public static readonly byte[] Shot = Encoding.ASCII.GetBytes("screenshot");

        public readonly string Root;
        public readonly string Served;
        public string Url;
        public SkinDatabase Db;
        public readonly ObservableCollection<SkinInfo> List = new ObservableCollection<SkinInfo>();
        private readonly string temp = Path.Combine(Path.GetTempPath(), "skins-" + Guid.NewGuid().ToString("N"));
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly SkinServer server = new SkinServer();

        /// <summary>Lays out the folders and starts the stand-in; shotLocal and zipExtra name the screenshot's local path and one more zip entry.</summary>
        public Game(string shotLocal = "bf_shot.png", string zipExtra = null)
        {
            Root = Path.Combine(temp, "game");
            Served = Path.Combine(temp, "server");
            Directory.CreateDirectory(Path.Combine(Root, "bin", "app"));
            Directory.CreateDirectory(Path.Combine(Root, "updates", "skindb"));
            Directory.CreateDirectory(Path.GetDirectoryName(Installed("Bf-109", "bf_jg52.dds")));
            Directory.CreateDirectory(Served);
            Url = server.Start(Served, FreePort());

            string xml = "<Skins dbversion=\"5\">"
                + "<Skin remote=\"" + Url + "bf_jg52.dds\" local=\"bf_jg52.dds\" model=\"Bf-109\" author=\"Hans\" version=\"2\" thumbnail=\"bf.png\">"
                + "<VersionHistory><Version number=\"1\" checksum=\"" + Md5(OldSkin) + "\" comment=\"first\" date=\"11-06-2012 11:40\" />"
                + "<Version number=\"2\" checksum=\"" + Md5(NewSkin) + "\" /></VersionHistory>"
                + "<Screenshots><File remote=\"" + Url + "shot.png\" local=\"" + shotLocal + "\" /></Screenshots>"
                + "<Description tags=\"winter,camo\" squad=\"JG52\">\n  Winter camouflage</Description></Skin>"
                + "<Skin remote=\"" + Url + "spit.dds\" local=\"spit.dds\" model=\"Spitfire\" version=\"1\">"
                + "<Description>Desert scheme</Description></Skin></Skins>";
            File.WriteAllText(Path.Combine(Served, "dbversion"), "5");
            File.WriteAllBytes(Path.Combine(Served, "bf_jg52.dds"), NewSkin);
            File.WriteAllBytes(Path.Combine(Served, "shot.png"), Shot);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(Served, "skindb.zip"))))
            {
                Put(zip, "skindb.xml", xml);
                Put(zip, "bf.png", "thumbnail");
                if (zipExtra != null)
                    Put(zip, zipExtra, "outside");
            }
        }

        /// <summary>Where the app keeps a skin of the model: root\data\graphics\skins\model\local.</summary>
        public string Installed(string model, string local)
        {
            return Path.Combine(Root, "data", "graphics", "skins", model, local);
        }

        /// <summary>Starts the app's database as the window does, then loads it from the stand-in.</summary>
        public void Load()
        {
            Directory.SetCurrentDirectory(Path.Combine(Root, "bin", "app"));
            // Its own load of http://skins.example/ fails at once (the name does not resolve here)
            // and would list the local database: that is kept aside until it ends.
            string localDb = Path.Combine(Root, "updates", "skindb", "skindb.xml");
            if (File.Exists(localDb))
                File.Move(localDb, localDb + ".kept");
            Db = new SkinDatabase();
            for (int i = 0; i < 500 && !Db.IsReady(); i++)
                Thread.Sleep(10);
            Assert.True(Db.IsReady(), "the load of skins.example did not end within 5 s");
            if (File.Exists(localDb + ".kept"))
                File.Move(localDb + ".kept", localDb);
            Db.LoadSkinDatabase(Url);
        }

        /// <summary>The listed skin of the model, after an empty search.</summary>
        public SkinInfo Skin(string model)
        {
            Db.GetList(List, null);
            return List.Single(si => si.model == model);
        }

        public static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        private static void Put(ZipOutputStream zip, string name, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            zip.PutNextEntry(new ZipEntry(name));
            zip.Write(data, 0, data.Length);
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(temp, true);
        }
    }
}
