/*
 * Holds one catalog entry and its data. ScreenshotInfo pairs a remote address with a relative
 * local file name, SkinVersion records a version string with its checksum, and SkinInfo gathers
 * these with the fields the window displays. Installed state is never read from the catalog.
 * CheckLocal derives it by hashing the installed file and looking the hash up in versionHistory,
 * and IsLatestSkinVersion does the same for any file. The only version counted as current is the
 * one whose string equals the version field.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SkinCollection
{
    public class ScreenshotInfo
    {
        public string remote;
        public string local;

        public ScreenshotInfo(string remote, string local)
        {
            this.remote = remote;
            this.local = local;
        }
    }

    public class SkinVersion
    {
        public SkinVersion()
        {
            
        }
        public string version;
        public string checksum;
        public string comment;
        /// <summary>
        /// Defaults to the current UTC time; AddVersion always overwrites it.
        /// </summary>
        public DateTime timestamp = DateTime.UtcNow;
    }

    public class SkinInfo
    {
        public string remoteURL;
        public string localPath;

        public string author;
        public string thumbnailURL;
        public string checksum;
        public string version;
        public List<SkinVersion> versionHistory = new List<SkinVersion>(4);
        public List<ScreenshotInfo> screenshots = new List<ScreenshotInfo>(4);

        public string model;
        public string squad;
        public string[] tags;
        public string description;

        public bool haveLocal = false;
        /// <summary>
        /// Results of CheckLocal, reset at the start of every call.
        /// </summary>
        public bool checksumOK = false;
        public SkinVersion localVersion = null;

        /// <summary>
        /// WPF binding paths resolve properties, not public fields, so these read-only wrappers
        /// expose description and thumbnailURL.
        /// </summary>
        public string Description
        {
            get { return description; }
        }
        public string Thumbnail
        {
            get { return thumbnailURL; }
        }
        
        public SkinInfo(string remote, string local, string model)
        {
            remoteURL = remote;
            localPath = local;
            this.model = model;
        }

        //Timestamp format: MM-dd-yyyy HH:mm (e.g.: 11-06-2012 11:40)
        private static System.Globalization.CultureInfo formater = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// The checksum is upper-cased to match Hash, which writes X2 uppercase hex, whatever case
        /// the catalog uses. The timestamp is read with the en-US culture and treated as UTC; a
        /// missing or unparsable one becomes the current UTC time.
        /// </summary>
        public void AddVersion(string version, string checksum, string comment, string timestamp)
        {
            SkinVersion sv = new SkinVersion();
            sv.version = version;
            sv.comment = comment;
            sv.checksum = checksum.ToUpper();
            DateTime dt;
            if (timestamp == null || !DateTime.TryParseExact(timestamp, "MM-dd-yyyy HH:mm", formater, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
                dt = DateTime.UtcNow;
            sv.timestamp = dt;
            versionHistory.Add(sv);
        }

        public void AddScreenshot(string remote, string local)
        {
            screenshots.Add(new ScreenshotInfo(remote, local));
        }

        public ScreenshotInfo GetScreenshot()
        {
            // Only the first screenshot is ever used; an empty list yields null.
            if (screenshots.Count == 0)
                return null;
            return screenshots[0];
        }

        /// <summary>
        /// Exact, case-sensitive comparison; the first entry in insertion order wins when checksums
        /// repeat. A null sum matches nothing, since stored checksums are never null.
        /// </summary>
        public SkinVersion GetSkinVersionForChecksum(string sum)
        {
            foreach (SkinVersion sv in versionHistory)
            {
                if (sv.checksum == sum)
                    return sv;
            }
            return null;
        }

        /// <summary>
        /// Joins model and localPath with an underscore under the updates folder two levels above
        /// the working directory.
        /// </summary>
        public string GetScreenshotLocalPath()
        {
            return Directory.GetCurrentDirectory() + "\\..\\..\\updates\\" + model + "_" + localPath;
        }

        public void LoadThumbnail(string dbPath)
        {
            // A null thumbnail is left as is; otherwise the relative name is prefixed with dbPath.
            if (thumbnailURL == null)
                return;
            thumbnailURL = dbPath + thumbnailURL;
        }

        /// <summary>
        /// True only when the file's hash is in the history and that entry's version equals
        /// version. Say 1.0 has hash A, 1.1 has hash B and version is "1.1": a file hashing to B
        /// gives true and one hashing to A gives false. An unreadable file gives a null hash and so
        /// false.
        /// </summary>
        public bool IsLatestSkinVersion(string filename)
        {
            string checksum = Hash(filename);
            SkinVersion sv = GetSkinVersionForChecksum(checksum);
            if (sv == null)
                return false;
            if (sv.version == version)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the file's MD5 as 32 uppercase hex characters, or null if opening or reading
        /// throws. The hasher is disposed in finally on both paths.
        /// </summary>
        public string Hash(string filename)
        {
            string hashRes = null;
            MD5 md5 = MD5.Create();
            StringBuilder md5FileText = new StringBuilder();
            try
            {
                using (FileStream fs = File.OpenRead(filename))
                {
                    byte[] hash = md5.ComputeHash(fs);
                    foreach (byte b in hash)
                    {
                        md5FileText.Append(b.ToString("X2"));
                    }
                }
                hashRes = md5FileText.ToString();
            }
            catch
            {
                hashRes = null;
            }
            finally
            {
                md5.Dispose();
            }
            return hashRes;
        }

        /// <summary>
        /// Hashes the installed copy under data\graphics\skins\&lt;model&gt;. A missing file gives
        /// false with localVersion null. A known hash sets localVersion, and checksumOK is true
        /// only when that entry's version is current.
        /// </summary>
        public bool CheckLocal()
        {
            checksumOK = false;
            localVersion = null;
            string local = Directory.GetCurrentDirectory() + "\\..\\..\\data\\graphics\\skins\\" + model + "\\" + localPath;
            checksum = Hash(local);
            if (checksum == null)
                return false;
            localVersion = GetSkinVersionForChecksum(checksum);
            checksumOK = localVersion != null ? localVersion.version == version : false;
            return checksumOK;
        }

        /// <summary>
        /// With OnLoad, EndInit reads the whole file, so the file is not held open and the image
        /// stays usable later. Decode sizes of 0 keep the native size. Returns null for a missing
        /// file or a failed decode; an absolute path is required.
        /// </summary>
        public static BitmapImage LoadBitmapImage(string localName)
        {
            BitmapImage bi = null;
            if (File.Exists(localName))
            {
                try
                {
                    bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new System.Uri(localName, UriKind.Absolute);
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.DecodePixelHeight = 0;
                    bi.DecodePixelWidth = 0;
                    bi.EndInit();
                }
                catch
                {
                    bi = null;
                }
            }
            return bi;
        }
    }
}
