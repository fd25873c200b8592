// Stand-in for Entra ID's token endpoint, Microsoft Graph and SharePoint's file download, for this project's tests and tries.
// One HTTPS process on 127.0.0.1:443; the service is chosen by the Host header. The tenant folder is
// $SPSTUB_TENANT, read afresh on every request. The CA certificate goes to the first argument, or to
// $SPSTUB_STATE/ca.crt (default /tmp/spstub/ca.crt).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;

// Serves loopback HTTPS with the certificate from Certs.Make, whose CA file is written before
// Kestrel is built, and dispatches each request by host to Entra, Graph or SharePoint; other hosts
// get 404. The token endpoint stores each issued token with its scope in the shared tokens
// dictionary, and TokenScope looks bearer tokens up there. Graph and SharePoint calls therefore
// succeed only with a token that this same process issued for a matching audience.
var state = Environment.GetEnvironmentVariable("SPSTUB_STATE") is { Length: > 0 } s ? s : "/tmp/spstub";
var caFile = args.Length > 0 ? args[0] : Path.Combine(state, "ca.crt");
var cert = Certs.Make(caFile);
Console.WriteLine($"CA certificate written to {caFile}");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
var app = builder.Build();

var tokens = new ConcurrentDictionary<string, string>(); // access token -> scope it was issued for
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const string Login = "https://login.microsoftonline.com";

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Host}{RawTarget(ctx)} -> {ctx.Response.StatusCode}");
});
app.Run(ctx =>
{
    var host = ctx.Request.Host.Host.ToLowerInvariant();
    if (host == "login.microsoftonline.com") return Entra(ctx);
    if (host == "graph.microsoft.com") return Graph(ctx);
    if (host.EndsWith(".sharepoint.com")) return SharePoint(ctx, host);
    ctx.Response.StatusCode = 404;
    return Task.CompletedTask;
});
app.Run();

static string RawTarget(HttpContext ctx) => ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
static string TenantDir() => Environment.GetEnvironmentVariable("SPSTUB_TENANT") ?? "";
static XElement? Directory_()
{
    var f = Path.Combine(TenantDir(), "directory.xml");
    return TenantDir() != "" && File.Exists(f) ? XDocument.Load(f).Root : null;
}
static string Attr(XElement? e, string name) => (string?)e?.Attribute(name) ?? "";

Task Json(HttpContext ctx, int status, object body)
{
    ctx.Response.StatusCode = status;
    return ctx.Response.WriteAsJsonAsync(body, json);
}

// ---- login.microsoftonline.com ----
Task AadError(HttpContext ctx, int status, string error, int code, string message)
{
    var trace = Guid.NewGuid().ToString();
    var corr = ctx.Request.Headers["client-request-id"].FirstOrDefault() ?? Guid.NewGuid().ToString();
    var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'");
    return Json(ctx, status, new
    {
        error,
        error_description = $"AADSTS{code}: {message} Trace ID: {trace} Correlation ID: {corr} Timestamp: {ts}",
        error_codes = new[] { code },
        timestamp = ts,
        trace_id = trace,
        correlation_id = corr,
        error_uri = $"{Login}/error?code={code}",
    });
}

async Task Entra(HttpContext ctx)
{
    var seg = ctx.Request.Path.Value!.Trim('/').Split('/');
    var dir = Directory_();
    var tenantId = Attr(dir, "TenantId");
    bool KnownTenant(string t) => t.Length > 0 && t.Equals(tenantId, StringComparison.OrdinalIgnoreCase);

    if (HttpMethods.IsGet(ctx.Request.Method) && seg.Length == 3 && seg[1] == "discovery" && seg[2] == "instance")
    {
        var t = Uri.TryCreate(ctx.Request.Query["authorization_endpoint"], UriKind.Absolute, out var ae)
            ? ae.AbsolutePath.Trim('/').Split('/')[0] : "common";
        await Json(ctx, 200, new Dictionary<string, object>
        {
            ["tenant_discovery_endpoint"] = $"{Login}/{t}/v2.0/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new[]
            {
                new { preferred_network = "login.microsoftonline.com", preferred_cache = "login.windows.net",
                      aliases = new[] { "login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net" } },
            },
        });
        return;
    }
    if (HttpMethods.IsGet(ctx.Request.Method) && seg.Length == 4 && seg[1] == "v2.0" && seg[2] == ".well-known" && seg[3] == "openid-configuration")
    {
        if (!KnownTenant(seg[0]) && seg[0] is not ("common" or "organizations"))
        {
            await AadError(ctx, 400, "invalid_tenant", 90002, $"Tenant '{seg[0]}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
            return;
        }
        var t = KnownTenant(seg[0]) ? tenantId : "{tenantid}";
        await Json(ctx, 200, new
        {
            token_endpoint = $"{Login}/{seg[0]}/oauth2/v2.0/token",
            token_endpoint_auth_methods_supported = new[] { "client_secret_post", "private_key_jwt", "client_secret_basic" },
            jwks_uri = $"{Login}/{seg[0]}/discovery/v2.0/keys",
            response_modes_supported = new[] { "query", "fragment", "form_post" },
            subject_types_supported = new[] { "pairwise" },
            id_token_signing_alg_values_supported = new[] { "RS256" },
            response_types_supported = new[] { "code", "id_token", "code id_token", "id_token token" },
            scopes_supported = new[] { "openid", "profile", "email", "offline_access" },
            issuer = $"{Login}/{t}/v2.0",
            request_uri_parameter_supported = false,
            userinfo_endpoint = "https://graph.microsoft.com/oidc/userinfo",
            authorization_endpoint = $"{Login}/{seg[0]}/oauth2/v2.0/authorize",
            device_authorization_endpoint = $"{Login}/{seg[0]}/oauth2/v2.0/devicecode",
            end_session_endpoint = $"{Login}/{seg[0]}/oauth2/v2.0/logout",
            tenant_region_scope = "AS",
            cloud_instance_name = "microsoftonline.com",
            cloud_graph_host_name = "graph.windows.net",
            msgraph_host = "graph.microsoft.com",
        });
        return;
    }
    if (!HttpMethods.IsPost(ctx.Request.Method) || seg.Length != 4 || seg[1] != "oauth2" || seg[2] != "v2.0" || seg[3] != "token")
    {
        ctx.Response.StatusCode = 404;
        return;
    }

    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
    string F(string k) => form[k].FirstOrDefault() ?? "";
    string Missing(string p) => $"The request body must contain the following parameter: '{p}'.";
    var clientId = F("client_id");
    var scope = F("scope");
    // Unlike Entra ID, which also accepts a client_secret for client credentials, this stub
    // refuses any request without a jwt-bearer client_assertion (error 7000218). It never checks
    // the assertion's signature or claims.
    if (!KnownTenant(seg[0]))
        await AadError(ctx, 400, "invalid_request", 90002, $"Tenant '{seg[0]}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
    else if (F("grant_type") == "")
        await AadError(ctx, 400, "invalid_request", 900144, Missing("grant_type"));
    else if (F("grant_type") != "client_credentials")
        await AadError(ctx, 400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type.");
    else if (clientId == "")
        await AadError(ctx, 400, "invalid_request", 900144, Missing("client_id"));
    else if (!clientId.Equals(Attr(dir, "ClientId"), StringComparison.OrdinalIgnoreCase))
        await AadError(ctx, 400, "unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory '{tenantId}'. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You may have sent your authentication request to the wrong tenant.");
    else if (F("client_assertion") == "" || F("client_assertion_type") != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer")
        await AadError(ctx, 401, "invalid_client", 7000218, "The request body must contain the following parameter: 'client_assertion' or 'client_secret'.");
    else if (scope == "")
        await AadError(ctx, 400, "invalid_request", 900144, Missing("scope"));
    else if (!scope.EndsWith("/.default"))
        await AadError(ctx, 400, "invalid_scope", 1002012, $"The provided value for scope {scope} is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI).");
    else
    {
        // Unlike Entra ID's signed JWTs, these tokens are opaque random strings. No entry is ever
        // removed from tokens, so a token stays valid for the life of the process, whatever
        // expires_in says.
        var token = "spstub." + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[token] = scope;
        await Json(ctx, 200, new { token_type = "Bearer", expires_in = 3599, ext_expires_in = 3599, access_token = token });
    }
}

// The scope the bearer token was issued for, or null when it carries none that this server issued.
string? TokenScope(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.TryGetValue(h[7..].Trim(), out var sc) ? sc : null;
}

// ---- graph.microsoft.com ----
Task GraphError(HttpContext ctx, int status, string code, string message) => Json(ctx, status, new
{
    error = new { code, message, innerError = new Dictionary<string, string> { ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"), ["request-id"] = Guid.NewGuid().ToString(), ["client-request-id"] = Guid.NewGuid().ToString() } },
});

Task Graph(HttpContext ctx)
{
    var scope = TokenScope(ctx);
    if (scope == null)
        return GraphError(ctx, 401, "InvalidAuthenticationToken", ctx.Request.Headers.Authorization.Count == 0 ? "Access token is empty." : "IDX14100: JWT is not well formed.");
    if (!scope.StartsWith("https://graph.microsoft.com/", StringComparison.OrdinalIgnoreCase))
        return GraphError(ctx, 401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.");
    // Only GET /v1.0/groups is served here, while Microsoft Graph serves many resources; every
    // other path or method gets 400.
    if (!HttpMethods.IsGet(ctx.Request.Method) || !ctx.Request.Path.Value!.TrimEnd('/').Equals("/v1.0/groups", StringComparison.OrdinalIgnoreCase))
        return GraphError(ctx, 400, "BadRequest", $"Resource not found for the segment '{ctx.Request.Path.Value!.Trim('/').Split('/').Last()}'.");

    var topArg = ctx.Request.Query["$top"].FirstOrDefault();
    int top = 100, skip = 0;
    if (topArg != null && (!int.TryParse(topArg, out top) || top < 1 || top > 999))
        return GraphError(ctx, 400, "Request_UnsupportedQuery", $"Invalid page size specified: '{topArg}'. Must be between 1 and 999 inclusive.");
    // The skip token is a plain integer offset here, while Graph's nextLink carries an opaque
    // token. A non-number gives 0, and other query options such as $select are ignored.
    int.TryParse(ctx.Request.Query["$skiptoken"].FirstOrDefault(), out skip);
    var groups = Directory_()?.Elements("Group").ToList() ?? new();
    var body = new Dictionary<string, object>
    {
        ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#groups",
        ["value"] = groups.Skip(Math.Max(skip, 0)).Take(top)
            .Select(g => new { id = Attr(g, "id"), displayName = Attr(g, "displayName"), mail = (string?)g.Attribute("mail") }).ToList(),
    };
    if (skip + top < groups.Count)
        body["@odata.nextLink"] = $"https://graph.microsoft.com/v1.0/groups?$top={top}&$skiptoken={skip + top}";
    return Json(ctx, 200, body);
}

// ---- *.sharepoint.com ----
Task SpError(HttpContext ctx, int status, string code, string message) =>
    Json(ctx, status, new Dictionary<string, object> { ["odata.error"] = new { code, message = new { lang = "en-US", value = message } } });

async Task SharePoint(HttpContext ctx, string host)
{
    var scope = TokenScope(ctx);
    if (scope == null || !Uri.TryCreate(scope, UriKind.Absolute, out var aud) || !aud.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
    {
        ctx.Response.Headers.WWWAuthenticate = $"Bearer realm=\"{Attr(Directory_(), "TenantId")}\",client_id=\"00000003-0000-0ff1-ce00-000000000000\"";
        await Json(ctx, 401, new { error = "invalid_request", error_description = "Invalid issuer or signature." });
        return;
    }
    // Match on the raw target: ASP.NET's routing would trip over "(", ")" and "$value".
    var raw = RawTarget(ctx);
    var q = raw.IndexOf('?');
    var path = Uri.UnescapeDataString(q < 0 ? raw : raw[..q]);
    // Only this one SharePoint REST call, downloading a file's content, is served; every other
    // request gets 404.
    if (!HttpMethods.IsGet(ctx.Request.Method) ||
        !Regex.IsMatch(path, @"^(/.*)?/_api/web/GetFileByServerRelativePath\(DecodedUrl=@p\)/\$value$", RegexOptions.IgnoreCase))
    {
        await SpError(ctx, 404, "-1, Microsoft.SharePoint.Client.ResourceNotFoundException", "Cannot find resource for the request.");
        return;
    }
    var p = (q < 0 ? "" : raw[(q + 1)..]).Split('&')
        .Select(kv => kv.Split('=', 2)).Where(kv => Uri.UnescapeDataString(kv[0]) == "@p")
        .Select(kv => Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : "")).FirstOrDefault();
    if (p == null || p.Length < 2 || p[0] != '\'' || p[^1] != '\'')
    {
        await SpError(ctx, 400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "The expression \"web/GetFileByServerRelativePath(DecodedUrl=@p)\" is not valid.");
        return;
    }
    var rel = p[1..^1].Replace("''", "'");
    var tenant = Path.GetFullPath(TenantDir() is { Length: > 0 } t ? t : "/nonexistent");
    var hostDir = Path.GetFullPath(Path.Combine(tenant, host));
    var file = Path.GetFullPath(Path.Combine(hostDir, rel.TrimStart('/')));
    if (!hostDir.StartsWith(tenant.TrimEnd('/') + "/") || !file.StartsWith(hostDir + "/")
        || Path.GetFileName(file) == "_web.xml" || !File.Exists(file))
    {
        await SpError(ctx, 404, "-2130575338, Microsoft.SharePoint.SPException", $"The file {rel} does not exist.");
        return;
    }
    ctx.Response.ContentType = "application/octet-stream";
    ctx.Response.ContentLength = new FileInfo(file).Length;
    await ctx.Response.SendFileAsync(file);
}
