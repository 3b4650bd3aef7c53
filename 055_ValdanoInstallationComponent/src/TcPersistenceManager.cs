/*
 * Keeps a key-value store of installation state in memory and writes it as indented JSON to
 * data.json in a Reboot folder, where Load can read it back. Callers fill the store with PutData
 * and call Persist. A new instance calls Load once, which reads the file, copies it beside the
 * current log file and deletes it; GetData then converts each stored value to the requested type.
 * On write, localized strings and XElements become XML text, and on read a private converter
 * rebuilds inventory items from their JSON fields. Load replaces the whole dictionary, so entries
 * put in before it are lost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valdano.Annotations;
using Valdano.Installation.Configuration;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;
using Valdano.SemanticVersioning;
using SystemWrapper.IO;

// ReSharper disable CheckNamespace

namespace Valdano.Installation.Component {

  [Singleton]
  internal class TcPersistenceManager : TiPersistenceManager {
    private const string backupFileName = "data.json";
    private const string cacheFolderName = "Reboot";

    // Use %PROGRAMDATA%\VALDANO\Installation\Reboot instead of %TEMP%\Reboot because %PROGRAMDATA% is accessible from multiple user accounts
    private static readonly string defaultDataFolder = 
      Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALDANO"),
                   "Installation");

    private readonly TiLogger logger;
    private readonly IFileWrap fileWrap;
    private readonly string saveFilePath;

    /// <summary>
    /// Set by the first Load and never cleared, so later Load calls on this instance return at once
    /// and do not pick up a file that Persist writes afterwards.
    /// </summary>
    private bool alreadyLoaded;
    /// <summary>
    /// Holds values exactly as they were put in. After Load it holds what Json.NET makes of a
    /// Dictionary&lt;string, object&gt;: nested objects and arrays as JToken, integers as long,
    /// fractions as double and text as string.
    /// </summary>
    private readonly Dictionary<string, object> dataToPersist = new Dictionary<string, object>();

    public TcPersistenceManager(TiLogger logger, IFileWrap fileWrap) {
      this.logger = logger;
      this.fileWrap = fileWrap;
      this.alreadyLoaded = false;

      // The Reboot folder under the common application data folder is created up front, so a later
      // write to the save file does not fail on a missing directory.
      // The data folder named by VALDANO_INSTALLATION_DATA holds it instead, where that is set.
      string dataFolder = Environment.GetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable);
      string fileFolder = Path.Combine(string.IsNullOrEmpty(dataFolder) ? defaultDataFolder : dataFolder, cacheFolderName);
      if (!Directory.Exists(fileFolder)) {
        Directory.CreateDirectory(fileFolder);
      }
      // The save path is fixed here, so setting the environment variable later has no effect on
      // this instance.
      saveFilePath = Path.Combine(fileFolder, backupFileName);
    }

    /// <summary>
    /// Replaces any earlier value under the same key; nothing reaches disk until Persist.
    /// </summary>
    public void PutData<T>(string key, T data) {
      dataToPersist[key] = data;
    }

    /// <summary>
    /// After Load, complex values come back as JSON tokens and are converted to T here; values
    /// put in during this run are cast directly. A missing key or a null value gives default(T).
    /// </summary>
    public T GetData<T>(string key) {
      object objectToFind;
      dataToPersist.TryGetValue(key, out objectToFind);

      if (objectToFind == null) {
        return default(T);
      }

      JToken jToken = objectToFind as JToken;

      if (jToken != null) {
        JsonSerializerSettings settings = new JsonSerializerSettings();

        // Loaded objects and arrays take this path. This converter lets T contain TcInventoryItem
        // values, which are rebuilt field by field from the JSON.
        settings.Converters.Add(new TcInventoryItemConverter());
        settings.Converters.Add(new TcLocalizedStringConverter());
        settings.Converters.Add(new TcXElementConverter());

        return jToken.ToObject<T>(JsonSerializer.Create(settings));
      }

      // A value loaded from JSON may be a primitive of a different type, for example a long for an
      // int, so such a value is converted through a JSON token instead of cast.
      if (objectToFind is T) {
        return (T) objectToFind;
      }
      // Example: a loaded long 5 requested as int fails the is test and comes back as int 5
      // through the token conversion.
      return JToken.FromObject(objectToFind).ToObject<T>();
    }

    /// <summary>
    /// Writes every current entry and replaces the whole file, so entries in an earlier file
    /// survive only if they are still in the dictionary.
    /// </summary>
    public void Persist() {
      logger.Info("Persisting state data to " + saveFilePath);
      string serializedPlan = SerializeData();

      fileWrap.WriteAllText(saveFilePath, serializedPlan);
    }

    public void Load() {
      if (alreadyLoaded) {
        return;
      }

      logger.Info("Reading persisted state data from " + saveFilePath);
      // The file is read, copied and deleted before parsing. If deserialization throws, only the
      // backup copy remains and alreadyLoaded stays false.
      string contents = ReadThenDeleteFile(saveFilePath);

      // Null means the file was missing; an empty file also lands here and clears the dictionary.
      if (string.IsNullOrEmpty(contents)) {
        logger.Warn("Persisted state data was not found");
        dataToPersist.Clear();
      } else {
        DeserializeData(contents);
      }

      alreadyLoaded = true;
    }

    /// <summary>
    /// No inventory item converter is added here, so TcInventoryItem values are written with
    /// default serialization. TcInventoryItemConverter can read them back only if that output has
    /// the fields it looks up.
    /// </summary>
    private string SerializeData() {
      JsonSerializerSettings settings = new JsonSerializerSettings();

      settings.Converters.Add(new TcLocalizedStringConverter());
      settings.Converters.Add(new TcXElementConverter());

      string serializedPlan = JsonConvert.SerializeObject(dataToPersist, Newtonsoft.Json.Formatting.Indented, settings);

      return serializedPlan;
    }

    private void DeserializeData(string serializedPlan) {
      JsonSerializerSettings settings = new JsonSerializerSettings();

      // With no target types given, nested values stay as JToken and are converted to their real
      // type only when GetData is called with T.
      Dictionary<string, object> loadedObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(serializedPlan, settings);

      dataToPersist.Clear();

      // A file holding the JSON literal null deserializes to null, and the dictionary then stays
      // empty.
      if (loadedObject == null) {
        return;
      }

      foreach (KeyValuePair<string, object> keyValuePair in loadedObject) {
        dataToPersist[keyValuePair.Key] = keyValuePair.Value;
      }
    }

    private string ReadThenDeleteFile(string filePath) {
      if (!fileWrap.Exists(filePath)) {
        logger.Info("File does not exist: {0}", filePath);
        return null;
      }

      string contents = fileWrap.ReadAllText(filePath);
      BackupLoadedFile(filePath);
      fileWrap.Delete(filePath);

      return contents;
    }

    private void BackupLoadedFile(string filePath) {
      if (fileWrap.Exists(filePath)) {
        // The backup goes into the folder of the current log file; the fixed path is used when
        // GetDirectoryName returns null, as it does for a null log file path.
        string folderPath = Path.GetDirectoryName(logger.CurrentLogfile) ?? @"C:\protocols\install\";
        string fileName = Path.GetFileName(filePath);

        string copyFilePath = Path.Combine(folderPath, "Backup_" + fileName);

        int count = 1;

        // An existing backup is never overwritten: with Backup_data.json and Backup_1_data.json
        // already present, the copy becomes Backup_2_data.json.
        while (fileWrap.Exists(copyFilePath)) {
          copyFilePath = Path.Combine(folderPath, String.Format("Backup_{0}_{1}", count, fileName));
          count++;
        }

        logger.Trace("Creating backup of file {0} => {1}.", filePath, copyFilePath);

        fileWrap.Copy(filePath, copyFilePath);
      }
    }

    /// <summary>
    /// Writes a TcLocalizedString as a JSON string holding its XML. CanRead is false, so reading
    /// back is left to CreateTcLocalizedString in the inventory item converter.
    /// </summary>
    private class TcLocalizedStringConverter : JsonConverter {

      public override bool CanConvert(Type objectType) {
        return objectType == typeof(TcLocalizedString);
      }

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        throw new NotSupportedException();
      }

      public override bool CanRead { get { return false; } }

      public override bool CanWrite { get { return true; } }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        TcLocalizedString localizedString = (TcLocalizedString)value;
        String localizedStringAsXml;

        using (StringWriter textWriter = new StringWriter()) {
          // Fragment conformance lets WriteXml emit several top-level elements with no XML
          // declaration; the reader wraps them in one root to parse them again.
          XmlWriterSettings settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment };
          using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings)) {
            localizedString.WriteXml(xmlWriter);
          }
          localizedStringAsXml = textWriter.ToString();
        }

        serializer.Serialize(writer, localizedStringAsXml);
      }
    }

    /// <summary>
    /// Rebuilds a TcInventoryItem from a loaded JSON object field by field. Writing is switched
    /// off, so on save these items get default serialization.
    /// </summary>
    private class TcInventoryItemConverter : JsonConverter {

      public override bool CanConvert(Type objectType) {
        return objectType == typeof(TcInventoryItem);
      }

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        JObject jObject = JObject.Load(reader);
        // Only the SemVersion text inside SemanticVersion is parsed. ItemType and Status are read
        // as integers, which matches Json.NET's default of writing enums as numbers.
        TcSemanticVersion version = TcSemanticVersion.Parse(jObject["SemanticVersion"]["SemVersion"].Value<string>(), false);

        TcLocalizedString displayName = CreateTcLocalizedString((string) jObject["DisplayName"]);
        TcLocalizedString description = CreateTcLocalizedString((string) jObject["Description"]);
        List<XElement> info = CreateAdditionalInfo(jObject["AdditionalInfo"]);
        List<TcDependency> dependencyList = CreateDependencyList(jObject["Dependencies"]);

        return new TcInventoryItem(jObject["Id"].Value<string>(), version, displayName, 
                                  (TeInventoryItemType) jObject["ItemType"].Value<int>(),
                                   (Uri) jObject["Source"], 
                                   (TeInventoryItemStatus) jObject["Status"].Value<int>(),
                                  dependencyList, info, description, jObject["Group"].Value<string>());
      }

      public override bool CanWrite { get { return false; } }
      public override bool CanRead { get { return true; } }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        throw new NotSupportedException();
      }

      private static List<XElement> CreateAdditionalInfo(JToken additionalInfo) {
        List<XElement> result = new List<XElement>();

        // Each entry is XML text as written by TcXElementConverter. AdditionalInfo must be present
        // as an array, because a missing property yields null and iterating it throws.
        foreach (JToken info in additionalInfo) {
          XElement element = XElement.Parse(info.Value<string>());
          result.Add(element);
        }

        return result;
      }

      private static List<TcDependency> CreateDependencyList(JToken dependencies) {
        List<TcDependency> result = new List<TcDependency>();

        foreach (JToken dependency in dependencies) {
          int kind = dependency["Kind"].Value<int>();
          string package = dependency["Package"].Value<string>();
          string version = dependency["VersionSpecification"].Value<string>();
          TcDependency entry = new TcDependency((TeDependencyKind) kind, package, version, null);

          result.Add(entry);
        }

        return result;
      }

      private static TcLocalizedString CreateTcLocalizedString(string localizedString) {
        if (localizedString == null) {
          return null;
        }

        // Wrapping gives the fragment written by TcLocalizedStringConverter a single root element,
        // since XElement.Parse rejects text with more than one top-level element.
        localizedString = "<translations>" + localizedString + "</translations>";
        return XElement.Parse(localizedString).AsLocalizedString();
      }
    }

    /// <summary>
    /// Writes an XElement as its XML text in a JSON string; CreateAdditionalInfo parses such
    /// strings back into elements.
    /// </summary>
    private class TcXElementConverter : JsonConverter {
      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        serializer.Serialize(writer, value.ToString());
      }

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        throw new NotSupportedException();
      }

      public override bool CanRead { get { return false; } }

      public override bool CanWrite { get { return true; } }

      public override bool CanConvert(Type objectType) {
        return objectType == typeof(XElement);
      }
    }
  }
}
