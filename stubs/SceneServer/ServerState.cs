// Stand-in for the program's server (stubs/SceneServer): the in-memory state and the work behind every endpoint.
// It is not the real service. JSON names follow the client's [JsonProperty] names (Scene.Model/src/Server/Values/Values.cs);
// results are anonymous objects whose member names are those JSON names.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SceneServer;

public sealed class Account
{
    public string Id, Email, Password, Nickname, Lang = "en", InvitationId;
    public DateTime RegisteredAt, InvitationExpires;
}

public sealed class DeviceToken
{
    public string Secret, Code, ClientType, HardwareModel, Name, ApprovedUserId;
    public DateTime ExpiresAt;
}

public sealed class Client
{
    public string Id, UserId, DeviceId, Type, HardwareModel, Name;
}

public sealed class Source
{
    public int Id, Rev = 1, RootFolderId;
    public string ClientId, UserId, Type, Name, Path, SortKey, ClientProperty;
}

public sealed class Folder
{
    public int Id, Rev = 1, SourceId, ParentId, PhotoCount;
    public string FileName, Name, Type, SortKey, ClientProperty;
    public long Seq;
}

public sealed class Photo
{
    public int Id, Rev = 1, OrientationAdjust = 1, SourceId, FolderId;
    public string UserId, PixnailId, SortKey, FileName, ClientProperty, SubmittedAt, DateTaken, UniqueKey;
    public Geotag Geotag;
    public long Seq;
}

public sealed class Geotag
{
    [JsonPropertyName("longitude")] public decimal? Longitude { get; set; }
    [JsonPropertyName("latitude")] public decimal? Latitude { get; set; }
    [JsonPropertyName("altitude")] public int? Altitude { get; set; }
    [JsonPropertyName("direction")] public decimal? Direction { get; set; }
}

/// <summary>One element of the Y17 "pixnails" form field (RnSourcePhotoCreateRequest: the pixnail id is sent as "id").</summary>
public sealed class PhotoCreate
{
    [JsonPropertyName("id")] public string PixnailId { get; set; }
    [JsonPropertyName("geotag")] public Geotag Geotag { get; set; }
    [JsonPropertyName("sort_key")] public string SortKey { get; set; }
    [JsonPropertyName("file_name")] public string FileName { get; set; }
    [JsonPropertyName("client_property")] public string ClientProperty { get; set; }
}

public sealed class Pixnail
{
    public string Id, OwnerId, Digest, FileName, DateTaken, ImportedAt, ImportClientType, ImportClientName, ImportSourceType,
        ImportSourceName, ImportSourcePath, OriginalFileProperty, ExposureTime, ExposureBiasValue, CameraMakerName, CameraModel, FocalLength;
    public long? OriginalFileSize;
    public int? Width, Height, IsoSensitivity, Flash;
    public double? FNumber;
    public bool? AutoWhiteBalance;
    public byte[] Jpeg;
}

/// <summary>A deleted folder (Parent = source id) or photo (Parent = folder id), kept for deltas with a cursor.</summary>
public readonly record struct Tombstone(int Id, int Parent, long Seq);

public sealed record DumpFile(string UserId, string FileName, byte[] Data);

public sealed class ServerState
{
    public const string DateFormat = "yyyyMMddHHmmss";
    public const int MaxBulkGet = 100;

    private readonly object _lock = new();
    private readonly ServerOptions _opt;
    private int _nextId = 1000;
    private long _seq;

    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, Account> _accountsByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string UserId, DateTime Expires)> _accessTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, (string UserId, DateTime Expires)> _redirectTokens = new();
    private readonly Dictionary<string, DeviceToken> _deviceBySecret = new();
    private readonly Dictionary<string, DeviceToken> _deviceByCode = new();
    private readonly Dictionary<string, Client> _clients = new();
    private readonly Dictionary<int, Source> _sources = new();
    private readonly Dictionary<int, Folder> _folders = new();
    private readonly Dictionary<int, Photo> _photos = new();
    private readonly List<Tombstone> _folderTombs = new();
    private readonly List<Tombstone> _photoTombs = new();
    private readonly Dictionary<string, Pixnail> _pixnails = new();
    private readonly List<DumpFile> _dumps = new();

    public ServerState(ServerOptions options)
    {
        _opt = options;
        DateTime now = DateTime.UtcNow;
        foreach (var (email, password) in options.Accounts)
        {
            if (_accountsByEmail.ContainsKey(email)) throw new ArgumentException("account given twice: " + email);
            string local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
            var a = new Account
            {
                // Stable over restarts, so a re-sign-in after a restart gives the same user id.
                Id = "u" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())))[..16].ToLowerInvariant(),
                Email = email, Password = password, Nickname = local, RegisteredAt = now,
            };
            _accounts[a.Id] = a;
            _accountsByEmail[email] = a;
        }
    }

    private static DateTime UtcNow() => DateTime.UtcNow;

    public static string Format(DateTime utc) => utc.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private int NextId() => ++_nextId;

    // ---------------------------------------------------------------- tokens and accounts

    private object Issue(Account a)
    {
        string access = NewToken(), refresh = NewToken();
        _accessTokens[access] = (a.Id, UtcNow() + _opt.AccessTokenLifetime);
        _refreshTokens[refresh] = a.Id;
        return new
        {
            user_id = a.Id, access_token = access, refresh_token = refresh, token_type = "bearer",
            expires_in = (int)_opt.AccessTokenLifetime.TotalSeconds,
        };
    }

    /// <summary>A3: grant_type=password.</summary>
    public object PasswordGrant(string username, string password)
    {
        if (string.IsNullOrEmpty(username) || password == null) throw ApiError.BadRequest("username and password are required");
        lock (_lock)
        {
            if (!_accountsByEmail.TryGetValue(username, out Account a) || !string.Equals(a.Password, password, StringComparison.Ordinal))
                throw ApiError.Unauthorized("wrong e-mail address or password");
            return Issue(a);
        }
    }

    /// <summary>A2: grant_type=refresh_token; the refresh token rotates (the old one stops working).</summary>
    public object RefreshGrant(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) throw ApiError.BadRequest("refresh_token is required");
        lock (_lock)
        {
            if (!_refreshTokens.Remove(refreshToken, out string userId)) throw ApiError.Unauthorized("invalid refresh token");
            return Issue(_accounts[userId]);
        }
    }

    /// <summary>A4: grant_type=device_auth_token_secret; works once, for an approved and unexpired token only.</summary>
    public object DeviceSecretGrant(string secret)
    {
        if (string.IsNullOrEmpty(secret)) throw ApiError.BadRequest("device_auth_token_secret is required");
        lock (_lock)
        {
            if (!_deviceBySecret.TryGetValue(secret, out DeviceToken t)) throw ApiError.Unauthorized("unknown device auth token secret");
            if (t.ExpiresAt <= UtcNow()) throw ApiError.Forbidden("40325", "the device auth token has expired");
            if (t.ApprovedUserId == null) throw new ApiError(401, "40102", "the device auth token has not been approved yet");
            _deviceBySecret.Remove(t.Secret);
            _deviceByCode.Remove(t.Code);
            return Issue(_accounts[t.ApprovedUserId]);
        }
    }

    /// <summary>A8: a new device auth token; its URL (under urlBase) approves it when opened.</summary>
    public object CreateDeviceToken(string tokenType, string clientType, string hardwareModel, string name, string urlBase)
    {
        if (tokenType != "URL") throw ApiError.BadRequest("token_type must be URL");
        lock (_lock)
        {
            var t = new DeviceToken
            {
                Secret = NewToken(), Code = NewToken()[..20], ClientType = clientType, HardwareModel = hardwareModel, Name = name,
                ExpiresAt = UtcNow() + _opt.DeviceTokenLifetime,
            };
            _deviceBySecret[t.Secret] = t;
            _deviceByCode[t.Code] = t;
            return new
            {
                type = "URL", device_auth_token_secret = t.Secret, expires_at = Format(t.ExpiresAt),
                device_auth_token_url = urlBase + t.Code,
            };
        }
    }

    /// <summary>Opening the device auth URL: approves the token for the given account (default: the first account).</summary>
    public object ApproveDeviceToken(string code, string email)
    {
        lock (_lock)
        {
            if (code == null || !_deviceByCode.TryGetValue(code, out DeviceToken t)) throw ApiError.NotFound("unknown device auth token");
            if (t.ExpiresAt <= UtcNow()) throw ApiError.Forbidden("40325", "the device auth token has expired");
            Account a;
            if (string.IsNullOrEmpty(email)) a = _accounts.Values.First();
            else if (!_accountsByEmail.TryGetValue(email, out a)) throw ApiError.NotFound("unknown account " + email);
            t.ApprovedUserId = a.Id;
            return new { approved = true, user_id = a.Id, email = a.Email, client_name = t.Name, expires_at = Format(t.ExpiresAt) };
        }
    }

    /// <summary>Checks "Authorization: Bearer …"; 401/40100 when missing, unknown or expired.</summary>
    public Account Authenticate(string authorization)
    {
        const string prefix = "Bearer ";
        if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw ApiError.Unauthorized("an access token is required");
        string token = authorization[prefix.Length..].Trim();
        lock (_lock)
        {
            if (!_accessTokens.TryGetValue(token, out var entry)) throw ApiError.Unauthorized("invalid access token");
            if (entry.Expires <= UtcNow())
            {
                _accessTokens.Remove(token);
                throw ApiError.Unauthorized("the access token has expired");
            }
            return _accounts[entry.UserId];
        }
    }

    private int PhotoCount(Account a) => _photos.Values.Count(p => p.UserId == a.Id);

    /// <summary>A1.</summary>
    public object AccountSetting(Account a)
    {
        lock (_lock)
        {
            return new
            {
                id = a.Id, registered_at = Format(a.RegisteredAt),
                profile = new { id = a.Id, name = a.Nickname, nickname = a.Nickname, profile_color = "#3d7ab8" },
                lang = a.Lang, time_zone_offset = 0, email = a.Email, gender = "None", verified = true, advertisable = false,
                sync_photo_count = PhotoCount(a), sync_photo_limit = _opt.PhotoLimit,
            };
        }
    }

    /// <summary>A9: one invitation id per account, renewed when it has expired.</summary>
    public object Invitation(Account a)
    {
        lock (_lock)
        {
            if (a.InvitationId == null || a.InvitationExpires <= UtcNow())
            {
                const string letters = "abcdefghjkmnpqrstuvwxyz23456789";
                a.InvitationId = new string(RandomNumberGenerator.GetItems<char>(letters, 9));
                a.InvitationExpires = UtcNow().AddDays(7);
            }
            return new { id = a.InvitationId, expires_at = Format(a.InvitationExpires) };
        }
    }

    /// <summary>I2.</summary>
    public object RedirectToken(Account a)
    {
        lock (_lock)
        {
            string token = NewToken();
            DateTime expires = UtcNow().AddMinutes(10);
            _redirectTokens[token] = (a.Id, expires);
            return new { user_id = a.Id, token, expires = Format(expires) };
        }
    }

    /// <summary>I4: keeps the uploaded dump (user id null for /internal/dump/noauth).</summary>
    public object AddDump(Account a, string fileName, byte[] data)
    {
        lock (_lock)
        {
            _dumps.Add(new DumpFile(a?.Id, fileName, data));
            return new { file_name = fileName, size = data.Length };
        }
    }

    public IReadOnlyList<DumpFile> Dumps { get { lock (_lock) return _dumps.ToList(); } }

    // ---------------------------------------------------------------- clients

    private static object ClientJson(Client c) => new { id = c.Id, type = c.Type, hardware_mode = c.HardwareModel, name = c.Name };

    /// <summary>Y1: one client per account and unique device id; a second registration answers 403/40309.</summary>
    public object RegisterClient(Account a, string deviceId, string type, string hardwareModel, string name)
    {
        if (string.IsNullOrEmpty(deviceId)) throw ApiError.BadRequest("the X-SCENE-UNIQUE-DEVICE-ID header is required");
        if (string.IsNullOrEmpty(type)) throw ApiError.BadRequest("type is required");
        lock (_lock)
        {
            if (_clients.Values.Any(c => c.UserId == a.Id && c.DeviceId == deviceId))
                throw ApiError.Forbidden("40309", "this device is already registered as a client");
            var client = new Client
            {
                Id = "c" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                UserId = a.Id, DeviceId = deviceId, Type = type, HardwareModel = hardwareModel, Name = name,
            };
            _clients[client.Id] = client;
            return ClientJson(client);
        }
    }

    /// <summary>A client of this account by id, or "this" = the client of the request's device; else 403/40310.</summary>
    private Client FindClient(Account a, string clientId, string deviceId)
    {
        Client c = null;
        if (clientId == "this")
            c = string.IsNullOrEmpty(deviceId) ? null : _clients.Values.FirstOrDefault(x => x.UserId == a.Id && x.DeviceId == deviceId);
        else if (clientId != null && _clients.TryGetValue(clientId, out Client found) && found.UserId == a.Id)
            c = found;
        return c ?? throw ApiError.Forbidden("40310", "client not registered: " + clientId);
    }

    /// <summary>Y2.</summary>
    public object GetClient(Account a, string clientId, string deviceId)
    {
        lock (_lock) return ClientJson(FindClient(a, clientId, deviceId));
    }

    /// <summary>Y4: removes the client with its import sources, folders and photos.</summary>
    public object DeleteClient(Account a, string clientId, string deviceId)
    {
        lock (_lock)
        {
            Client c = FindClient(a, clientId, deviceId);
            foreach (Source s in _sources.Values.Where(s => s.ClientId == c.Id).ToList()) RemoveSource(s);
            _clients.Remove(c.Id);
            return new { };
        }
    }

    // ---------------------------------------------------------------- import sources and folders

    private object FolderJson(Folder f) => new
    {
        id = f.Id, rev = f.Rev, type = f.Type, name = f.Name, sort_key = f.SortKey, photo_count = f.PhotoCount,
        import_source_id = f.SourceId, parent_folder_id = f.ParentId, file_name = f.FileName, client_property = f.ClientProperty,
    };

    private object SourceJson(Source s) => new
    {
        id = s.Id, rev = s.Rev, client_id = s.ClientId, type = s.Type, name = s.Name, path = s.Path, sort_key = s.SortKey,
        client_property = s.ClientProperty, root_folder = FolderJson(_folders[s.RootFolderId]),
    };

    private Source FindSource(Account a, string clientId, string deviceId, int sourceId)
    {
        Client c = FindClient(a, clientId, deviceId);
        if (_sources.TryGetValue(sourceId, out Source s) && s.ClientId == c.Id) return s;
        throw ApiError.NotFound("import source not found: " + sourceId);
    }

    private Folder FindFolder(Source s, int folderId)
    {
        if (_folders.TryGetValue(folderId, out Folder f) && f.SourceId == s.Id) return f;
        throw ApiError.NotFound("folder not found: " + folderId);
    }

    /// <summary>Y5: the source and its root folder (file_name "root", parent_folder_id -1).</summary>
    public object AddSource(Account a, string clientId, string deviceId, Func<string, string> form)
    {
        string type = form("type");
        if (string.IsNullOrEmpty(type)) throw ApiError.BadRequest("type is required");
        lock (_lock)
        {
            Client c = FindClient(a, clientId, deviceId);
            var s = new Source
            {
                Id = NextId(), ClientId = c.Id, UserId = a.Id, Type = type, Name = form("name"), Path = form("path"),
                SortKey = form("sort_key"), ClientProperty = form("client_property"),
            };
            var root = new Folder
            {
                Id = NextId(), SourceId = s.Id, ParentId = -1, FileName = "root", Name = s.Name, Type = form("root_folder_type"),
                SortKey = s.SortKey, ClientProperty = form("root_folder_client_property"), Seq = ++_seq,
            };
            s.RootFolderId = root.Id;
            _sources[s.Id] = s;
            _folders[root.Id] = root;
            return SourceJson(s);
        }
    }

    /// <summary>Y6.</summary>
    public object ListSources(Account a, string clientId, string deviceId)
    {
        lock (_lock)
        {
            Client c = FindClient(a, clientId, deviceId);
            return _sources.Values.Where(s => s.ClientId == c.Id).OrderBy(s => s.Id).Select(SourceJson).ToList();
        }
    }

    /// <summary>Y7.</summary>
    public object GetSource(Account a, string clientId, string deviceId, int sourceId)
    {
        lock (_lock) return SourceJson(FindSource(a, clientId, deviceId, sourceId));
    }

    /// <summary>Y9: only the fields sent are changed.</summary>
    public object UpdateSource(Account a, string clientId, string deviceId, int sourceId, Func<string, string> form)
    {
        lock (_lock)
        {
            Source s = FindSource(a, clientId, deviceId, sourceId);
            s.Name = form("name") ?? s.Name;
            s.Path = form("path") ?? s.Path;
            s.SortKey = form("sort_key") ?? s.SortKey;
            s.ClientProperty = form("client_property") ?? s.ClientProperty;
            s.Rev++;
            return SourceJson(s);
        }
    }

    /// <summary>Y10.</summary>
    public object DeleteSource(Account a, string clientId, string deviceId, int sourceId)
    {
        lock (_lock)
        {
            RemoveSource(FindSource(a, clientId, deviceId, sourceId));
            return new { };
        }
    }

    private void RemoveSource(Source s)
    {
        foreach (Folder f in _folders.Values.Where(f => f.SourceId == s.Id).ToList())
        {
            foreach (Photo p in _photos.Values.Where(p => p.FolderId == f.Id).ToList()) _photos.Remove(p.Id);
            _photoTombs.RemoveAll(t => t.Parent == f.Id);
            _folders.Remove(f.Id);
        }
        _folderTombs.RemoveAll(t => t.Parent == s.Id);
        _sources.Remove(s.Id);
    }

    private long ParseCursor(string cursor, char kind)
    {
        if (cursor.Length > 1 && cursor[0] == kind
            && long.TryParse(cursor.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out long n) && n <= _seq)
            return n;
        throw ApiError.Forbidden("40312", "invalid cursor: " + cursor);
    }

    /// <summary>
    /// Y8: the source with its root folder and one entry per folder (the root always among them). Without a cursor every
    /// folder; with one, the folders changed since it plus the root, and deleted folders as entries without "folder".
    /// </summary>
    public object SourceDelta(Account a, string clientId, string deviceId, int sourceId, string cursor)
    {
        lock (_lock)
        {
            Source s = FindSource(a, clientId, deviceId, sourceId);
            long since = cursor == null ? -1 : ParseCursor(cursor, 'f');
            var entries = new List<(long Seq, object Entry)>();
            foreach (Folder f in _folders.Values.Where(f => f.SourceId == s.Id && (f.Seq > since || f.Id == s.RootFolderId)))
                entries.Add((f.Id == s.RootFolderId ? long.MinValue : f.Seq, new { folder_id = f.Id, folder = FolderJson(f) }));
            if (cursor != null)
                foreach (Tombstone t in _folderTombs.Where(t => t.Parent == s.Id && t.Seq > since))
                    entries.Add((t.Seq, new { folder_id = t.Id, folder = (object)null }));
            return new
            {
                cursor = "f" + _seq.ToString(CultureInfo.InvariantCulture), import_source = SourceJson(s),
                delta_entries = entries.OrderBy(e => e.Seq).Select(e => e.Entry).ToList(),
            };
        }
    }

    /// <summary>Y11: a new child of parentId; 403/40300 when the parent already has a child with that file_name.</summary>
    public object Mkdir(Account a, string clientId, string deviceId, int sourceId, int parentId, Func<string, string> form)
    {
        string fileName = form("file_name");
        if (string.IsNullOrEmpty(fileName)) throw ApiError.BadRequest("file_name is required");
        lock (_lock)
        {
            Source s = FindSource(a, clientId, deviceId, sourceId);
            Folder parent = FindFolder(s, parentId);
            if (_folders.Values.Any(f => f.SourceId == s.Id && f.ParentId == parent.Id && string.Equals(f.FileName, fileName, StringComparison.Ordinal)))
                throw ApiError.Forbidden("40300", "a folder with this file_name already exists: " + fileName);
            var folder = new Folder
            {
                Id = NextId(), SourceId = s.Id, ParentId = parent.Id, FileName = fileName, Name = form("name"), Type = form("type"),
                SortKey = form("sort_key"), ClientProperty = form("client_property"), Seq = ++_seq,
            };
            _folders[folder.Id] = folder;
            return FolderJson(folder);
        }
    }

    /// <summary>Y12: only the fields sent are changed.</summary>
    public object UpdateFolder(Account a, string clientId, string deviceId, int sourceId, int folderId, Func<string, string> form)
    {
        lock (_lock)
        {
            Folder f = FindFolder(FindSource(a, clientId, deviceId, sourceId), folderId);
            f.Name = form("name") ?? f.Name;
            f.Type = form("type") ?? f.Type;
            f.SortKey = form("sort_key") ?? f.SortKey;
            f.ClientProperty = form("client_property") ?? f.ClientProperty;
            f.Rev++;
            f.Seq = ++_seq;
            return FolderJson(f);
        }
    }

    /// <summary>Y13.</summary>
    public object GetFolder(Account a, string clientId, string deviceId, int sourceId, int folderId)
    {
        lock (_lock) return FolderJson(FindFolder(FindSource(a, clientId, deviceId, sourceId), folderId));
    }

    /// <summary>Y14: the direct children of parentId.</summary>
    public object ListFolders(Account a, string clientId, string deviceId, int sourceId, int parentId)
    {
        lock (_lock)
        {
            Folder parent = FindFolder(FindSource(a, clientId, deviceId, sourceId), parentId);
            return _folders.Values.Where(f => f.ParentId == parent.Id && f.SourceId == parent.SourceId).OrderBy(f => f.Id).Select(FolderJson).ToList();
        }
    }

    /// <summary>Y15: the folder with its subfolders and their photos; the root cannot be deleted (403/40300).</summary>
    public object DeleteFolder(Account a, string clientId, string deviceId, int sourceId, int folderId)
    {
        lock (_lock)
        {
            Source s = FindSource(a, clientId, deviceId, sourceId);
            Folder f = FindFolder(s, folderId);
            if (f.Id == s.RootFolderId) throw ApiError.Forbidden("40300", "the root folder cannot be deleted");
            RemoveFolderTree(f);
            return new { };
        }
    }

    private void RemoveFolderTree(Folder f)
    {
        foreach (Folder child in _folders.Values.Where(c => c.ParentId == f.Id && c.SourceId == f.SourceId).ToList()) RemoveFolderTree(child);
        foreach (Photo p in _photos.Values.Where(p => p.FolderId == f.Id).ToList()) _photos.Remove(p.Id);
        _photoTombs.RemoveAll(t => t.Parent == f.Id);
        _folders.Remove(f.Id);
        _folderTombs.Add(new Tombstone(f.Id, f.SourceId, ++_seq));
    }

    // ---------------------------------------------------------------- photos

    private static object PhotoJson(Photo p) => new
    {
        id = p.Id, rev = p.Rev, orientation_adjust = p.OrientationAdjust, unique_key = p.UniqueKey, owner_id = p.UserId,
        pixnail_id = p.PixnailId, geotag = p.Geotag, sort_key = p.SortKey, submitted_at = p.SubmittedAt, date_taken = p.DateTaken,
        import_source_id = p.SourceId, parent_folder_id = p.FolderId, file_name = p.FileName, client_property = p.ClientProperty,
    };

    /// <summary>
    /// Y17: adds the photos in request order and answers them in that order. 400/40004 above the bulk limit, 403/40305 with
    /// detail.missing_pixnail_ids for unknown pixnails, 403/40311 with the counts when the quota would be passed.
    /// </summary>
    public object AddPhotos(Account a, string clientId, string deviceId, int sourceId, int folderId, string pixnailsJson)
    {
        lock (_lock)
        {
            Source s = FindSource(a, clientId, deviceId, sourceId);
            Folder f = FindFolder(s, folderId);
            if (string.IsNullOrEmpty(pixnailsJson)) throw ApiError.BadRequest("pixnails is required");
            List<PhotoCreate> items;
            try { items = JsonSerializer.Deserialize<List<PhotoCreate>>(pixnailsJson); }
            catch (JsonException e) { throw ApiError.BadRequest("pixnails is not a JSON array of photos: " + e.Message); }
            if (items == null || items.Count == 0 || items.Any(i => i == null || string.IsNullOrEmpty(i.PixnailId)))
                throw ApiError.BadRequest("pixnails must list photos, each with an id");
            if (items.Count > _opt.BulkLimit)
                throw new ApiError(400, "40004", $"at most {_opt.BulkLimit} photos per request");
            var missing = items.Select(i => i.PixnailId)
                .Where(id => !_pixnails.TryGetValue(id, out Pixnail px) || px.OwnerId != a.Id).Distinct().ToList();
            if (missing.Count > 0)
                throw ApiError.Forbidden("40305", "pixnails not found", new { missing_pixnail_ids = missing });
            int count = PhotoCount(a);
            if (_opt.PhotoLimit >= 0 && count + items.Count > _opt.PhotoLimit)
                throw ApiError.Forbidden("40311", "photo quota exceeded", new { sync_photo_count = count, sync_photo_limit = _opt.PhotoLimit });

            string now = Format(UtcNow());
            var result = new List<object>(items.Count);
            foreach (PhotoCreate item in items)
            {
                Pixnail px = _pixnails[item.PixnailId];
                var p = new Photo
                {
                    Id = NextId(), UserId = a.Id, SourceId = s.Id, FolderId = f.Id, PixnailId = px.Id, Geotag = item.Geotag,
                    SortKey = item.SortKey, FileName = item.FileName, ClientProperty = item.ClientProperty, SubmittedAt = now,
                    DateTaken = px.DateTaken, Seq = ++_seq,
                };
                // The client's own unique key: digest:date_taken:orientation (DbPhoto.GetUniqueKey).
                p.UniqueKey = px.Digest == null || string.IsNullOrEmpty(px.DateTaken) ? null
                    : px.Digest + ":" + px.DateTaken + ":" + p.OrientationAdjust.ToString(CultureInfo.InvariantCulture);
                _photos[p.Id] = p;
                f.PhotoCount++;
                result.Add(PhotoJson(p));
            }
            return result;
        }
    }

    /// <summary>
    /// Y16: one page of the folder's photos in the order they were added. Without a cursor every photo; with one, what
    /// changed since it, deleted photos as entries without "photo". has_more tells whether to ask again with the cursor.
    /// </summary>
    public object FolderDelta(Account a, string clientId, string deviceId, int sourceId, int folderId, string cursor)
    {
        lock (_lock)
        {
            Folder f = FindFolder(FindSource(a, clientId, deviceId, sourceId), folderId);
            long since = cursor == null ? 0 : ParseCursor(cursor, 'p');
            var entries = _photos.Values.Where(p => p.FolderId == f.Id && p.Seq > since)
                .Select(p => (p.Seq, Id: p.Id, Photo: p)).ToList();
            if (cursor != null)
                entries.AddRange(_photoTombs.Where(t => t.Parent == f.Id && t.Seq > since).Select(t => (t.Seq, t.Id, Photo: (Photo)null)));
            entries.Sort((x, y) => x.Seq.CompareTo(y.Seq));
            bool hasMore = entries.Count > _opt.DeltaPageSize;
            var page = entries.Take(_opt.DeltaPageSize).ToList();
            long next = hasMore ? page[^1].Seq : _seq;
            return new
            {
                cursor = "p" + next.ToString(CultureInfo.InvariantCulture), source_folder = FolderJson(f),
                delta_entries = page.Select(e => new { photo_id = e.Id, photo = e.Photo == null ? null : PhotoJson(e.Photo) }).ToList(),
                has_more = hasMore,
            };
        }
    }

    /// <summary>Y19: photo_ids = "1,2,3"; ids that are not photos of this folder are skipped.</summary>
    public object BulkDeletePhotos(Account a, string clientId, string deviceId, int sourceId, int folderId, string photoIds)
    {
        if (string.IsNullOrWhiteSpace(photoIds)) throw ApiError.BadRequest("photo_ids is required");
        var ids = new List<int>();
        foreach (string part in photoIds.Split(',', StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                throw ApiError.BadRequest("photo_ids must be a comma-separated list of ids: " + photoIds);
            ids.Add(id);
        }
        lock (_lock)
        {
            Folder f = FindFolder(FindSource(a, clientId, deviceId, sourceId), folderId);
            var deleted = new List<int>();
            foreach (int id in ids.Distinct())
            {
                if (!_photos.TryGetValue(id, out Photo p) || p.FolderId != f.Id) continue;
                _photos.Remove(id);
                f.PhotoCount--;
                _photoTombs.Add(new Tombstone(id, f.Id, ++_seq));
                deleted.Add(id);
            }
            return new { deleted_photo_ids = deleted };
        }
    }

    // ---------------------------------------------------------------- pixnails

    private static object PixnailJson(Pixnail p) => new
    {
        id = p.Id, date_taken = p.DateTaken, file_name = p.FileName, digest = p.Digest, owner_id = p.OwnerId,
        origin = new
        {
            imported_at = p.ImportedAt, import_client_type = p.ImportClientType, import_client_name = p.ImportClientName,
            import_source_type = p.ImportSourceType, import_source_name = p.ImportSourceName, import_source_path = p.ImportSourcePath,
            original_file_size = p.OriginalFileSize, original_file_property = p.OriginalFileProperty,
            original_image_width = p.Width, original_image_height = p.Height,
        },
        exif = new
        {
            iso_sensitivity = p.IsoSensitivity, exposure_time = p.ExposureTime, f_number = p.FNumber, flash = p.Flash,
            auto_white_balance = p.AutoWhiteBalance, exposure_bias_value = p.ExposureBiasValue, camera_maker_name = p.CameraMakerName,
            camera_model = p.CameraModel, focal_length = p.FocalLength,
        },
    };

    private static T? Parse<T>(Func<string, string> form, string name) where T : struct, IParsable<T>
    {
        string v = form(name);
        if (v == null) return null;
        if (T.TryParse(v, CultureInfo.InvariantCulture, out T result)) return result;
        throw ApiError.BadRequest($"{name} is not a valid value: {v}");
    }

    /// <summary>
    /// P3: stores the JPEG bytes (multipart part "representation") and the metadata fields. 400/40000 when the part is not
    /// a JPEG or a number field does not parse. A digest already uploaded by the same account gives back that pixnail.
    /// </summary>
    public object CreatePixnail(Account a, Func<string, string> form, byte[] jpeg)
    {
        if (jpeg == null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF)
            throw ApiError.BadRequest("representation must be a JPEG image");
        bool? awb = null;
        string awbText = form("exif_auto_white_balance");
        if (awbText != null)
            awb = awbText == "true" ? true : awbText == "false" ? false : throw ApiError.BadRequest("exif_auto_white_balance must be true or false");
        var p = new Pixnail
        {
            OwnerId = a.Id, Digest = form("digest"), FileName = form("file_name"), DateTaken = form("date_taken"),
            ImportClientType = form("import_client_type"), ImportClientName = form("import_client_name"),
            ImportSourceType = form("import_source_type"), ImportSourceName = form("import_source_name"),
            ImportSourcePath = form("import_source_path"), OriginalFileSize = Parse<long>(form, "original_file_size"),
            OriginalFileProperty = form("original_file_property"), Width = Parse<int>(form, "original_image_width"),
            Height = Parse<int>(form, "original_image_height"), IsoSensitivity = Parse<int>(form, "exif_iso_sensitivity"),
            ExposureTime = form("exif_exposure_time"), FNumber = Parse<double>(form, "exif_f_number"), Flash = Parse<int>(form, "exif_flash"),
            AutoWhiteBalance = awb, ExposureBiasValue = form("exif_exposure_bias_value"), CameraMakerName = form("exif_camera_maker_name"),
            CameraModel = form("exif_camera_model"), FocalLength = form("exif_focal_length"), Jpeg = jpeg,
        };
        lock (_lock)
        {
            if (p.Digest != null)
            {
                Pixnail same = _pixnails.Values.FirstOrDefault(x => x.OwnerId == a.Id && x.Digest == p.Digest);
                if (same != null) return PixnailJson(same);
            }
            p.Id = Guid.NewGuid().ToString();
            p.ImportedAt = Format(UtcNow());
            _pixnails[p.Id] = p;
            return PixnailJson(p);
        }
    }

    /// <summary>P2: pixnail_ids = "id,id,…"; the account's pixnails among them, in request order; unknown ids are left out.</summary>
    public object BulkGetPixnails(Account a, string pixnailIds)
    {
        if (string.IsNullOrWhiteSpace(pixnailIds)) throw ApiError.BadRequest("pixnail_ids is required");
        var ids = pixnailIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
        if (ids.Count > MaxBulkGet) throw new ApiError(400, "40004", $"at most {MaxBulkGet} pixnail ids per request");
        lock (_lock)
        {
            return ids.Select(id => _pixnails.GetValueOrDefault(id)).Where(p => p != null && p.OwnerId == a.Id).Select(PixnailJson).ToList();
        }
    }
}
