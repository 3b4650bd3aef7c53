/*
 * Stores analytics messages in a LiteDB file, opening and disposing a fresh database for every
 * operation. Each operation runs under a lock object taken from a static dictionary. All instances
 * created for the same file path share that lock, so they take turns on the file. A BsonMapper
 * that stores JObject values as JSON strings is used both by the instances and by the static
 * integrity check. TcAnalytics calls that check before starting the endpoint, and it moves an
 * unreadable file aside so the next open starts a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using LiteDB;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.SelfDiagnosis;

namespace Valdano.Analytics.MessageStorage
{
    internal class TcMessageStorage : TiMessageStorage
    {
        private const string DB_COLLECTION = "TcAnalyticsMessage";
        /// <summary>
        /// "_id" is LiteDB's primary-key field, which RemoveMessages matches against message Id
        /// values.
        /// </summary>
        private const string DB_FIELD_ID = "_id";

        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps a storage file path to its shared lock. Keys are compared as exact strings, so
        /// instances are serialized only when they were given the identical path text.
        /// </summary>
        private static readonly Dictionary<string, Object> mLockDictionary = new Dictionary<string, object>();

        private readonly string mStorageFilePath;
        private readonly object mLock;
        /// <summary>
        /// Each instance builds its own mapper, but all mappers register the same JObject
        /// conversion.
        /// </summary>
        private BsonMapper mBsonMapper;

        public TcMessageStorage(string storageFilePath)
        {
            mStorageFilePath = storageFilePath;
            mBsonMapper = GetBsonMapper();

            // Check and add run under a lock on the dictionary, so concurrent first construction for
            // a new path yields one shared lock object.
            lock (mLockDictionary)
            {
                if (!mLockDictionary.ContainsKey(storageFilePath))
                {
                    mLockDictionary.Add(storageFilePath, new Object());
                }

                mLock = mLockDictionary[storageFilePath];
            }
        }

        public void AddMessage(TcAnalyticsMessage message)
        {
            lock (mLock)
            {
                // The database is opened and disposed inside the lock, so the file is not held
                // open between calls.
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    collection.Insert(message);
                }
            }
        }

        public bool RemoveMessage(TcAnalyticsMessage message)
        {
            // An Id of 0 returns false without taking the lock or opening the file.
            if (message.Id == 0)
            {
                return false;
            }
            
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    // Delete returns whether a document with this id was found and removed.
                    return collection.Delete(message.Id);
                }
            }
        }

        public int RemoveMessages(Expression<Func<TcAnalyticsMessage, bool>> predicate)
        {
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    // Returns the number of documents that matched and were deleted.
                    return collection.DeleteMany(predicate);
                }
            }
        }

        public int RemoveMessages(IEnumerable<TcAnalyticsMessage> messages)
        {
            lock (mLock)
            {
                // The sequence is enumerated once, inside the lock, to collect Id values for an
                // _id "in" query.
                var ids = new BsonArray(messages.Select(message => new BsonValue(message.Id)));
                
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    return collection.DeleteMany(Query.In(DB_FIELD_ID, ids));
                }
            }
        }

        public List<TcAnalyticsMessage> GetMessages(Expression<Func<TcAnalyticsMessage, bool>> predicate)
        {
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    // ToList runs before the using block disposes the database, because Find
                    // yields its results lazily.
                    return collection.Find(predicate).ToList();
                }
            }
        }

        public List<TcAnalyticsMessage> GetMessages(int limit = Int32.MaxValue)
        {
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    // Query.All(Query.Ascending) orders by _id. With the default limit of
                    // Int32.MaxValue every message comes back; with a limit of 256 only the 256
                    // lowest ids do.
                    return collection.Find(Query.All(Query.Ascending), skip: 0, limit: limit).ToList();
                }
            }
        }

        public int GetMessageCount()
        {
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    return collection.Count();
                }
            }
        }

        public int GetMessageCount(Expression<Func<TcAnalyticsMessage, bool>> predicate)
        {
            lock (mLock)
            {
                using (var database = new LiteDatabase(mStorageFilePath, mBsonMapper))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    return collection.Count(predicate);
                }
            }
        }

        public static void EnsureDatabaseIntegrity(string storageFilePath)
        {
            try
            {
                using (var database = new LiteDatabase(storageFilePath, GetBsonMapper()))
                {
                    var collection = database.GetCollection<TcAnalyticsMessage>(DB_COLLECTION);
                    // FindAll().Count() reads every document, so a damaged document surfaces here
                    // as an exception and not later in use.
                    mLogger.Info($"Storage file integrity checked. Currently {collection.FindAll().Count()} messages in storage.");
                }
            }
            catch (Exception exception)
            {
                // Wait blocks until the diagnosis message has been sent, before the file is moved.
                TcSelfDiagnosis.SendMessage(new TcExceptionSelfDiagnosisMessage(exception)).Wait();
                // The new name adds a prefix of year-month-day-hour-minute-second, with a 12-hour
                // hour, to the original file name in the same directory.
                var oldFilePath = Path.Combine(
                    Path.GetDirectoryName(storageFilePath),
                    $"{DateTime.Now.ToString("yyyy-MM-dd-hhmmss-")}{Path.GetFileName(storageFilePath)}");
                mLogger.Error($"Storage file {storageFilePath} invalid. Moving it to {oldFilePath} and using a new storage file from now on.", exception);
                File.Move(storageFilePath, oldFilePath);
            }
        }

        public static BsonMapper GetBsonMapper()
        {
            var bsonMapper = new BsonMapper();

            // JObject values are stored as their JSON text and parsed back from the stored string.
            // For example, {"a":1} is kept as the string "{\"a\":1}".
            bsonMapper.RegisterType(
                (JObject jsonObject) => { return JsonConvert.SerializeObject(jsonObject); },
                (BsonValue bsonDocument) => { return JsonConvert.DeserializeObject<JObject>(bsonDocument.AsString); }
            );

            return bsonMapper;
        }
    }
}
