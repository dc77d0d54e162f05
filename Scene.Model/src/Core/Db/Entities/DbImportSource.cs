/*
 * Maps one row of the ImportSource table to a plain object whose properties carry DbColumn
 * attributes. It also packs two free-form string columns as prefixed JSON. LocalProperty holds the
 * prefix "0:" followed by a JSON string dictionary. ClientProperty holds its own prefix followed
 * by a serialized ClientProperties object, which also records the device ID, the site type and the
 * default-scan flag. The Load methods check and strip the prefix before parsing, while the Save
 * methods only rewrite the in-memory field. The internal Update methods change one value, then
 * hand the whole entity to an IImportSourceMapper together with the single column name from
 * Properties that changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Scene.Model.Core.Entities;
using Scene.Model.Site;
using Scene.Model.Util;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;
using Newtonsoft.Json;

namespace Scene.Model.Core.Db.Entities {
/// <summary>
/// Source information of imported photos.
/// </summary>
[DbTable("ImportSource")]
public class DbImportSource : Core.Entities.IImportSourceRef {
    //=========================================================================
    // fields
    //

    private int             _sysId = ModelConstants.NullSysId;
    private int             _accountId;
    /// <summary>
    /// Starts at ModelConstants.NullServerId; IsInServer judges this value through
    /// ModelConstants.IsValidServerId.
    /// </summary>
    private int             _serverId = ModelConstants.NullServerId;
    private SiteType        _siteType;
    private String          _serverType;    // SiteConstants.ServerType (v1.255.0-)
    private String          _deviceId;
    private String          _path;
    private String          _name;
    private String          _caption;
    /// <summary>
    /// Raw column text in the form "0:" plus JSON; read it through LoadLocalProperties and write it
    /// through SaveLocalProperties rather than parsing it by hand.
    /// </summary>
    private String          _localProperty;
    /// <summary>
    /// Raw column text in the form ClientPropertyPrefix plus a serialized ClientProperties object;
    /// use LoadClientProperties and SaveClientProperties to read and write it.
    /// </summary>
    private String          _clientProperty;
    private int             _clientId = -1;
    private String          _sortKey;
    /// <summary>
    /// Defaults to true, the same default the ClientProperties constructor gives its own
    /// DefaultScan flag.
    /// </summary>
    private Boolean         _defaultScan = true;
    /// <summary>
    /// Starts at ModelConstants.NullDate because the lastScanDate column is non-null and cannot
    /// store a missing date.
    /// </summary>
    private DateTime        _lastScanDate = ModelConstants.NullDate;
    /// <summary>
    /// NullDate marks "never fetched" in this non-null column.
    /// </summary>
    private DateTime        _lastFetch = ModelConstants.NullDate;

    //=========================================================================
    // constructors
    //

    public DbImportSource() {
    }

    //=========================================================================
    // public static finals
    //

    [JsonObject(MemberSerialization.OptIn)]
    public class ClientProperties {

        /// <summary>
        /// Newtonsoft.Json runs this constructor before it fills in the properties, so JSON without
        /// a "defaultScan" key deserializes with DefaultScan set to true.
        /// </summary>
        public ClientProperties() {
            this.DefaultScan = true;
        }

        /// <summary>
        /// With OptIn serialization, only members marked JsonProperty are written, under these
        /// lower-case keys.
        /// </summary>
        [JsonProperty("deviceId")]
        public String DeviceId { get; set; }

        /// <summary>
        /// Stored as the enum member's name, because SaveClientProperties fills it with
        /// siteType.ToString().
        /// </summary>
        [JsonProperty("siteType")]
        public String SiteType { get; set; }

        [JsonProperty("defaultScan")]
        public Boolean DefaultScan { get; set; }

        /// <summary>
        /// Left null by SaveClientProperties when it receives no entries; LoadClientProperties()
        /// turns a null here into an empty dictionary.
        /// </summary>
        [JsonProperty("props")]
        public Dictionary<String, String> Props { get; set; }
    }

    //=========================================================================
    // public static consts
    //

    public static class Properties {

        /// <summary>
        /// Column names matching the public property names; the Update methods pass one-element
        /// arrays of these to the mapper to say which column changed.
        /// </summary>
        public const String SysId           = "SysId";
        public const String AccountId       = "AccountId";
        public const String ServerId        = "ServerId";
        public const String SiteType        = "SiteType";
        public const String ServerType      = "ServerType";
        public const String DeviceId        = "DeviceId";
        public const String Path            = "Path";
        public const String Name            = "Name";
        public const String Caption         = "Caption";
        public const String LocalProperty   = "LocalProperty";
        public const String ClientProperty  = "ClientProperty";
        public const String ClientId        = "ClientId";
        public const String SortKey         = "SortKey";
        public const String DefaultScan     = "DefaultScan";
        public const String LastScanDate    = "LastScanDate";
        public const String LastFetch       = "LastFetch";
    }

    //=========================================================================

    private const String LocalPropertyPrefix = "0:";
    /// <summary>
    /// Every stored ClientProperty value must start with this prefix; LoadClientProperties(String)
    /// rejects any other start.
    /// </summary>
    private const String ClientPropertyPrefix = "w.sf-0:";

    //=========================================================================
    // public properties
    //

    /// <summary>
    /// DB ID, primary key, auto-increment, non-null.
    /// </summary>
    [DbColumn(
        "sysId",
        DataType = DataType.Int,
        Nullable = false,
        Unique = true,
        AutoIncrement = true
    )]
    public int SysId {
        get {
            return _sysId;
        }
        set {
            _sysId = value;
        }
    }

    [DbColumn(
        "accountId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int AccountId {
        get {
            return _accountId;
        }
        set {
            _accountId = value;
        }
    }

    /// <summary>
    /// ID on server, non-null.
    /// </summary>
    [DbColumn(
        "serverId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int ServerId {
        get {
            return _serverId;
        }
        set {
            _serverId = value;
        }
    }

    /// <summary>
    /// Site type.
    /// </summary>
    [DbColumn(
        "siteType",
        DataType = DataType.Byte,
        Nullable = false
    )]
    public SiteType SiteType {
        get {
            return _siteType;
        }
        set {
            _siteType = value;
        }
    }

    /// <summary>
    /// Server type. Nonnull.
    /// </summary>
    [DbColumn(
        "serverType",
        DataType = DataType.String,
        Nullable = false
    )]
    public String ServerType {
        get {
            return _serverType;
        }
        set {
            _serverType = value;
        }
    }

    [DbColumn(
        "deviceId",
        DataType = DataType.String,
        Nullable = true
    )]
    public String DeviceId {
        get {
            return _deviceId;
        }
        set {
            _deviceId = value;
        }
    }

    [DbColumn(
        "path",
        DataType = DataType.String,
        Nullable = true
    )]
    public String Path {
        get {
            return _path;
        }
        set {
            _path = value;
        }
    }

    [DbColumn(
        "name",
        DataType = DataType.String,
        Nullable = false
    )]
    public String Name {
        get {
            return _name;
        }
        set {
            _name = value;
        }
    }

    [DbColumn(
        "caption",
        DataType = DataType.String,
        Nullable = false
    )]
    public String Caption {
        get {
            return _caption;
        }
        set {
            _caption = value;
        }
    }

    [DbColumn(
        "localProperty",
        DataType = DataType.String,
        Nullable = true
    )]
    public String LocalProperty {
        get {
            return _localProperty;
        }
        set {
            _localProperty = value;
        }
    }

    [DbColumn(
        "clientProperty",
        DataType = DataType.String,
        Nullable = true
    )]
    public String ClientProperty {
        get {
            return _clientProperty;
        }
        set {
            _clientProperty = value;
        }
    }

    [DbColumn(
        "clientId",
        DataType = DataType.Int,
        Nullable = false
    )]
    public int ClientId {
        get {
            return _clientId;
        }
        set {
            _clientId = value;
        }
    }

    [DbColumn(
        "sortKey",
        DataType = DataType.String,
        Nullable = false
    )]
    public String SortKey {
        get {
            return _sortKey;
        }
        set {
            _sortKey = value;
        }
    }

    /// <summary>
    /// Scan default destination, or not. Nonnull.
    /// </summary>
    [DbColumn(
        "defaultScan",
        DataType = DataType.Boolean,
        Nullable = false
    )]
    public Boolean DefaultScan {
        get {
            return _defaultScan;
        }
        set {
            _defaultScan = value;
        }
    }

    /// <summary>
    /// Last scanned date. Nonnull.
    /// </summary>
    [DbColumn(
        "lastScanDate",
        DataType = DataType.DateTime2,
        Nullable = false
    )]
    public DateTime LastScanDate {
        get {
            return _lastScanDate;
        }
        set {
            _lastScanDate = value;
        }
    }

    /// <summary>
    /// Last fetch date. Nonnull.
    /// </summary>
    [DbColumn(
        "lastFetch",
        DataType = DataType.DateTime2,
        Nullable = false
    )]
    public DateTime LastFetch {
        get {
            return _lastFetch;
        }
        set {
            _lastFetch = value;
        }
    }

    //=========================================================================
    // public methods
    //

    public virtual Object Clone() {
        // MemberwiseClone gives a shallow copy; every field is a value type or an immutable
        // string, so the clone shares no mutable state with this entity.
        return this.MemberwiseClone();
    }

    /// <summary>
    /// Exposes the database key SysId as the reference ID required by IImportSourceRef.
    /// </summary>
    Int32 Core.Entities.IImportSourceRef.Id {
        get {
            return SysId;
        }
    }

    //=========================================================================

    public IDictionary<String, String> LoadLocalProperties() {
        // Returns an empty, non-null dictionary when the column is null or empty, so a source with
        // no local properties needs no special case.
        String s = _localProperty;
        var props = new Dictionary<String, String>();
        if (String.IsNullOrEmpty(s)) {
            return props;
        }
        // An unknown prefix is reported through ModelUtil.OnModelVersionInvalid with the tag
        // "DbImportSource-LocalProperty", then rejected with an ArgumentException carrying the raw
        // text.
        if (!s.StartsWith(LocalPropertyPrefix, StringComparison.Ordinal)) {
            ModelUtil.OnModelVersionInvalid(typeof(DbImportSource).Name +
                "-LocalProperty");
            throw new ArgumentException(s);
        }
        // For example, "0:{\"k\":\"v\"}" loses its two prefix characters and the remaining JSON
        // parses to a dictionary with one entry, k mapped to v.
        s = s.Substring(LocalPropertyPrefix.Length);
        return ModelUtil.FromJson<Dictionary<String, String>>(s);
    }

    public void SaveLocalProperties(IDictionary<String, String> props) {
        // The prefix is always written, even for null or empty props, so a saved value never fails
        // the prefix check in LoadLocalProperties.
        var w = new StringWriter();
        w.Write(LocalPropertyPrefix);
        if (props != null && props.Count > 0) {
            ModelUtil.WriteJson(w, props);
        }
        // Changes only the in-memory field; UpdateLocalProperties is the path that also writes it
        // to the database.
        _localProperty = w.ToString();
    }

    //=========================================================================

    public IDictionary<String, String> LoadClientProperties() {
        // Never returns null: a missing column, an unparsed result or a null Props each become a
        // new empty dictionary.
        ClientProperties p = LoadClientProperties(_clientProperty);
        return p == null || p.Props == null ? new Dictionary<String, String>() : p.Props;
    }

    /// <summary>
    /// Returns the whole ClientProperties object, including DeviceId, SiteType and DefaultScan, or
    /// null for a null or empty string.
    /// </summary>
    public static ClientProperties LoadClientProperties(String s) {
        if (String.IsNullOrEmpty(s)) {
            return null;
        }
        // A wrong prefix is reported with the tag "DbImportSource-ClientProperty" before the
        // ArgumentException, as in LoadLocalProperties.
        if (!s.StartsWith(ClientPropertyPrefix, StringComparison.Ordinal)) {
            ModelUtil.OnModelVersionInvalid(typeof(DbImportSource).Name +
                "-ClientProperty");
            throw new ArgumentException(s);
        }
        s = s.Substring(ClientPropertyPrefix.Length);
        return ModelUtil.FromJson<ClientProperties>(s);
    }

    public void SaveClientProperties(
        IDictionary<String, String> props, String deviceId,
        SiteType siteType, Boolean defaultScan
    ) {
        // Checked before anything is written, so a null deviceId leaves _clientProperty unchanged.
        if (deviceId == null) {
            throw new ArgumentNullException("deviceId");
        }
        var w = new StringWriter();
        w.Write(ClientPropertyPrefix);
        var e = new ClientProperties {
            DeviceId = deviceId,
            SiteType = siteType.ToString(),
            DefaultScan = defaultScan
        };
        if (props != null && props.Count > 0) {
            // A caller's Dictionary is stored as the same instance, not copied; any other
            // IDictionary is copied into a new Dictionary so it can be assigned to Props.
            e.Props = props as Dictionary<String, String> ??
                new Dictionary<String, String>(props);
        }
        // Writes the whole object after the prefix, so the device ID, site type and flag are
        // stored alongside the props.
        ModelUtil.WriteJson(w, e);
        _clientProperty = w.ToString();
    }

    //=========================================================================
    // public properties
    //

    /// <summary>
    /// import source is in server or not.
    /// </summary>
    public bool IsInServer {
        get {
            // True only when ModelConstants.IsValidServerId accepts ServerId.
            return ModelConstants.IsValidServerId(ServerId);
        }
    }

    //=========================================================================
    // package methods
    //

    private static readonly String[] NameProps = { Properties.Name };

    /// <summary>
    /// Sets the property first so the entity handed to the mapper already carries the new name,
    /// then names only the Name column in both arguments.
    /// </summary>
    internal void UpdateName(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, String name
    ) {
        this.Name = name;
        sourceDb.UpdateImportSource(this, NameProps, NameProps);
    }

    private static readonly String[] CaptionProps = { Properties.Caption };

    internal void UpdateCaption(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, String caption
    ) {
        this.Caption = caption;
        sourceDb.UpdateImportSource(this, CaptionProps, CaptionProps);
    }

    private static readonly String[] PathProps = { Properties.Path };

    internal void UpdatePath(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, String path
    ) {
        this.Path = path;
        sourceDb.UpdateImportSource(this, PathProps, PathProps);
    }

    private static readonly String[] LocalPropertyProps = { Properties.LocalProperty };

    internal void UpdateLocalProperties(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb,
        IDictionary<String, String> props
    ) {
        // Encodes the dictionary into the prefixed form before the mapper stores the LocalProperty
        // column.
        this.SaveLocalProperties(props);
        sourceDb.UpdateImportSource(this, LocalPropertyProps, LocalPropertyProps);
    }

    private static readonly String[] ClientPropertyProps = { Properties.ClientProperty };

    internal void UpdateClientProperties(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb,
        IDictionary<String, String> props
    ) {
        // Re-saves the client property using the entity's current DeviceId, SiteType and
        // DefaultScan, so only the props part changes; a null DeviceId throws here before the
        // mapper is called.
        this.SaveClientProperties(props, DeviceId, SiteType, DefaultScan);
        sourceDb.UpdateImportSource(this, ClientPropertyProps, ClientPropertyProps);
    }

    private static readonly String[] LastFetchProps = { Properties.LastFetch };

    internal void UpdateLastFetch(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, DateTime lastFetch
    ) {
        this.LastFetch = lastFetch;
        sourceDb.UpdateImportSource(this, LastFetchProps, LastFetchProps);
    }

    private static readonly String[] DefaultScanProps = { Properties.DefaultScan };

    internal void UpdateDefaultScan(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, bool defaultScan
    ) {
        // Changes only the DefaultScan column; the defaultScan copy inside ClientProperty is left
        // as it was until the next SaveClientProperties.
        this.DefaultScan = defaultScan;
        sourceDb.UpdateImportSource(this, DefaultScanProps, DefaultScanProps);
    }

    private static readonly String[] LastScanDateProps = { Properties.LastScanDate };

    internal void UpdateLastScanDate(
        Scene.Model.Core.Db.Mappers.IImportSourceMapper sourceDb, DateTime lastScanDate
    ) {
        this.LastScanDate = lastScanDate;
        sourceDb.UpdateImportSource(this, LastScanDateProps, LastScanDateProps);
    }
}
}
