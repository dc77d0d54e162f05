// Stand-in for the program's server (stubs/SceneServer): the ASP.NET Core minimal-API host and the routes under /rest/1.
// It is not the real service. Start: dotnet run --project stubs/SceneServer -- --urls http://127.0.0.1:5080
//   [--account e-mail:password]... [--photo-limit N]; the client's setting is server=http://127.0.0.1:5080/rest/1.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SceneServer;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        WebApplication app;
        try
        {
            app = SceneServerApp.Build(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine("SceneServer (stand-in server): " + e.Message);
            return 2;
        }
        await app.RunAsync();
        return 0;
    }
}

/// <summary>Builds the stand-in server; tests call Build(args), then StartAsync(), then BaseUrl(app).</summary>
public static class SceneServerApp
{
    public const string BasePath = "/rest/1";
    private const string JsonType = "application/json; charset=utf-8";

    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The app, ready for StartAsync() or RunAsync(). Args as on the command line (see ServerOptions).</summary>
    public static WebApplication Build(string[] args)
    {
        ServerOptions options = ServerOptions.Parse(args);
        var state = new ServerState(options);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.WebHost.UseUrls(options.Urls.ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.AddSingleton(state);

        WebApplication app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next(ctx);
            }
            catch (ApiError e)
            {
                await WriteError(ctx, e.Status, e.Code, e.Message, e.Detail);
            }
            catch (Exception e) when (!ctx.Response.HasStarted && (e is BadHttpRequestException || e is InvalidDataException || e is IOException))
            {
                await WriteError(ctx, 400, "40000", "bad request: " + e.Message, null);
            }
            catch (Exception e) when (!ctx.Response.HasStarted)
            {
                app.Logger.LogError(e, "stand-in server failed on {Path}", ctx.Request.Path);
                await WriteError(ctx, 500, "50000", "internal error: " + e.Message, null);
            }
        });
        // Unknown paths and wrong methods also answer with a JSON error body (404 -> 40400, 405 -> 40500).
        app.UseStatusCodePages(sc => WriteError(sc.HttpContext, sc.HttpContext.Response.StatusCode,
            (sc.HttpContext.Response.StatusCode * 100).ToString(), "no such endpoint: " + sc.HttpContext.Request.Method + " " + sc.HttpContext.Request.Path, null));

        MapRoutes(app.MapGroup(BasePath), state);
        return app;
    }

    /// <summary>The state of a built app (for tests in the same process).</summary>
    public static ServerState State(WebApplication app) => app.Services.GetRequiredService<ServerState>();

    /// <summary>The client's server setting for a started app, e.g. http://127.0.0.1:5080/rest/1 (the real port when 0 was asked).</summary>
    public static string BaseUrl(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        string first = addresses?.FirstOrDefault() ?? app.Urls.First();
        return first.TrimEnd('/') + BasePath;
    }

    private static Task WriteError(HttpContext ctx, int status, string code, string message, object detail)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = JsonType;
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(new { code, message, detail = detail ?? new { } }, Json));
    }

    private static IResult Ok(object value) => Results.Json(value, Json, JsonType, 200);

    private static async Task<Func<string, string>> Form(HttpRequest request)
    {
        IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        return name => form.TryGetValue(name, out var values) && values.Count > 0 ? values[0] : null;
    }

    private static string DeviceId(HttpContext c) => c.Request.Headers["X-SCENE-UNIQUE-DEVICE-ID"].FirstOrDefault();

    private static void MapRoutes(RouteGroupBuilder api, ServerState st)
    {
        Account Auth(HttpContext c) => st.Authenticate(c.Request.Headers.Authorization.FirstOrDefault());

        // ---- account: A1-A4, A8 (+ the approval URL it hands out), A9
        api.MapGet("/account/setting", (HttpContext c) => Ok(st.AccountSetting(Auth(c))));
        api.MapPost("/account/authorize", async (HttpContext c) =>
        {
            var f = await Form(c.Request);
            return f("grant_type") switch
            {
                "password" => Ok(st.PasswordGrant(f("username"), f("password"))),
                "refresh_token" => Ok(st.RefreshGrant(f("refresh_token"))),
                "device_auth_token_secret" => Ok(st.DeviceSecretGrant(f("device_auth_token_secret"))),
                var other => throw ApiError.BadRequest("unsupported grant_type: " + other),
            };
        });
        api.MapPost("/account/device_auth/token", async (HttpContext c) =>
        {
            var f = await Form(c.Request);
            string urlBase = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}{BasePath}/account/device_auth/approve/";
            return Ok(st.CreateDeviceToken(f("token_type"), f("client_type"), f("hardware_model"), f("name"), urlBase));
        });
        // Opening the QR code's URL stands in for the user approving the sign-in on another device.
        api.MapGet("/account/device_auth/approve/{code}", (HttpContext c, string code) =>
            Ok(st.ApproveDeviceToken(code, c.Request.Query["account"].FirstOrDefault())));
        api.MapGet("/account/invitation", (HttpContext c) => Ok(st.Invitation(Auth(c))));

        // ---- clients: Y1, Y2, Y4
        api.MapPost("/clients", async (HttpContext c) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.RegisterClient(a, DeviceId(c), f("type"), f("hardware_model"), f("name")));
        });
        api.MapGet("/clients/{cid}", (HttpContext c, string cid) => Ok(st.GetClient(Auth(c), cid, DeviceId(c))));
        api.MapDelete("/clients/{cid}", (HttpContext c, string cid) => Ok(st.DeleteClient(Auth(c), cid, DeviceId(c))));

        // ---- import sources: Y5-Y10
        const string src = "/clients/{cid}/import_sources";
        api.MapPost(src, async (HttpContext c, string cid) =>
        {
            var a = Auth(c);
            return Ok(st.AddSource(a, cid, DeviceId(c), await Form(c.Request)));
        });
        api.MapGet(src, (HttpContext c, string cid) => Ok(st.ListSources(Auth(c), cid, DeviceId(c))));
        api.MapGet(src + "/{sid:int}", (HttpContext c, string cid, int sid) => Ok(st.GetSource(Auth(c), cid, DeviceId(c), sid)));
        api.MapGet(src + "/{sid:int}/delta", (HttpContext c, string cid, int sid) =>
            Ok(st.SourceDelta(Auth(c), cid, DeviceId(c), sid, c.Request.Query["cursor"].FirstOrDefault())));
        api.MapPut(src + "/{sid:int}", async (HttpContext c, string cid, int sid) =>
        {
            var a = Auth(c);
            return Ok(st.UpdateSource(a, cid, DeviceId(c), sid, await Form(c.Request)));
        });
        api.MapDelete(src + "/{sid:int}", (HttpContext c, string cid, int sid) => Ok(st.DeleteSource(Auth(c), cid, DeviceId(c), sid)));

        // ---- folders: Y11-Y16; photos: Y17, Y19
        const string fld = src + "/{sid:int}/folders/{fid:int}";
        api.MapPost(fld + "/mkdir", async (HttpContext c, string cid, int sid, int fid) =>
        {
            var a = Auth(c);
            return Ok(st.Mkdir(a, cid, DeviceId(c), sid, fid, await Form(c.Request)));
        });
        api.MapPut(fld, async (HttpContext c, string cid, int sid, int fid) =>
        {
            var a = Auth(c);
            return Ok(st.UpdateFolder(a, cid, DeviceId(c), sid, fid, await Form(c.Request)));
        });
        api.MapGet(fld, (HttpContext c, string cid, int sid, int fid) => Ok(st.GetFolder(Auth(c), cid, DeviceId(c), sid, fid)));
        api.MapGet(fld + "/list", (HttpContext c, string cid, int sid, int fid) => Ok(st.ListFolders(Auth(c), cid, DeviceId(c), sid, fid)));
        api.MapDelete(fld, (HttpContext c, string cid, int sid, int fid) => Ok(st.DeleteFolder(Auth(c), cid, DeviceId(c), sid, fid)));
        api.MapGet(fld + "/delta", (HttpContext c, string cid, int sid, int fid) =>
            Ok(st.FolderDelta(Auth(c), cid, DeviceId(c), sid, fid, c.Request.Query["cursor"].FirstOrDefault())));
        api.MapPost(fld + "/photos", async (HttpContext c, string cid, int sid, int fid) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.AddPhotos(a, cid, DeviceId(c), sid, fid, f("pixnails")));
        });
        api.MapPost(fld + "/photos/bulk_delete", async (HttpContext c, string cid, int sid, int fid) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.BulkDeletePhotos(a, cid, DeviceId(c), sid, fid, f("photo_ids")));
        });

        // ---- pixnails: P2, P3
        api.MapPost("/pixnails/bulk_get", async (HttpContext c) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.BulkGetPixnails(a, f("pixnail_ids")));
        });
        api.MapPost("/pixnails", async (HttpContext c) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.CreatePixnail(a, f, await FileBytes(c.Request, "representation")));
        });

        // ---- internal: I1-I4
        api.MapPost("/internal/negotiate", async (HttpContext c) =>
        {
            Auth(c);
            var f = await Form(c.Request);
            string version = f("client_version") ?? c.Request.Headers["X-SCENE-CLIENT-VERSION"].FirstOrDefault();
            return Ok(new { latest_client_version = version, has_update = false, update_package_length = 0L });
        });
        api.MapGet("/internal/redirect_token", (HttpContext c) => Ok(st.RedirectToken(Auth(c))));
        // Licensee / activation-code registration is a licence check: no code passes it.
        api.MapPost("/internal/licensee", async (HttpContext c) =>
        {
            var f = await Form(c.Request);
            throw ApiError.Forbidden("40324", "licensee registration is not available: the reference token is not accepted"
                + (f("licensee_reference_token") == null ? " (none given)" : ""));
        });
        api.MapPost("/internal/dump", async (HttpContext c) =>
        {
            var a = Auth(c);
            var f = await Form(c.Request);
            return Ok(st.AddDump(a, f("file_name"), await FileBytes(c.Request, "file") ?? Array.Empty<byte>()));
        });
        api.MapPost("/internal/dump/noauth", async (HttpContext c) =>
        {
            var f = await Form(c.Request);
            return Ok(st.AddDump(null, f("file_name"), await FileBytes(c.Request, "file") ?? Array.Empty<byte>()));
        });
    }

    private static async Task<byte[]> FileBytes(HttpRequest request, string name)
    {
        if (!request.HasFormContentType) return null;
        IFormFile file = (await request.ReadFormAsync()).Files.GetFile(name);
        if (file == null) return null;
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return ms.ToArray();
    }
}
