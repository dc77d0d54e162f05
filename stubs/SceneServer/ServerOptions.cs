// Stand-in for the program's server (stubs/SceneServer): command-line options and the API error type.
// It is not the real service; it only does what the desktop client's own code sends and reads.
using System.Globalization;
using System.Net;

namespace SceneServer;

/// <summary>An API error answered as {"code":"…","message":"…","detail":{…}} with the given HTTP status.</summary>
public sealed class ApiError : Exception
{
    public ApiError(int status, string code, string message, object detail = null) : base(message)
    {
        Status = status;
        Code = code;
        Detail = detail;
    }

    public int Status { get; }
    public string Code { get; }
    public object Detail { get; }

    public static ApiError BadRequest(string message) => new(400, "40000", message);
    public static ApiError Unauthorized(string message) => new(401, "40100", message);
    public static ApiError Forbidden(string code, string message, object detail = null) => new(403, code, message, detail);
    public static ApiError NotFound(string message) => new(404, "40400", message);
}

/// <summary>
/// Options: --urls URL[;URL] (loopback only, default http://127.0.0.1:5080), --account e-mail:password (repeatable;
/// default user@example.com:password when none is given), --photo-limit N (default -1 = no quota).
/// Each option also takes the --name=value form.
/// </summary>
public sealed class ServerOptions
{
    public List<string> Urls { get; } = new();
    public List<KeyValuePair<string, string>> Accounts { get; } = new();
    public int PhotoLimit { get; set; } = -1;
    public int DeltaPageSize { get; } = 100;
    public int BulkLimit { get; } = 100;
    public TimeSpan AccessTokenLifetime { get; } = TimeSpan.FromHours(1);
    public TimeSpan DeviceTokenLifetime { get; } = TimeSpan.FromMinutes(10);

    public static ServerOptions Parse(string[] args)
    {
        var o = new ServerOptions();
        args ??= Array.Empty<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i], value;
            int eq = name.IndexOf('=');
            if (name.StartsWith("--", StringComparison.Ordinal) && eq > 0)
            {
                value = name[(eq + 1)..];
                name = name[..eq];
            }
            else if (i + 1 < args.Length)
            {
                value = args[++i];
            }
            else
            {
                throw new ArgumentException("missing value for " + name);
            }

            switch (name)
            {
                case "--urls":
                    o.Urls.AddRange(value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    break;
                case "--account":
                    int colon = value.IndexOf(':');
                    if (colon <= 0) throw new ArgumentException("--account wants e-mail:password, got " + value);
                    o.Accounts.Add(new(value[..colon], value[(colon + 1)..]));
                    break;
                case "--photo-limit": o.PhotoLimit = Int(name, value, -1); break;
                default: throw new ArgumentException("unknown option " + name);
            }
        }

        if (o.Urls.Count == 0) o.Urls.Add("http://127.0.0.1:5080");
        foreach (string url in o.Urls) CheckLoopback(url);
        if (o.Accounts.Count == 0) o.Accounts.Add(new("user@example.com", "password"));
        return o;
    }

    private static int Int(string name, string value, int min)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < min)
            throw new ArgumentException($"{name} wants an integer >= {min}, got {value}");
        return n;
    }

    /// <summary>The stand-in listens on loopback addresses only.</summary>
    private static void CheckLoopback(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            throw new ArgumentException("not an http URL: " + url);
        string host = uri.Host.Trim('[', ']');
        bool loopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host, out IPAddress ip) && IPAddress.IsLoopback(ip));
        if (!loopback) throw new ArgumentException("the stand-in server listens on loopback only, not " + url);
    }
}
