/*
 * Implements the root level of the plugin by reading a file read-only through the USI Tdm API and
 * exposing its store-level properties. Calls must come in order: SetParameter supplies the plugin
 * name, Initialize opens the file with it, the getters read from the opened store, and Close ends
 * access. Group ids and custom property names are fetched on first use and cached for the object's
 * lifetime. The Utils helpers only fill a cache when it is still null. A property that is missing,
 * or holds a bare System.Object, is reported as "" for strings, and as a default DateTime for the
 * date.
 */
using System;
using NI.USI;
using ni_dataplugin;

namespace uspPluginWrapper {

/// <summary>
/// Property and relation names looked up on USI elements.
/// </summary>
internal static class Constants {
  public const string pluginname      = "pluginname";
  public const string name            = "name";
  public const string description     = "description";
  public const string title           = "title";
  public const string author          = "author";
  public const string datetime        = "datetime";
  public const string unit            = "unit_string";
  public const string minimum         = "minimum";
  public const string maximum         = "maximum";
  public const string channelgroups   = "channelgroups";
  public const string channels        = "channels";
}

static class Utils {
  /// <summary>
  /// Fetches only while the cache is null, so the first caller pays for the lookup and later calls
  /// reuse the array.
  /// </summary>
  public static void InitCustomProperties(Tdm tdm, int elem, ref string[] propertyNames) {
    if (propertyNames == null) {
      propertyNames = tdm.ElementGetPropertyNames(elem, false, true);
    }
  }

  /// <summary>
  /// Same lazy pattern as InitCustomProperties, for the ids reached through the named relation.
  /// </summary>
  public static void InitRelation(Tdm tdm, int elem, string relationName, ref int[] relationIds) {
    if (relationIds == null) {
      relationIds = tdm.ElementGetRelations(elem, relationName);
    }
  }

  /// <summary>
  /// Returns 0 and leaves both ref arguments untouched when the index is past the end, else 1 after
  /// filling them; with 3 names, index 3 gives 0. propertyNames must already be filled.
  /// </summary>
  public static uint GetCustomProperty(Tdm tdm, int elem, string[] propertyNames, uint propertyIndex, ref string propertyName, ref object propertyValue) {
    if (propertyIndex >= propertyNames.Length) {
        return 0;
    }

    propertyName = propertyNames[propertyIndex];
    object value = tdm.ElementGetPropertyValue(elem, propertyName);
    // An instance whose runtime type is exactly object holds no value, so it is reported as an
    // empty string, as null is.
    if (value != null && value.GetType() != typeof(System.Object)) {
      propertyValue = value;
    } else {
      propertyValue = "";
    }

    return 1;
  }

  /// <summary>
  /// Any USI type not listed throws, so callers get no fallback type code.
  /// </summary>
  public static eNiChannelValueType UsiTypeToChannelValueType(tUsiType usiType) {
    switch (usiType) {
      case tUsiType.eInt8Usi: return eNiChannelValueType.NI_CVT_I1;
      case tUsiType.eInt16Usi: return eNiChannelValueType.NI_CVT_I2;
      case tUsiType.eInt32Usi: return eNiChannelValueType.NI_CVT_I4;
      case tUsiType.eInt64Usi: return eNiChannelValueType.NI_CVT_I8;
      case tUsiType.eUInt8Usi: return eNiChannelValueType.NI_CVT_UI1;
      case tUsiType.eUInt16Usi: return eNiChannelValueType.NI_CVT_UI2;
      case tUsiType.eUInt32Usi: return eNiChannelValueType.NI_CVT_UI4;
      case tUsiType.eUInt64Usi: return eNiChannelValueType.NI_CVT_UI8;
      case tUsiType.eFloat32Usi: return eNiChannelValueType.NI_CVT_R4;
      case tUsiType.eFloat64Usi: return eNiChannelValueType.NI_CVT_R8;
      case tUsiType.eTimeUsi: return eNiChannelValueType.NI_CVT_DATE;
      case tUsiType.eStringUsi: return eNiChannelValueType.NI_CVT_BSTR;
      default: throw new Exception("usiType can not be converted to channel value type");
    }
  }
}

internal class Root : IRoot, IProperties
  {
    private AutoInit autoUsi = new AutoInit();
    private Tdm tdm_;

    private string pluginName_;
    /// <summary>
    /// Element handle returned by Open, used as the element for every store-level property and
    /// relation lookup.
    /// </summary>
    private int store_;

    /// <summary>
    /// Both caches stay null until first use and are never reset, even by Close.
    /// </summary>
    private string[] propNames_;
    private int[] groupIds_;

    /// <summary>
    /// pluginName_ comes only from SetParameter; if that has not run, Open receives null. Each call
    /// replaces tdm_ without closing the previous one.
    /// </summary>
    public void Initialize(string fileName) {
      tdm_ = new Tdm(96u);
      store_ = tdm_.Open(fileName, pluginName_, tUsiOpenMode.eUSI_OPENMODE_READONLY);
    }

    public void Close() {
      tdm_.Close();
    }

    public string GetTitle() {
      object propVal = tdm_.ElementGetPropertyValue(store_, Constants.title);
      return propVal == null || propVal.GetType() == typeof(System.Object) ? "" : propVal.ToString();
    }

    public string GetAuthor() {
      object propVal = tdm_.ElementGetPropertyValue(store_, Constants.author);
      return propVal == null || propVal.GetType() == typeof(System.Object) ? "" : propVal.ToString();
    }

    /// <summary>
    /// Anything other than a DateTime, including a missing value, yields DateTime.MinValue.
    /// </summary>
    public DateTime GetDate() {
      object propVal = tdm_.ElementGetPropertyValue(store_, Constants.datetime);
      if (propVal is DateTime) {
        return (DateTime)propVal;
      }
      return new DateTime();
    }

    /// <summary>
    /// Fragment conformance accepts several top-level elements. Each pluginname element overwrites
    /// the name, so the last one wins; for example, "&lt;pluginname&gt;A&lt;/pluginname&gt;" sets
    /// it to "A". Malformed XML makes Read throw.
    /// </summary>
    public void SetParameter(string paramString) {
      System.Xml.XmlReaderSettings xmlSettings = new System.Xml.XmlReaderSettings();
      xmlSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
      using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(new System.IO.StringReader(paramString), xmlSettings))
      {
        while (xmlReader.Read()) {
          if (xmlReader.IsStartElement()) {
            if (xmlReader.Name == Constants.pluginname) {
              pluginName_ = xmlReader.ReadString();
            }
          }
        }
      }
    }

    /// <summary>
    /// The indexer notification is accepted and ignored.
    /// </summary>
    public void OpenedByIndexer(uint reserved) {
      return ;
    }

    public uint GetNumberOfGroups() {
      // Initialize the channelgroups USI relation if needed
      Utils.InitRelation(tdm_, store_, Constants.channelgroups, ref groupIds_);
      return Convert.ToUInt32(groupIds_.Length);
    }

    public IGroup GetGroup(uint groupIndex) {
      // Initialize the channelgroups USI relation if needed
      Utils.InitRelation(tdm_, store_, Constants.channelgroups, ref groupIds_);
      // Valid indexes run from 0 to count minus 1, so with 2 groups index 2 throws.
      if (groupIndex >= groupIds_.Length) {
        throw new Exception("Illegal group index!");
      }
      // Builds a new wrapper on each call, sharing this root's tdm_ rather than a copy.
      return new Group(tdm_, groupIds_[groupIndex]);
    }

    public string GetName() {
      object propVal = tdm_.ElementGetPropertyValue(store_, Constants.name);
      return propVal == null || propVal.GetType() == typeof(System.Object) ? "" : propVal.ToString();
    }

    public string GetDescription() {
      object propVal = tdm_.ElementGetPropertyValue(store_, Constants.description);
      return propVal == null || propVal.GetType() == typeof(System.Object) ? "" : propVal.ToString();
    }

    /// <summary>
    /// Counts the same cached list that GetCustomProperty indexes into, so indexes stay consistent
    /// between the two calls.
    /// </summary>
    public uint CountCustomProperties() {
      // Initialize the custom property names if needed
      Utils.InitCustomProperties(tdm_, store_, ref propNames_);
      return Convert.ToUInt32(propNames_.Length);
    }

    public uint GetCustomProperty(uint propertyIndex, ref string propertyName, ref object propertyValue) {
      // Initialize the custom property names if needed
      Utils.InitCustomProperties(tdm_, store_, ref propNames_);

      return Utils.GetCustomProperty(tdm_, store_, propNames_, propertyIndex, ref propertyName, ref propertyValue);
    }
  }
}
