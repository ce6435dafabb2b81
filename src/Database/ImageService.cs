/*
 * Serves question image bytes by their Guid hash from two layers. The first is an in-memory
 * dictionary filled by Cache and emptied by ClearCache. The second is a password-protected SQL
 * Server Compact file named content.sdf in the machine's isolated storage, used only when
 * App.UsePreCachedImages is set. The single instance is created lazily through Instance, and its
 * constructor may move a shipped content.sdf into isolated storage and backfill MD5-based hash
 * keys. EnsureImagesAreCached checks the file for thumbnails, fetches the missing images from the
 * server in one call and inserts them, so later GetImageByHash calls find them locally. The
 * database password is requested from the server only when a connection string is first built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Forward.NetExam.DB;
using Forward.Toolkit;
using Forward.Toolkit.Extensions;
using NetExamClient.Service;
using SharedNetExam;
using SharedNetExam.WCF;

namespace NetExamClient.Database
{
    class ImageService
    {
        static ImageService _service;
        /// <summary>
        /// Being Lazy, the server call for the password is made only when GetConnectionString first
        /// reads Value.
        /// </summary>
        readonly Lazy<string> _password;
        readonly string _dbPath;
        /// <summary>
        /// Starts false in each process, so the first insert of a run tries CREATE TABLE again;
        /// errors from an existing table are swallowed.
        /// </summary>
        bool _schemaIsCreated;
        /// <summary>
        /// Holds whole contracts, so one entry answers both thumbnail and large requests.
        /// </summary>
        readonly Dictionary<Guid, ImageContract> _imageInMemoryCache = new Dictionary<Guid, ImageContract>();

        ImageService()
        {
            // Failures are logged and swallowed, so Instance still returns an object; _dbPath may
            // then be null.
            try
            {
                _password = new Lazy<string>(SrvClient.GetDBPasswd);
                var isoStore = IsolatedStorageFile.GetMachineStoreForAssembly();
                _dbPath = isoStore.GetFullPath("content.sdf");
                if (App.UsePreCachedImages)
                {
                    PrepareDatabase();
                }
            }
            catch (Exception ex)
            {
                NLoggerWrapper.Error("Image service initialization failed", ex);
            }
        }

        /// <summary>
        /// Do nothing. Ensures constructor is called in CLI. Needed for debugging images cache
        /// </summary>
        public void EnsureCreated()
        {
            Trace.WriteLine("ImageService pseudo initializer is running");
        }

        /// <summary>
        /// Created on first access; EnsureCreated exists only to force that access.
        /// </summary>
        public static ImageService Instance => _service ?? (_service = new ImageService());

        string GetConnectionString()
        {
            return "Data Source=" + _dbPath + ";Password=" + _password.Value +
                   ";Persist Security Info=True; Max Buffer Size=1024; Temp File Max Size=1024; Max Database Size=2048";
        }

        public byte[] GetImageByHash(byte[] imageHash)
        {
            // new Guid(byte[]) needs exactly 16 bytes and throws otherwise; this overload always
            // asks for the large image.
            return GetImageByHash(new Guid(imageHash));
        }

        public byte[] GetImageByHash(Guid imageHash, bool thumbnail = false)
        {
            // An empty hash returns null at once, so the converter falls back to its default
            // picture.
            if (imageHash == Guid.Empty)
            {
                return null;
            }

            return GetImage(imageHash, thumbnail);
        }

        byte[] GetImage(Guid imageHash, bool thumbnail)
        {
            if (_imageInMemoryCache.TryGetValue(imageHash, out var contract))
            {
                // A memory hit never touches the database; the chosen size may still be null if
                // the contract lacks it.
                return thumbnail ? contract.SmallImage : contract.LargeImage;
            }

            if (App.UsePreCachedImages)
            {
                string cs = GetConnectionString();
                // If the file is missing, an empty database is created and null is returned; the
                // Images table appears later through CacheImage.
                if (File.Exists(_dbPath))
                {
                    if (GetImageFromCache(imageHash, thumbnail, cs, out var image))
                    {
                        return image;
                    }
                }
                else
                {
                    // Try to create db file if file does not exist
                    CreateDatabaseFile(cs);
                }
            }

            return null;
        }

        void PrepareDatabase()
        {
            // A relative path, resolved against the current working directory, which holds the
            // bundled database when one is shipped.
            bool isBigSdf = File.Exists(@"content.sdf");
            string cs = GetConnectionString();
            if (isBigSdf)
            {
                if (File.Exists(_dbPath))
                {
                    // The isolated-storage copy is replaced by the shipped file.
                    File.Delete(_dbPath);
                }

                File.Move(@"content.sdf", _dbPath);
                SqlCeUpgrade.EnsureVersion40(cs);

                // The shipped file is then given a hash column and backfilled, then the method
                // returns without creating anything.
                ComputeImageHashes(cs);

                return;
            }
            // Without a shipped file, an existing store is kept and only a missing one is created
            // empty.
            if (File.Exists(_dbPath))
            {
                return;
            }
            using (var engine = new SqlCeEngine(cs))
            {
                engine.CreateDatabase();
            }
        }

        [DebuggerStepThrough]
        void ComputeImageHashes(string connectionString)
        {
            using (var conn = new SqlCeConnection(connectionString))
            {
                try
                {
                    // Fails when the column already exists; the catch only traces and continues,
                    // and the index step works the same way.
                    conn.ExecuteNonQuery("ALTER TABLE Images ADD hash UNIQUEIDENTIFIER");
                }
                catch
                {
                    Trace.WriteLine("CLI: Table Images already has hash column");
                }

                try
                {
                    conn.ExecuteNonQuery("CREATE INDEX IDX_ImageHash ON IMAGES (hash)");
                }
                catch
                {
                    Trace.WriteLine("CLI: Table Images already has index on hash column");
                }
                try
                {
                    // Only rows still lacking a hash are read, so a rerun skips rows filled
                    // earlier.
                    using (var reader = conn.ExecuteReader("SELECT id, smallImage FROM Images WHERE hash IS NULL"))
                    {
                        while (reader.Read())
                        {
                            // The key is derived from the small image bytes.
                            Guid hash = GetGuidByBinaryData((byte[]) reader.GetValue(1));
                            try
                            {
                                conn.ExecuteNonQuery("UPDATE Images SET hash = {1}  WHERE id = {0}", reader.GetGuid(0),
                                    hash);
                            }
                            catch
                            {
                                Trace.WriteLine(String.Format("CLI: Image hash for {0} was not set.", reader.GetGuid(0)));
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure while reading ends the backfill quietly; rows already updated
                    // keep their hash.
                    return;
                }
            }
        }

        static readonly MD5 _md5 = MD5.Create();

        static Guid GetGuidByBinaryData(byte[] data)
        {
            // An MD5 digest is 16 bytes, exactly the size a Guid needs.
            return new Guid(_md5.ComputeHash(data));
        }

        void CacheImage(string connectionString, ImageContract data)
        {
            // Passes !_schemaIsCreated, so schema creation is attempted at most once per process.
            CacheImage(data.ImageHash, connectionString, !_schemaIsCreated, data);
        }

        void CacheImage(Guid imageHash, string connectionString, bool createDbSchema, ImageContract data)
        {
            using (var conn = new SqlCeConnection(connectionString))
            {
                if (createDbSchema && !_schemaIsCreated)
                {
                    // The flag is set before the attempt, so a failed CREATE is not retried
                    // either.
                    _schemaIsCreated = true;
                    try
                    {
                        // hash is the primary key, so inserting an already stored hash fails, and
                        // that error is not caught here.
                        conn.ExecuteNonQuery(
                            "CREATE TABLE IMAGES ([id] UNIQUEIDENTIFIER NOT NULL, [hash] UNIQUEIDENTIFIER PRIMARY KEY, [smallImage] IMAGE, [bigImage] IMAGE, [categoryId] UNIQUEIDENTIFIER NOT NULL)");
                    }
                    catch
                    {
                    }

                    try
                    {
                        conn.ExecuteNonQuery(
                            "CREATE INDEX IDX_ImageHash ON IMAGES (hash)");
                    }
                    catch
                    {
                    }
                }

                // Each row gets a fresh random id, and categoryId is Guid.Empty to satisfy its NOT
                // NULL rule.
                conn.ExecuteNonQuery(
                    "INSERT INTO IMAGES (id, hash, smallImage, bigImage, categoryId) VALUES ({0}, {1}, {2}, {3},{4})",
                    Guid.NewGuid(), imageHash, data.SmallImage, data.LargeImage, Guid.Empty);
            }
        }

        static void CreateDatabaseFile(string connectionString)
        {
            using (var engine = new SqlCeEngine(connectionString))
            {
                engine.CreateDatabase();
            }
        }

        bool GetImageFromCache(Guid imageHash, bool thumbnail, string connectionString, out byte[] image)
        {
            image = null;

            try
            {
                using (new PerformanceCheck(x =>
                    "GetImageFromCache(thumb: " + thumbnail + ") took " + x))
                    using (var conn = new SqlCeConnection(connectionString))
                    {
                        var query = new StringBuilder("SELECT ");
                        // The thumbnail flag picks the column: smallImage or bigImage.
                        query.Append(thumbnail ? "smallImage" : "bigImage").Append(" FROM Images WHERE hash = {0}");

                        using (IDataReader reader = conn.ExecuteReader(query.ToString(), imageHash))
                        {
                            if (reader.Read())
                            {
                                // Only the first matching row is used.
                                image = (byte[]) reader.GetValue(0);
                                NLoggerWrapper.Log("Image {0} was found in local db cache", imageHash);
                                return true;
                            }
                        }
                    }

                NLoggerWrapper.Log("Image {0} was not found in local db cache", imageHash);
            }
            catch (Exception ex)
            {
                NLoggerWrapper.Error("Failed to get image from local db cache",
                    new Exception("image hash: " + imageHash, ex));
                // Errors are logged with the hash and treated like a miss.
                return false;
            }

            return false;
        }

        public void Cache(IEnumerable<ImageContract> images)
        {
            foreach (ImageContract x in images)
            {
                // The indexer overwrites, so for a duplicate hash the last contract wins.
                _imageInMemoryCache[x.ImageHash] = x;
            }
        }

        [SuppressMessage("ReSharper", "ObjectCreationAsStatement")]
        public void ClearCache()
        {
            _imageInMemoryCache.Clear();
            // Forces a collection so the released image arrays are reclaimed at once.
            GC.Collect();
        }

        internal void EnsureImagesAreCached(List<Guid> list)
        {
            // An empty list returns before any connection string is built, so no password is
            // requested.
            if (list.Any())
            {
                using (new PerformanceCheck(x => "EnsureImagesAreCached took " + x))
                {
                    string connectionString = GetConnectionString();
                    var toBeRequested = new List<Guid>(20);
                    // Empty Guids are skipped, and only thumbnail presence is checked. For
                    // example, given [Empty, A, B] with A stored, only B is sent to the server.
                    foreach (Guid x in list.Where(x => x != Guid.Empty))
                    {
                        if (!GetImageFromCache(x, true, connectionString, out _))
                        {
                            toBeRequested.Add(x);
                        }
                    }

                    if (toBeRequested.Any())
                    {
                        // All missing hashes go in one server request, and each returned contract
                        // is inserted into the database.
                        foreach (ImageContract x in SrvClient.GetImageByHash(toBeRequested.ToArray()))
                        {
                            CacheImage(connectionString, x);
                        }
                    }
                }
            }
        }
    }
}
