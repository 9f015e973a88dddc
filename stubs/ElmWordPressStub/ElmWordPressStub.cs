// Stand-in for the ELM WordPress site (the WooCommerce plugin's REST routes under /wp-json/fec/v1),
// an outside server that does not exist here. It serves the two routes ElmChannelCache calls:
// GET /wp-json/fec/v1/order-statuses and POST /wp-json/fec/v1/orders/{id}/status, both guarded by
// the X-FEC-Callback-Token header. It holds the statuses and orders it is given and changes an
// order's status on request. Listens on loopback; compiled by the test project.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Stubs;

public sealed class ElmWordPressStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _callbackToken;

    /// <summary>Order statuses in the site's order: key → label.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Statuses { get; }

    /// <summary>WooCommerce orders: order id → status key.</summary>
    public ConcurrentDictionary<long, string> Orders { get; } = new();

    public string SiteUrl { get; }

    private ElmWordPressStub(WebApplication app, string siteUrl, string callbackToken, IReadOnlyList<KeyValuePair<string, string>> statuses)
    {
        _app = app;
        SiteUrl = siteUrl;
        _callbackToken = callbackToken;
        Statuses = statuses;
    }

    public static async Task<ElmWordPressStub> StartAsync(int port, string callbackToken, params (string Key, string Label)[] statuses)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var stub = new ElmWordPressStub(app, $"http://127.0.0.1:{port}", callbackToken,
            statuses.Select(s => new KeyValuePair<string, string>(s.Key, s.Label)).ToList());

        app.MapGet("/wp-json/fec/v1/order-statuses", (HttpContext ctx) =>
            !stub.Authorized(ctx)
                ? Results.Json(new { code = "forbidden" }, statusCode: StatusCodes.Status403Forbidden)
                : Results.Json(new { statuses = stub.Statuses.Select(s => new { key = s.Key, label = s.Value }) }));

        app.MapPost("/wp-json/fec/v1/orders/{id:long}/status", async (HttpContext ctx, long id) =>
        {
            if (!stub.Authorized(ctx))
                return Results.Json(new { code = "forbidden" }, statusCode: StatusCodes.Status403Forbidden);
            if (!stub.Orders.ContainsKey(id))
                return Results.Json(new { code = "not_found" }, statusCode: StatusCodes.Status404NotFound);
            var body = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            var status = (body.Value<string>("status") ?? "").Trim();
            // "default" leaves the choice to the site: its first status.
            if (status == "default" && stub.Statuses.Count > 0)
                status = stub.Statuses[0].Key;
            var match = stub.Statuses.FirstOrDefault(s => s.Key == status);
            if (match.Key == null)
                return Results.Json(new { code = "invalid_status" }, statusCode: StatusCodes.Status400BadRequest);
            stub.Orders[id] = match.Key;
            return Results.Json(new { status = match.Key, status_label = match.Value });
        });

        await app.StartAsync();
        return stub;
    }

    private bool Authorized(HttpContext ctx) =>
        string.Equals(ctx.Request.Headers["X-FEC-Callback-Token"].ToString(), _callbackToken, StringComparison.Ordinal);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
