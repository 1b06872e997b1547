/*
 * Stores records of type T in a password-protected LiteDB file, one folder and file per repository
 * under Settings.CacheLocation, and turns FieldFilterInfo lists and DataRequestFilter objects into
 * LiteDB BsonExpression queries. The collection opens lazily through the DB property, whose first
 * access also replays journal files left in the storage folder: *.Upsert databases, and *.DbItem
 * records written when an upsert failed. Writes go through Upsert, which reuses the Id of a stored
 * record with the same Key, retries IO and LiteDB errors through Polly, and journals the record to
 * a .DbItem file if every attempt fails. The rebuild and migration methods copy records into
 * another file, or import them from a moved *.UpsertNow file, through that same Upsert path. The
 * file password is built from the key decoded out of CoreSettings together with the repository
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LiteDB;

using ALDANIX.Business;
using ALDANIX.Business.Settings;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;

using ALDANIX.Repository.quaroMex.SpecimenLogic;
using ALDANIX.Business.Encryption;

using System.Threading.Tasks;
using Polly;
using System.Dynamic;
using System.Linq.Dynamic.Core;

namespace ALDANIX.Repository.quaroMex.DatabaseDrivers
{
  /// <summary>
  /// Generic over the stored record type. The static Locker below is therefore shared by all
  /// drivers of the same T, not by every driver.
  /// </summary>
  internal class LiteDbDriver<T> : IUpdate, IDataDriver<T> where T : EntityRecord
  {
    private ILiteCollection<T> _db;
    private LiteDatabase _connection;
    private ConnectionString _connectionString;
    private ILogger _logger;

    /// <summary>
    /// Read from the entry assembly's informational version attribute. RebuildDataFile stamps this
    /// value on each copied record.
    /// </summary>
    public string CoreVersion { get { return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion; } }
    private CoreSettings Settings { get; set; }
    internal EncKeys EncKEYS { get; set; }
    /// <summary>
    /// Filled by Startup from EncKEYS and case-insensitive, so the "Lite" and "lite" lookups both
    /// find the same entry.
    /// </summary>
    public Dictionary<string, string> KEYS { get; set; }


    public string RepositoryName { get; private set; }
    public string StorageFilePath { get; private set; }
    public string StorageLocation { get { return Path.Combine(Settings.CacheLocation, RepositoryName); } }

    public Type GetRecordType()
    {
      return typeof(T);
    }

    private static object Locker = new object();
    private string _dataPW = string.Empty;

    private LiteDbDriver()
    {
    }

    /// <summary>
    /// StorageLocation is computed from Settings and RepositoryName, so both are set before the
    /// default path CacheLocation/repoName/repoName.Repo3 is built. Startup then assigns them again
    /// along with the path.
    /// </summary>
    public LiteDbDriver(string repoName, CoreSettings settings)
    {
      RepositoryName = repoName;
      Settings = settings;
      StorageFilePath = Path.Combine(StorageLocation, RepositoryName + ".Repo3");
      Startup(repoName, StorageFilePath, settings);
    }

    /// <summary>
    /// This constructor and the next do the same thing with the parameters in a different order.
    /// The code in this class calls the (name, settings, path) form to open copies at other paths.
    /// </summary>
    public LiteDbDriver(string repoName, string filePath, CoreSettings settings)
    {
      Startup(repoName, filePath, settings);
    }

    public LiteDbDriver(string repoName, CoreSettings settings, string filePath)
    {
      Startup(repoName, filePath, settings);
    }

    /// <summary>
    /// Only sets state and loads keys; no file is opened here. EncKeys is round-tripped through
    /// JSON into a string dictionary and then copied into a case-insensitive one.
    /// </summary>
    private void Startup(string repoName, string filePath, CoreSettings settings)
    {
      RepositoryName = repoName;
      Settings = settings;
      StorageFilePath = filePath;

      EncKEYS = GetKeys();
      var jKeys = JSON.Deserialize<Dictionary<string, string>>(JSON.Serialize(EncKEYS));
      KEYS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var pair in jKeys)
      {
        KEYS.Add(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// Opens the collection on first use and then replays journal files. _db is assigned before
    /// CheckForDbItems runs, so the Upserts made during the replay reuse this collection instead of
    /// opening it again.
    /// </summary>
    private ILiteCollection<T> DB
    {
      get
      {
        if (_db == null)
        {
          _db = OpenDatabase();
          CheckForDbItems();
        }

        return _db;
      }
      set { _db = value; }
    }

    /// <summary>
    /// Counts of imported and rejected records returned by AddToALDANIX.
    /// </summary>
    public class answerInfo
    {
      public int Good { get; set; }
      public int Bad { get; set; }
    }

    /// <summary>
    /// The collection is named after T by LiteDB's mapper. The connection is kept in _connection so
    /// that CloseDB, DisconnectDatabase and GetIndexInfos can reach it.
    /// </summary>
    private ILiteCollection<T> OpenDatabase()
    {
      ConnectionString connString = GetConnectionString();
      _connection = new LiteDatabase(connString);
      var tmpResult = _connection.GetCollection<T>();
      var z = tmpResult.LongCount();  //GOTTA CALL THE COLLECTION TO MAKE SURE THE FILE IS OPEN!!!

      return tmpResult;
    }

    /// <summary>
    /// Disposes the connection but leaves _db and _connection set. Unlike DisconnectDatabase, this
    /// does not cause a later DB access to reopen the file.
    /// </summary>
    public void CloseDB()
    {
      if (_connection != null)
      {
        _connection.Dispose();
      }
    }

    #region IDataDriver implementation and such

    /// <summary>
    /// Compares the key as given. Get and Delete upper-case the key first.
    /// </summary>
    public bool KeyExist(string key)
    {
      if (DB.Count(LiteDB.Query.EQ("Key", key)) > 0)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Finds records whose Key sorts after lastKey as a string and walks them in descending order.
    /// It returns the first one that starts with prefix + ClientCode + the two-digit UTC year. For
    /// example, prefix "S" and client code "AB" look for keys starting "SAB" followed by the year
    /// digits. It returns an empty string when nothing matches.
    /// </summary>
    public string CheckLastKey(string prefix, string lastKey)
    {
      string lastKeyPrefix = string.Empty;
      string exitingKey = string.Empty;

      var newRecs = DB.Find(LiteDB.Query.GT("Key", lastKey)).OrderByDescending(x => x.Key);

      foreach (T rec in newRecs)
      {
        // The prefix is built only once a candidate record exists, so an empty result never
        // touches Settings.
        if (string.IsNullOrEmpty(lastKeyPrefix))
        {
          var currentYear = DateTime.UtcNow.ToString("yy");
          lastKeyPrefix = prefix + Settings.ClientCode + currentYear;
        }

        if (rec.Key.StartsWith(lastKeyPrefix))
        {
          exitingKey = rec.Key;
          break;
        }
      }

      return exitingKey;
    }

    public IEnumerable<T> GetAll()
    {
      return DB.FindAll();
    }


    /// <summary>
    /// Zero days returns every record. Otherwise the cutoff is local time minus days, so 7 keeps
    /// records whose Stamp is within the last week. A negative value moves the cutoff into the
    /// future.
    /// </summary>
    public IEnumerable<T> GetHot(int days)
    {
      if (days == 0) { return GetAll(); }
      var startDate = DateTime.Now.AddDays(days * -1);
      var filters = new List<FieldFilterInfo>();
      filters.Add(FieldFilterInfo.GreaterThanOrEqualsValue("Stamp", startDate));

      return QueryData(filters);
    }

    public T FirstOrDefault(List<FieldFilterInfo> filters)
    {
      BsonExpression query = CreateQuery(filters);
      return DB.FindOne(query);
    }

    public JObject First
    {
      // Query.All(1) orders ascending by _id, so this is the record with the lowest _id, converted
      // to a JObject.
      get { return JObject.FromObject(DB.FindOne(LiteDB.Query.All(1))); }
    }

    public T FirstOrDefault(Expression<Func<T, bool>> predicate)
    {
      return DB.FindOne(predicate);
    }

    /// <summary>
    /// Only matches stored keys that equal the upper-case form of key.
    /// </summary>
    public T Get(string key)
    {
      BsonExpression query = LiteDB.Query.EQ("Key", key.ToUpper());

      return DB.FindOne(query);
    }

    /// <summary>
    /// The partial key is wrapped in angle brackets unless it already starts with "&lt;", then
    /// lower-cased. For example "Lab|42" becomes "&lt;lab|42&gt;", which is searched for as a
    /// substring of LimsKey.
    /// </summary>
    public T GetByClientKey(string partialkey)
    {
      var lowerKey = partialkey;
      if (!partialkey.StartsWith("<"))
      {
        lowerKey = string.Concat("<", partialkey, ">");
      }

      lowerKey = lowerKey.ToLower();

      var record = DB.FindOne(x => x.LimsKey.Contains(lowerKey));
      if (record == null)
      {
        return null;
      }
      else
        return record;

    }

    public T GetByClientKey(string clientName, string clientKey)
    {
      var key = string.Concat("<", clientName, "|", clientKey, ">").ToLower();

      return DB.FindOne(x => x.LimsKey.Contains(key));

    }

    /// <summary>
    /// Materialised with ToList, so callers get a finished list rather than a lazy LiteDB
    /// enumeration.
    /// </summary>
    public IEnumerable<T> Find(Expression<Func<T, bool>> predicate, int skip = 0, int limit = int.MaxValue)
    {
      return DB.Find(predicate, skip, limit).ToList();
    }

    /// <summary>
    /// Get items by a filter
    /// </summary>
    /// <param name="filters"></param>
    /// <returns>DataResults</returns>
    public DataResults Query(List<FieldFilterInfo> filters)
    {
      // TotalItems and Data come from two separate runs of the same expression: a Count and an
      // unpaged Find.
      DataResults returnInfo = new DataResults();

      BsonExpression query = CreateQuery(filters);
      returnInfo.TotalItems = DB.Count(query);
      returnInfo.Data = DB.Find(query, 0, int.MaxValue).Cast<Object>().ToList();

      return returnInfo;
    }


    /// <summary>
    /// Get items by a filter, USE ONLY FOR BELOW 50,000 RECORDS
    /// </summary>
    /// <param name="filters"></param>
    /// <returns>List of records</returns>
    public IEnumerable<T> QueryData(List<FieldFilterInfo> filters)
    {
      // Only the first filter goes to LiteDB. The rest are applied in memory through
      // System.Linq.Dynamic.Core string predicates, which is why every record matching the first
      // filter is loaded. GetRange(0, 1) requires at least one filter.
      BsonExpression query = CreateQuery(filters.GetRange(0, 1));
      IEnumerable<T> iresult = DB.Find(query, 0, int.MaxValue);

      var recType = GetRecordType();

      for (int i = 1; i < filters.Count; i++)
      {
        var dynamicWhereStatement = filters[i].ConvertToWhereClause(recType);
        iresult = iresult.AsQueryable().Where(dynamicWhereStatement);
      }

      return iresult.ToList();
    }

    /// <summary>
    /// Execute the query
    /// </summary>
    /// <param name="query">Query data structure that contains filters, ordering and paging information</param>
    /// <returns></returns>
    public DataResults Query(DataRequestFilter query)
    {
      DataResults returnInfo = new DataResults();

      // Page numbers start at 1. Page 3 with 20 per page gives skip = 40. PageNumber 0 skips the
      // paging below and returns every match.
      int skip = (query.PageNumber - 1) * query.NumberPerPage;

      Query filteringQuery = LiteDB.Query.All();
      filteringQuery.Where.Add(CreateQuery(query.Filters));
      // Counted before ordering or paging is applied, so TotalItems is the full number of matches.
      returnInfo.TotalItems = DB.Count(filteringQuery);
      // filters
      if (query.Ordering.Any())
      {
        // With filters, only the OrderBy and Order of the ordering query are copied onto the
        // filtering query. Without filters, the ordering query replaces it, because its own
        // match-all condition already covers every document.
        if (query.Filters.Count > 0)
        {
          var orderQuery = CreateOrderQuery(query);
          filteringQuery.OrderBy = orderQuery.OrderBy;
          filteringQuery.Order = orderQuery.Order;
        }
        else
        {
          filteringQuery = CreateOrderQuery(query);
        }
      }

      if (query.PageNumber == 0)
      {
        returnInfo.Data = DB.Find(filteringQuery, 0, int.MaxValue).Cast<Object>().ToList();
      }
      else
      { returnInfo.Data = DB.Find(filteringQuery, skip, query.NumberPerPage).Cast<Object>().ToList(); }

      return returnInfo;
    }

    /// <summary>
    /// Resets Id and then copies the Id of the stored record with the same Key, so the upsert
    /// replaces that record instead of adding a second one. A record with no Key keeps the empty
    /// Id.
    /// </summary>
    private void SetRecordId(T rec)
    {
      rec.Id = Guid.Empty;
      var key = rec.Key;
      if (string.IsNullOrEmpty(key)) { return; }

      var tmpRec = Get(key);
      if (tmpRec != null)
      {
        rec.Id = tmpRec.Id;
        return;
      }

    }

    public bool Upsert(T record)
    {
      try
      {
        // The whole body, including the Id lookup, runs inside Retry. A transient IO or LiteDB
        // error is therefore retried from the start.
        return Retry<bool>(() =>
      {
        if (record == null)
        {
          return false;
        }

        var recId = record.Id;
        if (record.Id == Guid.Empty)
        {
          SetRecordId(record);
        }

        // IsDirty is cleared before the write, so the stored copy is marked clean.
        record.IsDirty = false;
        DB.Upsert(record);
        return true;
      });

      }
      catch (Exception ex)
      {
        _logger?.LogError($"Error!  Upserting to the Database.\nError: {ex.Message} \nStack: {ex.ToString()}");
        SaveDBJournal(record);
        return false;
      }


    }

    /// <summary>
    /// The file name is RepositoryName.Key.&lt;new guid&gt;.DbItem inside StorageLocation. The guid
    /// keeps several failures for the same key from overwriting each other.
    /// </summary>
    private void SaveDBJournal(T record)
    {
      var recId = record.Id;
      if (record.Id == Guid.Empty && string.IsNullOrEmpty(record.Key))
      {
        // Gives a record without a Key an Id so it can be upserted as-is when replayed. One with a
        // Key keeps the empty Id, so the replay takes the Id of the stored record with that Key.
        record.Id = Guid.NewGuid();
      }
      var filePath = Path.Combine(StorageLocation, RepositoryName + "." + record.Key + "." + Guid.NewGuid().ToString() + ".DbItem");
      FileCache.DumpToFile(filePath, record);
    }

    private bool IsRepairing { get; set; }
    /// <summary>
    /// Replays journal files from StorageLocation into the currently open collection.
    /// StorageLocation depends only on Settings and RepositoryName, so copies opened at another
    /// path, such as RepoCopy or RepoNext, also replay this folder's files on their first access.
    /// The IsRepairing flag stops a nested call from starting a second replay.
    /// </summary>
    private void CheckForDbItems(string currentSaveKey ="DoThemAll")
    {
      if (IsRepairing) { return; }
      IsRepairing = true;

      //Check to see if there are upserts to do.
      var updates = Directory.GetFiles(StorageLocation, "*.Upsert");
      foreach (var upsertDbFilePath in updates)
      {
        // Each *.Upsert file is a separate LiteDB database. It is opened with the password passed
        // in here, not with the one derived by GetPW. Its records are upserted one by one, and the
        // file is deleted after the database is disposed.
        var cnn = MakeConnectionString(upsertDbFilePath, "");
        var upsertDb = new LiteDatabase(cnn);
        var upsertDbRecs = upsertDb.GetCollection<T>();
        foreach (var rec in upsertDbRecs.FindAll())
        {
          Upsert(rec);
        }
        upsertDb.Dispose();

        File.Delete(upsertDbFilePath);
      }

      // Only the .DbItem part is serialised by the lock.
      lock (Locker)
      {
        try
        {
          var files = Directory.GetFiles(StorageLocation, "*.DbItem");

          if (files.Length > 0)
          {
            Common.Logger.LogEvent($"{RepositoryName} - THERE WERE DBITEMs ({files.Length.ToString()}) THAT DID NOT GET SAVE TO THE DATABASE. Those are being processed now.");
          }

          foreach (var filePath in files)
          {
            var rec = FileCache.LoadFromFile<T>(filePath);
            // The journal file is deleted before the upsert. If the upsert fails again, Upsert
            // writes a fresh .DbItem with a new guid, so the record is kept but under a different
            // file name.
            File.Delete(filePath);

            if (!filePath.StartsWith(RepositoryName + "." + currentSaveKey + "."))
            {
              Upsert(rec);
            }
          }
        }
        catch (Exception ex)
        {
          Common.Logger.LogError("Could not proces the DbItems!  Support must be contacted!\nError: " + ex.Message + "\nRepo: " + RepositoryName);
        }
      }
      IsRepairing = false;
    }
    /// <summary>
    /// Retries only when the exception, its base exception or its inner exception is exactly
    /// IOException or LiteException; subclasses do not match. Polly makes up to five attempts in
    /// total, four retries with 2 seconds between them, so it can wait about 8 seconds. Anything
    /// that still fails is rethrown as a plain Exception whose message carries the original
    /// message, the stack text and the issue number if one was logged.
    /// </summary>
    protected virtual TResult Retry<TResult>(Func<TResult> action)
    {
      var didError = false;
      var issueNumber = "";
      try
      {
        var result = Policy
          .Handle<Exception>(
            i => (i.GetBaseException().GetType() == typeof(IOException)) || (i.GetBaseException().GetType() == typeof(LiteException)) || (i.InnerException?.GetType() == typeof(IOException)) || (i.InnerException?.GetType() == typeof(LiteException))
          )
        .WaitAndRetry(
            retryCount: 4, // number of retries
            sleepDurationProvider: (i) => TimeSpan.FromSeconds(2), // TimeSpan time between retries
            onRetry: (exception, timespan, retryCount, context) =>
            {
              // Logs once, on the second retry. The issue number is the current minute and second,
              // so the later "did resolve" message or the final error can be matched to this
              // entry.
              if (retryCount == 2)
              {
                issueNumber = DateTime.Now.ToString("mmss");
                Common.Logger.LogError($"Issue: {issueNumber}\nHaving issues updating database for {RepositoryName}.  Will try a few more times. \nError: " + exception.Message);
                didError = true;
              }
            }
          ).Execute(action);

        if (didError)
        {
          Common.Logger.LogError($"Issue: {issueNumber} did resolve isself!");
        }

        return result;
      }
      catch (Exception ex)
      {
        var msg = "Error: " + ex.Message + "\nStack: " + ex.ToString();
        if (!string.IsNullOrEmpty(issueNumber))
        {
          msg = $"Issue: {issueNumber}\n" + msg;
        }
        throw new Exception(msg);
      }


    }

    /// <summary>
    /// Delete a record
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public int Delete(string key)
    {

      // The key is upper-cased, as in Get. DeleteMany returns the number removed. Any error is
      // logged and reported as 0, the same result as a key that is not there.
      try
      {
        BsonExpression query = LiteDB.Query.EQ("Key", key.ToUpper());
        return DB.DeleteMany(query);
      }
      catch (Exception ex)
      {
        Common.Logger.LogError("There was an error deleting a record!\nError: " + ex.Message +
          "\nRepository: " + RepositoryName + "\nKey: " + key);

        return 0;
      }
    }

    //*******************************************************
    //*******************************************************
    #region Getting DB Connection

    private string GetLiteKey()
    {
      return KEYS["Lite"];
    }
    /// <summary>
    /// Built once and cached in _connectionString. The storage folder is created if it is missing.
    /// The password is GetPW applied to the "lite" entry, and the connection uses LiteDB's Direct
    /// mode.
    /// </summary>
    private ConnectionString GetConnectionString()
    {
      if (_connectionString == null)
      {
        GetKeys();
        if (!Directory.Exists(StorageLocation))
        {
          Directory.CreateDirectory(StorageLocation);
        }

        string pw = GetPW(KEYS["lite"]);
        _connectionString = new ConnectionString($"Filename=\"{StorageFilePath}\";Password=\"{pw}\"");
        _connectionString.Connection = ConnectionType.Direct;
      }

      return _connectionString;

    }

    private ConnectionString MakeConnectionString(string filePath)
    {
      GetKeys();
      string pw = GetPW(KEYS["lite"]);
      return new ConnectionString($"Filename=\"{filePath}\";Password=\"{pw}\"") { Connection = ConnectionType.Direct };
    }

    private ConnectionString MakeConnectionString(string filePath, string password)
    {
      return new ConnectionString($"Filename=\"{filePath}\";Password=\"{password}\"") { Connection = ConnectionType.Direct };
    }


    /// <summary>
    /// Interleaves the longer of the key text and the repository name with the shorter one. A
    /// character from the second part follows each of the first RepositoryName.Length - 1
    /// characters of the first part. For example, key "abcd" with repository name "XY" gives a
    /// limit of 1, so the result is "aXbcd". An empty key returns "".
    /// </summary>
    private string GetPW(string lite)
    {
      if (string.IsNullOrEmpty(lite))
      {
        return "";
      }

      string pw = "";

      var passPart1 = lite;
      var passPart2 = RepositoryName;

      if (lite.Length < RepositoryName.Length)
      {
        passPart2 = lite;
        passPart1 = RepositoryName;
      }

      int x = 0;
      foreach (char c in passPart1)
      {
        pw += c;
        if (x < (RepositoryName.Length) - 1)
        {
          pw += passPart2[x];
          x++;
        }
      }
      return pw;
    }
    /// <summary>
    /// Without Settings.EncKey this returns an empty EncKeys. Otherwise both settings values are
    /// decoded by TK5Cryptography. The decoded key text is stored as Lite and also base64-decoded
    /// into ByteKey, and the IV is base64-decoded the same way.
    /// </summary>
    private EncKeys GetKeys()
    {

      if (string.IsNullOrEmpty(Settings.EncKey))
      {
        // There was an error in the encryption.  No sense in going further.
        return new EncKeys();
      }

      var t = TK5Cryptography.DecodeString(Settings.EncKey);
      var ivOld = TK5Cryptography.DecodeString(Settings.IV);

      var encKeys = new EncKeys();

      encKeys.ByteKey = Convert.FromBase64String(t);
      encKeys.IV = Convert.FromBase64String(ivOld);
      encKeys.Lite = t;

      return encKeys;
    }


    #endregion

    #endregion IDataDriver

    /// <summary>
    /// Add index to to the table / entity
    /// </summary>
    /// <param name="field"></param>
    /// <param name="isUnique"></param>
    public void AddIndex(string field, bool isUnique)
    {
      // If EnsureIndex throws, the records are copied to a RepoNext file by RebuildFile. This
      // driver keeps using its current file, and the index is not created on it.
      try
      {
        DB.EnsureIndex(field, isUnique);
      }
      catch (Exception)
      {
        RebuildFile();
      }
    }

    /// <summary>
    /// Writes every record into a file beside the current one with the extension RepoNext. Ids are
    /// cleared so the new file assigns its own, and indexes are not copied. The current file is
    /// left as it is.
    /// </summary>
    private void RebuildFile()
    {
      var newFileLocation = Path.ChangeExtension(StorageFilePath, "RepoNext");

      var newRepo = new LiteDbDriver<T>(RepositoryName, Settings, newFileLocation);

      foreach (var q in GetAll())
      {
        q.Id = Guid.Empty;
        newRepo.Upsert(q);
      }

      newRepo.CloseDB();
    }

    /// <summary>
    /// Drop index
    /// </summary>
    /// <param name="field"></param>
    public void DropIndex(string field)
    {
      DB.DropIndex(field);
    }

    /// <summary>
    /// Gets the number of items in the collection from the filters provided
    /// </summary>
    /// <param name="filters"></param>
    /// <returns></returns>
    public int Count(List<FieldFilterInfo> filters = null)
    {
      // A null or empty filter list counts the whole collection.
      if (filters != null && filters.Any())
      {
        BsonExpression query = CreateQuery(filters);
        return DB.Count(query);
      }
      else
      {
        return DB.Count();
      }
    }

    #region Create query from filtering

    /// <summary>
    /// Turns each ASC or DESC ordering into a Query.All on the resolved property name, matched
    /// case-insensitively. Directions other than ASC or DESC add nothing. Because a LiteDB 5 Query
    /// holds one OrderBy, only the first ordering is returned.
    /// </summary>
    private Query CreateOrderQuery(DataRequestFilter query)
    {
      if (!query.Ordering.Any()) { return null; }
      List<Query> qs = new List<Query>();

      if (query.Ordering.Any())
      {

        foreach (OrderingInfo order in query.Ordering)
        {

          var prop = GetFieldPropertyInfo(order.FieldName);

          switch (order.Direction.ToUpper())
          {
            case "DESC":
              qs.Add(LiteDB.Query.All(prop.Name, LiteDB.Query.Descending));
              break;
            case "ASC":
              qs.Add(LiteDB.Query.All(prop.Name, LiteDB.Query.Ascending));
              break;
          }
        }
      }

      if (qs.Count > 1)
      {
        return qs[0]; //LiteDB 5: a Query holds a single OrderBy, so the first ordering is used
      }
      else
      {
        return qs[0];
      }
    }
    /// <summary>
    /// Each filter's OrFilter chain is followed to its end and grouped into one Or, and the groups
    /// are combined with And. For example, A with OrFilter B, whose OrFilter is C, plus a plain
    /// filter D, gives And(Or(A, B, C), D). An empty list gives a match-all expression.
    /// </summary>
    private BsonExpression CreateQuery(List<FieldFilterInfo> filters)
    {
      List<BsonExpression> qs = new List<BsonExpression>();
      foreach (FieldFilterInfo filter in filters)
      {
        var q = CreateQuery(filter);
        if (filter.OrFilter != null)
        {
          var orGrp = new List<BsonExpression>();
          orGrp.Add(q);
          var o = filter;
          while (true)
          {
            if (o.OrFilter == null) break;
            orGrp.Add(CreateQuery(o.OrFilter));
            o = o.OrFilter;
          }
          var newQuery = LiteDB.Query.Or(orGrp.ToArray());
          qs.Add(newQuery);
        }
        else
        {
          qs.Add(q);
        }
      }

      if (qs.Count == 0)
      {
        return LiteDB.Query.Not("_id", null); //LiteDB 5: a predicate matching every document
      }
      else if (qs.Count == 1)
      {
        return qs[0];
      }
      else
      {
        return LiteDB.Query.And(qs.ToArray());
      }
    }

    private BsonExpression CreateQuery(FieldFilterInfo filter)
    {

      var values = filter.Values;
      var oper = filter.Operator;
      var field = filter.FieldName;
      // The field name must be non-empty. A lower-case first letter is raised, so "stamp" becomes
      // "Stamp" to match the stored property name.
      if (!char.IsUpper(field[0]))
      {
        field = field[0].ToString().ToUpper() + field.Substring(1);
      }

      // The stored integer operator is cast to FilterOperator. A value with no case here returns
      // null.
      switch ((FilterOperator)Enum.ToObject(typeof(FilterOperator), oper))
      {
        case FilterOperator.Contains:
          return CreateContainsClause(field, values[0].ToString());
        case FilterOperator.Equals:
          return CreateEqualsClause(field, values);
        case FilterOperator.NotEquals:
          return CreateNotEqualsClause(field, values);
        case FilterOperator.IsNull:
          return LiteDB.Query.EQ(field, null);
        case FilterOperator.IsNotNull:
          return LiteDB.Query.Not(field, null);
        case FilterOperator.DoesNotContain:
          return CreateNotContainsClause(field, values);
        case FilterOperator.Between:
          return CreateBetweenClause(field, values[0].ToString(), values[1].ToString());
        case FilterOperator.BeginsWith:
          return CreateStartsWithClause(field, values[0].ToString());
        case FilterOperator.EndsWith:
          return CreateEndsWithClause(field, values[0].ToString());
        case FilterOperator.GreaterThan:
          return CreateGreaterClause(field, values[0].ToString());
        case FilterOperator.GreaterThanOrEquals:
          return CreateGreaterEqualClause(field, values[0].ToString());
        case FilterOperator.LessThan:
          return CreateLessClause(field, values[0].ToString());
        case FilterOperator.LessThanOrEquals:
          return CreateLessEqualClause(field, values[0].ToString());
        case FilterOperator.IncludesValues:
          return CreateIncludesClause(field, values);
        case FilterOperator.Includes:
          return CreateIncludesStringClause(field, values);

        default:
          return null;
      }
    }

    /// <summary>
    /// Several values become an In query. A single value is compared as a string, except on
    /// DateTime and DateTime? properties, where it is parsed first. A date that does not parse
    /// falls out of the switch and returns null.
    /// </summary>
    private BsonExpression CreateEqualsClause(String field, List<Object> values)
    {
      if (values.Count > 1)
      {
        return LiteDB.Query.In(field, new BsonArray(values.Select(x => new BsonValue(x))));
      }
      else
      {
        var value = values[0].ToString();
        var fieldType = GetFieldPropertyInfo(field).PropertyType.ToString();
        switch (fieldType)
        {
          case "System.Nullable`1[System.DateTime]":
            if (DateTime.TryParse(value.ToString(), out DateTime valueDate))
            {
              return LiteDB.Query.EQ(field, valueDate);
            }
            break;
          case "System.DateTime":
            if (DateTime.TryParse(value.ToString(), out DateTime valueDate2))
            {
              return LiteDB.Query.EQ(field, valueDate2);
            }
            break;
          default:
            return LiteDB.Query.EQ(field, value);
        };
      }

      return null;
    }

    private BsonExpression CreateContainsClause(String field, String value)
    {

      var fieldInfo = GetFieldPropertyInfo(field);
      return LiteDB.Query.Contains(field, value);

    }

    /// <summary>
    /// Adds one Not per value and combines them with And, so values "A" and "B" match records whose
    /// field is neither. Date values that do not parse are skipped.
    /// </summary>
    private BsonExpression CreateNotEqualsClause(String field, List<Object> values)
    {
      var fieldInfo = GetFieldPropertyInfo(field);

      var notQueries = new List<BsonExpression>();

      foreach (var value in values)
      {
        var fieldType = fieldInfo.PropertyType.ToString();
        switch (fieldType)
        {
          case "System.Nullable`1[System.DateTime]":
            if (!DateTime.TryParse(value.ToString(), out DateTime valueDate1))
            { break; }
            notQueries.Add(LiteDB.Query.Not(field, valueDate1));
            break;
          case "System.DateTime":
            if (!DateTime.TryParse(value.ToString(), out DateTime valueDate2))
            { break; }
            notQueries.Add(LiteDB.Query.Not(field, valueDate2));
            break;
          default:
            notQueries.Add(LiteDB.Query.Not(field, value.ToString()));
            break;
        };
      }

      if (notQueries.Count == 1)
      {
        return notQueries[0];
      }
      else
      {
        return LiteDB.Query.And(notQueries.ToArray());
      }
    }

    /// <summary>
    /// For non-date fields, each value becomes the Contains expression's source text wrapped as
    /// "(...) = false". Date fields use a plain Not-equal, as in CreateNotEqualsClause.
    /// </summary>
    private BsonExpression CreateNotContainsClause(String field, List<Object> values)
    {
      var fieldInfo = GetFieldPropertyInfo(field);

      var queries = new List<BsonExpression>();

      foreach (var value in values)
      {
        var fieldType = fieldInfo.PropertyType.ToString();
        switch (fieldType)
        {
          case "System.Nullable`1[System.DateTime]":
            if (!DateTime.TryParse(value.ToString(), out DateTime valueDate1))
            { break; }
            queries.Add(LiteDB.Query.Not(field, valueDate1));
            break;
          case "System.DateTime":
            if (!DateTime.TryParse(value.ToString(), out DateTime valueDate2))
            { break; }
            queries.Add(LiteDB.Query.Not(field, valueDate2));
            break;
          default:
            queries.Add(BsonExpression.Create("(" + LiteDB.Query.Contains(field, value.ToString()).Source + ") = false"));
            break;
        };
      }

      if (queries.Count == 1)
      {
        return queries[0];
      }
      else
      {
        return LiteDB.Query.And(queries.ToArray());
      }
    }

    /// <summary>
    /// On date properties, both bounds must parse. If either one fails, the switch breaks to the
    /// string Between at the end.
    /// </summary>
    private BsonExpression CreateBetweenClause(String field, String valueLeft, String valueRight)
    {
      //Check to see if this is a date
      var fieldInfo = GetFieldPropertyInfo(field);
      var fieldType = fieldInfo.PropertyType.ToString();
      switch (fieldType)
      {
        case "System.Nullable`1[System.DateTime]":
          if (DateTime.TryParse(valueLeft.ToString(), out DateTime dateLeft) &&
              DateTime.TryParse(valueRight.ToString(), out DateTime dateRight))
            return LiteDB.Query.Between(field, dateLeft, dateRight);
          break;
        case "System.DateTime":
          if (DateTime.TryParse(valueLeft.ToString(), out DateTime dateLeft2) &&
              DateTime.TryParse(valueRight.ToString(), out DateTime dateRight2))
            return LiteDB.Query.Between(field, dateLeft2, dateRight2);
          break;
        default:
          return LiteDB.Query.Between(field, valueLeft, valueRight);
      };

      return LiteDB.Query.Between(field, valueLeft, valueRight);
    }

    private BsonExpression CreateStartsWithClause(String field, String value)
    {
      var fieldInfo = GetFieldPropertyInfo(field);
      return LiteDB.Query.StartsWith(field, value);

    }

    private BsonExpression CreateEndsWithClause(String field, String value)
    {
      var fieldInfo = GetFieldPropertyInfo(field);
      // The value is written into the expression: Query.And/Or rebuild it from its source text.
      return BsonExpression.Create($"$.{field} LIKE {new BsonValue("%" + value)}");

    }

    /// <summary>
    /// This and the next three builders follow one pattern: on DateTime and DateTime? properties
    /// the value is parsed and compared as a date. An unparsable date, or any other property type,
    /// compares the raw string.
    /// </summary>
    private BsonExpression CreateGreaterClause(String field, String value)
    {
      //Check to see if this is a date
      var fieldInfo = GetFieldPropertyInfo(field);
      var fieldType = fieldInfo.PropertyType.ToString();
      switch (fieldType)
      {
        case "System.Nullable`1[System.DateTime]":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue))
            return LiteDB.Query.GT(field, new BsonValue(dateValue));
          break;
        case "System.DateTime":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue2))
            return LiteDB.Query.GT(field, new BsonValue(dateValue2));
          break;
        default:
          return LiteDB.Query.GT(field, new BsonValue(value));
      };

      return LiteDB.Query.GT(field, new BsonValue(value));
    }

    private BsonExpression CreateGreaterEqualClause(String field, String value)
    {
      //Check to see if this is a date
      var fieldInfo = GetFieldPropertyInfo(field);
      var fieldType = fieldInfo.PropertyType.ToString();
      switch (fieldType)
      {
        case "System.Nullable`1[System.DateTime]":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue))
            return LiteDB.Query.GTE(field, new BsonValue(dateValue));
          break;
        case "System.DateTime":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue2))
            return LiteDB.Query.GTE(field, new BsonValue(dateValue2));
          break;
        default:
          return LiteDB.Query.GTE(field, new BsonValue(value));
      };

      return LiteDB.Query.GTE(field, new BsonValue(value));
    }

    private BsonExpression CreateLessClause(String field, String value)
    {
      //Check to see if this is a date
      var fieldInfo = GetFieldPropertyInfo(field);
      var fieldType = fieldInfo.PropertyType.ToString();
      switch (fieldType)
      {
        case "System.Nullable`1[System.DateTime]":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue))
            return LiteDB.Query.LT(field, new BsonValue(dateValue));
          break;
        case "System.DateTime":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue2))
            return LiteDB.Query.LT(field, new BsonValue(dateValue2));
          break;
        default:
          return LiteDB.Query.LT(field, new BsonValue(value));
      };

      return LiteDB.Query.LT(field, new BsonValue(value));
    }

    private BsonExpression CreateLessEqualClause(String field, String value)
    {
      //Check to see if this is a date
      var fieldInfo = GetFieldPropertyInfo(field);
      var fieldType = fieldInfo.PropertyType.ToString();
      switch (fieldType)
      {
        case "System.Nullable`1[System.DateTime]":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue))
            return LiteDB.Query.LTE(field, new BsonValue(dateValue));
          break;
        case "System.DateTime":
          if (DateTime.TryParse(value.ToString(), out DateTime dateValue2))
            return LiteDB.Query.LTE(field, new BsonValue(dateValue2));
          break;
        default:
          return LiteDB.Query.LTE(field, new BsonValue(value));
      };

      return LiteDB.Query.LTE(field, new BsonValue(value));
    }
    /// <summary>
    /// Wraps every value as a BsonValue and matches any of them with In. The Includes operator goes
    /// through the same path.
    /// </summary>
    private BsonExpression CreateIncludesClause(String field, List<Object> values)
    {
      List<BsonValue> bsonvalues = new List<BsonValue>();
      (values).ForEach(x => { bsonvalues.Add(new BsonValue(x)); });
      return LiteDB.Query.In(field, bsonvalues.ToArray());
    }
    private BsonExpression CreateIncludesStringClause(String field, List<Object> values)
    {

      return CreateIncludesClause(field, values);
    }


    #endregion

    #region GetPropertyInfo
    /// <summary>
    /// Walks a dotted path such as "A.B" one segment at a time, matching property names
    /// case-insensitively. After each match it moves into the property's type, or into its first
    /// generic argument for Nullable or other generic types. It returns the last property matched,
    /// or null if the first segment matches nothing.
    /// </summary>
    private PropertyInfo GetFieldPropertyInfo(string fieldName)
    {
      var fields = fieldName.Split('.');
      PropertyInfo theProp = null; ;
      var column = GetRecordType();
      foreach (var field in fields)
      {
        foreach (var prop in column.GetProperties())
        {
          if (prop.Name.ToUpper() == field.ToUpper())
          {
            theProp = prop;

            //Nullable field
            if (prop.PropertyType.IsGenericType)
            {
              column = prop.PropertyType.GetGenericArguments()[0];

            }
            else
            {
              column = prop.PropertyType;
            }
            break;
          }
        }
      }

      return theProp;
    }
    #endregion

    /// <summary>
    /// Gets the current time for database calls
    /// </summary>
    /// <returns></returns>
    public DateTime GetStamp()
    {
      // return current time in UTC
      return DateTime.Now.ToUniversalTime();
    }

    /// <summary>
    /// Get an Instance of a new item to be used later
    /// </summary>
    /// <returns></returns>
    public T GetNewItem()
    {
      T result;
      result = null;
      // When the lookup returns null, T is built with its parameterless constructor, so T must have one.
      var m = typeof(T).GetMethod("DefaultNewItem");
      if (m != null)
      {
        result = (T)m.Invoke(this, null);
      }
      //This is for models that do not have a default new item.
      if (result == null)
      {
        var objInstance = typeof(T).GetConstructor(Type.EmptyTypes).Invoke(new object[] { });
        return (T)objInstance;
      }
      else
      {
        return result;
      }
    }

    /// <summary>
    /// Maps each index name on this collection to whether it is unique.
    /// </summary>
    public Dictionary<string, bool> GetIndexes()
    {
      var results = new Dictionary<string, bool>();
      foreach (var indexInfo in GetIndexInfos())
      {
        var fieldName = indexInfo["name"].AsString;
        var isUnique = indexInfo["unique"].AsBoolean;
        results.Add(fieldName, isUnique);
      }

      return results;
    }

    /// <summary>
    /// LiteDB 5 lists indexes in the $indexes system collection (collection, name, expression,
    /// unique). DB is read first so the connection is open.
    /// </summary>
    private List<BsonDocument> GetIndexInfos()
    {
      // Reading DB first makes sure _connection is open before the $indexes system collection is
      // queried through it.
      var collectionName = DB.Name;
      return _connection.GetCollection("$indexes").Find(LiteDB.Query.EQ("collection", collectionName)).ToList();
    }

    /// <summary>
    /// Checks to see if this data repository needs to rebuild
    /// </summary>
    /// <returns></returns>
    public bool NeedsUpdated()
    {
      // Returns true when a fresh T serialises a property name that the VersionInfo file does not
      // list. Properties that were removed from T do not count.
      var newDataVersion = new DataVersionInfo();
      var fileName = $"{RepositoryName}.VersionInfo";
      var verPath = Path.Combine(StorageLocation, fileName);
      if (File.Exists(verPath))
      {
        newDataVersion = FileCache.LoadFromFile<DataVersionInfo>(verPath);
      }

      var obj = GetNewItem();
      var recObj = JObject.FromObject(obj);
      foreach (KeyValuePair<string, JToken> pair in recObj)
      {
        if (!newDataVersion.PropertyNames.Contains(pair.Key))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Rebuild the data Storage
    /// </summary>
    /// <param name="log"></param>
    /// <returns>Filepath of the new storage file.</returns>
    public string RebuildDataFile(ILogger log)
    {
      // Builds a copy at the same path with the extension RepoCopy, after deleting any earlier
      // copy. The copy gets the same index names and uniqueness. The current file and this driver
      // are left unchanged, and the caller receives the new path.
      var currentCoreVersion = CoreVersion;

      log.LogEvent($"{RepositoryName} - Updating data to version " + CoreVersion + ".");
      var currentLocation = StorageFilePath;

      var newFileLocation = Path.ChangeExtension(currentLocation, "RepoCopy");
      if (File.Exists(newFileLocation))
      {
        File.Delete(newFileLocation);
      }

      var newRepo = new LiteDbDriver<T>(RepositoryName, Settings, newFileLocation);

      //Add Indexes
      foreach (var i in GetIndexInfos())
      {
        var fieldName = i["name"].AsString;
        var isUnique = i["unique"].AsBoolean;
        newRepo.AddIndex(fieldName, isUnique);
      }

      var count = 0;
      var nextWriteInLog = DateTime.Now.AddMinutes(5);

      // Each record is round-tripped through a JObject into a fresh T. Id is cleared so the copy
      // gets a new one, and the version and flags are reset. The progress message first appears
      // after 5 minutes and then every 3 minutes.
      foreach (var q in GetAll())
      {
        var newRecObj = JObject.FromObject(q).ToObject<T>();

        newRecObj.Id = Guid.Empty;
        newRecObj.CoreVersion = currentCoreVersion;
        newRecObj.IsDirty = false;
        newRecObj.HasPendingUpdate = false;
        newRepo.Upsert(newRecObj);
        count++;
        if (DateTime.Now > nextWriteInLog)
        {
          log.LogEvent($"{RepositoryName} - Still Working, have done {count} so far.");
          nextWriteInLog = DateTime.Now.AddMinutes(3);
        }
      }

      newRepo.CloseDB();

      log.LogEvent($"{RepositoryName} - Completed building new file.  We have {count} records.");

      return newFileLocation;
    }

    /// <summary>
    /// Refreshes the models
    /// </summary>
    /// <returns></returns>
    public string RefreshModels()
    {
      //We need to get ALL the records and reload them upon the refresh GetAll().Use the change on the upsert to check for a good type
      Console.WriteLine("Refresh Started for " + RepositoryName + ".");

      var nextWriteInLog = DateTime.Now.AddMinutes(1);
      var count = 0;

      // Rewrites every record in place with a fixed CoreVersion string, keeping the existing Ids,
      // and prints progress to the console about once a minute. It finishes by writing the
      // VersionInfo file that NeedsUpdated reads.
      foreach (var rec in GetAll())
      {
        rec.CoreVersion = "8.2";
        Upsert(rec);
        count++;
        if (nextWriteInLog < DateTime.Now)
        {
          Console.WriteLine($"Still refreshing {RepositoryName} have done {count} so far.");
          nextWriteInLog = DateTime.Now.AddMinutes(1);
        }

      }
      Console.WriteLine("Refresh Completed for " + RepositoryName + ".");
      WriteVersionFile();

      return "Done";
    }


    /// <summary>
    /// Write the updated version file
    /// </summary>
    /// <returns></returns>
    public bool WriteVersionFile()
    {
      // The file records the property names of a fresh T, Settings.CoreVersion and the local time,
      // and overwrites any earlier file.
      var currentCoreVersion = Settings.CoreVersion;
      var newDataVersion = new DataVersionInfo();
      var fileName = $"{RepositoryName}.VersionInfo";
      var verPath = Path.Combine(StorageLocation, fileName);

      var obj = GetNewItem();
      var recObj = JObject.FromObject(obj);
      foreach (KeyValuePair<string, JToken> pair in recObj)
      {
        newDataVersion.PropertyNames.Add(pair.Key);
      }

      newDataVersion.CoreVersion = currentCoreVersion;
      newDataVersion.Stamp = DateTime.Now;

      FileCache.DumpToFile(verPath, newDataVersion);
      return true;
    }

    /// <summary>
    /// Imports each *.UpsertNow database in the storage folder into the current collection. _logger
    /// is replaced here, and Upsert also uses it for its error messages.
    /// </summary>
    private void CheckForUpsertDbs()
    {
      var upsertFiles = Directory.GetFiles(StorageLocation, "*.UpsertNow");

      if (upsertFiles.Count() == 0)
      {
        return;
      }

      _logger = new SlackLogger(Settings.SlackSettings);
      foreach (var upsertNowDbFilePath in upsertFiles)
      {
        var aInfo = new answerInfo();
        var tableName = string.Empty;
        LiteDatabase upsertNowDb = null;

        try
        {
          var fromdate = DateTime.MinValue;
          var nameParts = Path.GetFileName(upsertNowDbFilePath).Split('.');
          // The part before the extension is taken as a yyyyMMdd date. A name that splits into
          // three parts, such as Repo.<date>.UpsertNow, gives i = 1. A two-part name gives i = 0
          // and keeps DateTime.MinValue, so no record is skipped by date.
          var i = nameParts.Length - 2;
          if (i != 0)
          {
            string formatString = "yyyyMMdd";
            fromdate = DateTime.ParseExact(nameParts[i], formatString, new System.Globalization.CultureInfo("en-US"));
          }

          //Get the password
          string pw = GetPW(KEYS["lite"]);
          var cnn = new ConnectionString($"Filename=\"{upsertNowDbFilePath}\";Password=\"{pw}\"") { Connection = ConnectionType.Direct };
          upsertNowDb = new LiteDatabase(cnn);
          // Reads raw BsonDocuments from the collection whose name the mapper uses for T, so the
          // documents are not bound to T before AddToALDANIX converts them.
          tableName = upsertNowDb.GetCollection<T>().Name;
          var upsertNowDbData = upsertNowDb.GetCollection(tableName).FindAll();

          _logger.LogEvent("Started Data Migration for " + tableName);
          aInfo = AddToALDANIX(tableName, fromdate, upsertNowDbData);
        }
        catch (Exception ex)
        {
          var msg = $"There was an error in the data migration:\nFile: {upsertNowDbFilePath}\nError: {ex}";
          _logger.LogError(msg);
        }

        //Cleanup        
        upsertNowDb?.Dispose();
        upsertNowDb = null;
        //Step 4 change the extension
        var fileNameWithDone = Path.ChangeExtension(upsertNowDbFilePath, "done");
        int count = 0;
        string fileNameToTest = fileNameWithDone;
        while (File.Exists(fileNameToTest))
        {
          count++;
          fileNameToTest = String.Format("{0}({1})", fileNameWithDone, count);
        }
        File.Move(upsertNowDbFilePath, fileNameToTest);

        _logger.LogEvent($"COMPLETED Data Migration for {tableName} file {upsertNowDbFilePath}.  There were {aInfo.Good} and {aInfo.Bad} bad one.");
      }
    }
    /// <summary>
    /// Records are skipped when their key starts with "DRAFT", when the key already exists here, or
    /// when their stamp is earlier than fromDate. Good counts successful upserts. Bad counts failed
    /// conversions, failed upserts and caught exceptions. The "key" lookup runs before the try, so
    /// a document without a key field ends the loop with an exception.
    /// </summary>
    public answerInfo AddToALDANIX(string collectionName, DateTime fromDate, IEnumerable<BsonDocument> records)
    {
      var result = new answerInfo();

      var nextWriteInLog = DateTime.Now.AddMinutes(5);
      var count = 0;
      var errCount = 0;
      foreach (BsonDocument doc in records)
      {
        var dict = ConvertDocumentToDictionary(doc);

        var key = dict["key"].ToString();

        //if there is no key.  There is something wrong, sample draft maybe?
        if (key.StartsWith("DRAFT"))
        {
          continue;
        }

        try
        {
          //Check if same - don't know why I need to do this
          if (Get(key) != null) { continue; }

          //if stamp is not after from date, not need to upsert
          if (Convert.ToDateTime(dict["stamp"]) < fromDate)
          {
            continue;
          }

          //Deserializing to the object to get the Fuzzy keys built
          dict.Remove("id");
          dict.Remove("_id");
          dict.Remove("Id");          
          var DictJson = JSON.Serialize(dict);

          //Double check we can deserialize it right!
          T doNotDelete = DeserializeRec(SerializeRec(dict));
          if (doNotDelete == null)
          {
            _logger.LogError("....ERROR: This item did not Serialize to Object Correctly " + key + ".\nReason: NoneGiving");
            errCount++;
            continue;
          }

          if (Upsert(doNotDelete))
          {
            count++;
          }
          else
          {
            _logger.LogError("....ERROR: This item did not transfer " + key + ".\nReason: NoneGiving");
            errCount++;
          }

          if (nextWriteInLog < DateTime.Now)
          {
            nextWriteInLog = DateTime.Now.AddMinutes(5);
            _logger.LogEvent($"....Working {collectionName} have done {count} so far.");
          }
        }
        catch (Exception ex)
        {
          errCount++;
          _logger.LogError("....ERROR: This item did not transfer " + key + ".\nError: " + ex.Message);
        }
      }

      result.Good = count;
      result.Bad = errCount;

      return result;
    }


    private T DeserializeRec(string json)
    {
      return JsonConvert.DeserializeObject<T>(json, SerializerSettingsWithError);
    }
    private string SerializeRec(object objToSerialize)
    {
      return JsonConvert.SerializeObject(objToSerialize, SerializerSettingsWithError);
    }

    /// <summary>
    /// Expression-bodied, so each call builds new settings.
    /// </summary>
    private JsonSerializerSettings SerializerSettingsWithError => new JsonSerializerSettings
    {
      ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
      Formatting = Formatting.Indented,
      DateFormatHandling = DateFormatHandling.IsoDateFormat,
      DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
      Error = HandleDeserializationError
    };

    private void HandleDeserializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs errorArgs)
    {
      var json = $"Error with JSON serialzation!\nError: {errorArgs.ErrorContext.Error.Message}\nPropertyMember: {errorArgs.ErrorContext.Member}";
      if (Common.Logger != null)
      {
        Common.Logger.LogError(json);
      }
      // Marking the error handled lets Newtonsoft continue past the failing member instead of
      // throwing.
      errorArgs.ErrorContext.Handled = true;
    }

    /// <summary>
    /// Recursively turns nested documents into case-insensitive dictionaries, arrays into lists,
    /// and scalars into their raw values. Two keys that differ only in case would make Add throw.
    /// </summary>
    public Dictionary<string, object> ConvertDocumentToDictionary(BsonDocument doc)
    {
      var returnInfo = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      foreach (var key in doc.Keys)
      {
        BsonValue value = doc[key];
        object rawValue = null;
        if (value.IsDocument)
        {
          rawValue = ConvertDocumentToDictionary(value as BsonDocument);
        }
        else if (value.IsArray)
        {
          rawValue = ConvertBsonToList(value);
        }
        else
        {
          rawValue = value.RawValue;
        }
        returnInfo.Add(key, rawValue);
      }

      return returnInfo;
    }

    private List<Object> ConvertBsonToList(BsonValue bson)
    {
      var returnInfo = new List<Object>();
      object rawValue = null;

      foreach (var val in bson.AsArray)
      {
        if (val.IsDocument)
        {
          rawValue = ConvertDocumentToDictionary(val as BsonDocument);
        }
        else if (val.IsArray)
        {
          rawValue = ConvertBsonToList(val);
        }
        else
        {
          rawValue = val.RawValue;
        }

        returnInfo.Add(rawValue);
      }

      return returnInfo;
    }

    #region Data Migration Before First Launch

    /// <summary>
    /// Moves the current data file aside and imports its records again
    /// </summary>
    public Task RefreshDatabase(DateTime fromCreationDate)
    {
      //Making the new database will kick off the upsert.
      _connection?.Dispose();
      // Clearing _db makes the next DB access open StorageFilePath again. Once the file has been
      // moved, that access creates a new empty file and replays the journal files.
      _connection = null;
      _db = null;

      var dateString = fromCreationDate.ToString("yyyyMMdd");
      // For a path ending in .Repo3 and the given date, the file becomes
      // repoName.yyyyMMdd.UpsertNow. If that file already exists, the current file stays in place
      // and the existing UpsertNow file is imported into it. All the work runs synchronously
      // before the completed task is returned.
      var upsertFileLocation = Path.ChangeExtension(StorageFilePath, dateString + ".UpsertNow");
      if (!File.Exists(upsertFileLocation))
      {
        File.Move(StorageFilePath, upsertFileLocation);
      }
      CheckForUpsertDbs();

      return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Detaches the ALDANIX database from the current connection
    /// </summary>
    public Task<bool> DisconnectDatabase()
    {
      // Disposes the connection and clears the cached collection, so a later DB access reopens the
      // file and runs the journal replay again.
      if (_connection != null)
      {
        _connection.Dispose();
        _connection = null;
        _db = null;

      }

      return Task.FromResult(true);
    }

  }
}
