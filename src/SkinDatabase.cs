/*
 * Keeps the skin catalog. The constructor sets the updates folder two levels above the working
 * directory, creates its skindb subfolder and queues LoadSkinDatabase on the thread pool. Loading
 * compares a version number fetched from the server with the dbversion attribute of the cached
 * skindb.xml. It downloads and unpacks the archive only when the server's number is higher, then
 * turns each Skin element into a SkinInfo. isReady is set when loading ends, whether or not it
 * succeeded, and callers poll it before calling GetList. Screenshot downloads and installs check
 * every resolved file path with IsInsideFolder before writing to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Xml.Linq;

using System.Collections.ObjectModel;
using System.Windows;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


namespace SkinCollection
{
    public class SkinDatabase
    {
        private const string dbURI = "http://skins.example/";
        /// <summary>
        /// Ends with a backslash; the other paths are built by appending to it directly.
        /// </summary>
        private string updatesPath;
        private string dbPath;

        /// <summary>
        /// Written by the loading thread and read through IsReady by the window's polling timer.
        /// </summary>
        private bool isReady = false;
        public bool IsReady()
        {
            return isReady;
        }

        /// <summary>
        /// Filled only by LoadSkinDatabase and read by GetList.
        /// </summary>
        private List<SkinInfo> skinInfos = new List<SkinInfo>(128);

        /// <summary>
        /// seps splits the tags attribute on commas or semicolons; trims strips leading whitespace
        /// from descriptions.
        /// </summary>
        private char[] seps = new char[] { ',', ';' };
        private char[] trims = new char[] { ' ', '\r', '\t', '\n' };

        private WebClient webClient = new WebClient();

        /// <summary>
        /// If resolving or creating the folder throws, no load is queued. isReady is then set at
        /// once, and the catalog stays empty.
        /// </summary>
        public SkinDatabase()
        {
            try
            {
                updatesPath = Directory.GetCurrentDirectory() + "\\..\\..\\updates\\";
                dbPath = updatesPath + "skindb\\";
                if (!Directory.Exists(dbPath))
                    Directory.CreateDirectory(dbPath);

                ThreadPool.QueueUserWorkItem(o =>
                {
                    LoadSkinDatabase(dbURI);
                });
            }
            catch
            {
                isReady = true;
            }
        }

        /// <summary>
        /// Returns the attribute's text, or defaultValue when the attribute is absent; elem itself
        /// must not be null.
        /// </summary>
        public static string GetStringValue(XElement elem, string attribute, string defaultValue)
        {
            XAttribute attr = elem.Attribute(attribute);
            if (attr == null)
                return defaultValue;
            return attr.Value;
        }

        /// <summary>
        /// Turns one Skin element into a SkinInfo. The remote, local and model attributes are
        /// required, and if any is missing the method returns null and the caller skips the entry.
        /// Version entries without a number or checksum are dropped, and so are screenshot entries
        /// without both remote and local.
        /// </summary>
        public SkinInfo LoadSkinInfo(XElement elem)
        {
            string remote = GetStringValue(elem, "remote", null);
            string local = GetStringValue(elem, "local", null);
            string model = GetStringValue(elem, "model", null);
            if (remote == null || local == null || model == null)
                return null;

            SkinInfo si = new SkinInfo(remote, local, model);
            si.author = GetStringValue(elem, "author", null);
            si.version = GetStringValue(elem, "version", null);
            si.thumbnailURL = GetStringValue(elem, "thumbnail", null);

            XElement vh = elem.Element("VersionHistory");
            if (vh != null)
            {
                IEnumerable<XElement> versions = vh.Elements("Version");
                foreach (XElement version in versions)
                {
                    string number = GetStringValue(version, "number", null);
                    if (number == null)
                        continue;
                    string checksum = GetStringValue(version, "checksum", null);
                    if (checksum == null)
                        continue;
                    string comment = GetStringValue(version, "comment", null);
                    string date = GetStringValue(version, "date", null);
                    si.AddVersion(number, checksum, comment, date);
                }
            }

            XElement shotsContainer = elem.Element("Screenshots");
            if (shotsContainer != null)
            {
                IEnumerable<XElement> shots = shotsContainer.Elements("File");
                foreach (XElement shot in shots)
                {
                    string shotremote = GetStringValue(shot, "remote", null);
                    if (shotremote == null)
                        continue;
                    string shotlocal = GetStringValue(shot, "local", null);
                    if (shotlocal == null)
                        continue;
                    si.AddScreenshot(shotremote, shotlocal);                    
                }
            }

            XElement descr = elem.Element("Description");
            if (descr != null)
            {
                // Only leading whitespace is removed, so text that starts on an indented line
                // inside the element is shown flush.
                si.description = descr.Value.TrimStart(trims);

                string tags = GetStringValue(descr, "tags", null);
                if (tags != null)
                    si.tags = tags.Split(seps);
                si.squad = GetStringValue(descr, "squad", null);
            }

            // Thumbnail paths in the catalog are relative; LoadThumbnail prefixes them with
            // dbPath.
            if (dbPath != null)
                si.LoadThumbnail(dbPath);

            return si;
        }

        /// <summary>
        /// Writes every file entry of the archive under outFolder, creating subfolders as needed
        /// and overwriting existing files. Entries whose combined path resolves outside outFolder
        /// are skipped.
        /// </summary>
        public void ExtractZipFile(string archiveFilenameIn, string outFolder)
        {
            ZipFile zf = null;
            try
            {
                FileStream fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        continue;           // Ignore directories
                    }
                    string entryFileName = zipEntry.Name;

                    String fullZipToPath = Path.Combine(outFolder, entryFileName);
                    if (!IsInsideFolder(fullZipToPath, outFolder))
                    {
                        continue;           // Ignore entries outside the output folder
                    }

                    byte[] buffer = new byte[4096];     // 4K is optimum
                    Stream zipStream = zf.GetInputStream(zipEntry);
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    // With IsStreamOwner set, Close also closes the FileStream opened above.
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }

        }

        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string fullFolder = Path.GetFullPath(folder);
                if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    fullFolder += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends si only if it is not already present; Contains compares by reference, because
        /// SkinInfo does not override Equals.
        /// </summary>
        public void AddToList(ObservableCollection<SkinInfo> list, SkinInfo si)
        {
            if (list.Contains(si))
                return;
            list.Add(si);
        }

        /// <summary>
        /// Refills list in place. A null searchStr copies every skin in catalog order. Otherwise
        /// each skin is tested for a case-insensitive substring match on model, then squad, then
        /// Description, and continue after the first hit adds it only once. For example, "alp"
        /// matches a model named AlphaOne.
        /// </summary>
        public void GetList(ObservableCollection<SkinInfo> list, string searchStr)
        {
            list.Clear();
            if (searchStr == null)
            {
                foreach (SkinInfo si in skinInfos)
                    list.Add(si);
                return;
            }
            foreach (SkinInfo si in skinInfos)
            {
                if (si.model.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddToList(list, si);
                    continue;
                }
                if (si.squad != null && si.squad.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddToList(list, si);
                    continue;
                }
                if (si.description != null && si.Description.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddToList(list, si);
                    continue;
                }
            }
        }

        /// <summary>
        /// A remote number that can't be fetched or parsed stays -1, and so does a local one when
        /// skindb.xml is missing or malformed. Downloading happens only when local is less than
        /// remote. Local 5 and remote 7 triggers a download; local 5 and remote -1, with no
        /// network, reuses the cache. With neither, -1 &lt; -1 is false and document stays null, so
        /// Descendants throws, the outer catch swallows it and the catalog stays empty.
        /// </summary>
        public void LoadSkinDatabase(string url)
        {
            try
            {
                string dbArchivePath = updatesPath + "skindb.zip";
                long remoteDbTimestamp = -1;
                try
                {
                    byte[] timestamp = webClient.DownloadData(url + "dbversion");
                    string timestampString = Encoding.UTF8.GetString(timestamp);
                    remoteDbTimestamp = long.Parse(timestampString);
                }
                catch
                {
                    remoteDbTimestamp = -1;
                }

                long localDbTimestamp = -1;
                XDocument document = null;
                try
                {
                    document = XDocument.Load(dbPath + "skindb.xml");
                    XElement skinsElem = document.Element("Skins");
                    string localTimestampString = skinsElem.Attribute("dbversion").Value;
                    localDbTimestamp = long.Parse(localTimestampString);
                }
                catch
                {
                    localDbTimestamp = -1;
                }

                if (localDbTimestamp < remoteDbTimestamp)
                {
                    webClient.DownloadFile(url + "skindb.zip", dbArchivePath);
                    ExtractZipFile(dbArchivePath, dbPath);
                    document = XDocument.Load(dbPath + "skindb.xml");
                }

                IEnumerable<XElement> elems = document.Descendants("Skin");
                foreach (XElement elem in elems)
                {
                    SkinInfo si = LoadSkinInfo(elem);
                    if (si != null)
                        skinInfos.Add(si);
                }
            }
            catch
            {
            }
            // Set after the catch, so any failure still stops the window's polling, and the list
            // shows whatever was parsed.
            isReady = true;
        }
        
        /// <summary>
        /// Returns the local path of the skin's first screenshot, downloading it into updatesPath
        /// when it is not cached. An existing file is reused as is. Returns null when there is no
        /// screenshot, when the path resolves outside updatesPath or when the download throws.
        /// </summary>
        public string DownloadScreenShotForSkin(SkinInfo si)
        {
            if (si == null)
                return null;

            ScreenshotInfo shot = si.GetScreenshot();
            if (shot == null)
                return null;

            string localFile = updatesPath + shot.local;
            if (!IsInsideFolder(localFile, updatesPath))
                return null;
            if (File.Exists(localFile))
                return localFile;

            try
            {
                webClient.DownloadFile(shot.remote, updatesPath + shot.local);
            }
            catch
            {
                return null;
            }

            return localFile;
        }

        /// <summary>
        /// Target file is data\graphics\skins\&lt;model&gt;\&lt;localPath&gt;, relative to the
        /// working directory; the cached download lives at updatesPath + localPath. A cached file
        /// is reused when its hash matches the catalog's current version; otherwise it is
        /// downloaded again. The copy happens only after the hash check, and it overwrites any
        /// installed file. All errors are swallowed, and the caller learns the outcome only by
        /// hashing again in CheckLocal.
        /// </summary>
        public void InstallSkin(SkinInfo si)
        {
            if (si == null)
                return;
            string skinsPath = Directory.GetCurrentDirectory() + "\\..\\..\\data\\graphics\\skins\\";
            string local = skinsPath + si.model + "\\" + si.localPath;
            string cachedFilePath = updatesPath + si.localPath;
            if (!IsInsideFolder(local, skinsPath) || !IsInsideFolder(cachedFilePath, updatesPath))
                return;
            bool downloadSkin = true;
            try
            {
                if (File.Exists(cachedFilePath))
                {
                    if (si.IsLatestSkinVersion(cachedFilePath))
                        downloadSkin = false;
                }
                if (downloadSkin)
                {
                    webClient.DownloadFile(si.remoteURL, cachedFilePath);
                    // After downloading, the method stops without copying if the file is absent or
                    // its hash is not the current version's.
                    if (!File.Exists(cachedFilePath))
                        return;
                    if (!si.IsLatestSkinVersion(cachedFilePath))
                        return;
                }
                File.Copy(cachedFilePath, local, true);
            }
            catch
            {
            }
        }
    }
}
