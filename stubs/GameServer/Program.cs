// Stand-in for the game's server: HTTP routes and the /ws relay on Kestrel, bound where --urls says.
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TankTyrant.Meta;
using TankTyrant.Server;

var app = WebApplication.CreateBuilder(args).Build();
var state = new State(app.Configuration);
state.Relay = new Relay(state);
state.Streamers = new Streamers(state);
app.UseWebSockets();
Accounts.Map(app, state);
Social.Map(app, state);
Play.Map(app, state);
state.Streamers.Map(app);
state.Relay.Map(app);

// What an operator does by hand on the real server: schedule maintenance, leave a pilot a notice,
// and read what came in.
app.On(state, "POST", "/admin/maintenance", c =>
{
    long at = c.Body.L("startsAt");
    int minutes = c.Body.I("minutes");
    string refusal = at > 0 ? Maintenance.Refusal(at, minutes, State.Unix(DateTime.UtcNow)) : null;
    if (refusal != null) return Api.No(refusal);
    state.MaintenanceAt = at;
    state.MaintenanceMinutes = at > 0 ? minutes : 0;
    state.Relay.Maintenance();
    return Api.Ok();
}, open: true);
app.On(state, "POST", "/admin/warning", c =>
{
    var p = state.Find(c.Body.S("playerId"));
    if (p == null) return Api.No("player_unknown", 404);
    p.Warning = c.Body.S("warning");
    return Api.Ok();
}, open: true);
app.On(state, "GET", "/admin/{what}", c => c.Route("what") switch
{
    "errors" => Api.Ok(state.Errors),
    "reports" => Api.Ok(state.Reports),
    "feedback" => Api.Ok(state.Feedback),
    _ => Api.No("unknown", 404),
}, open: true);

state.Relay.Start(app.Lifetime.ApplicationStopping);
app.Run();

namespace TankTyrant.Server
{
    /// <summary>The request a route handler sees: the caller (null for a guest), its device key, the body.</summary>
    sealed record Call(HttpContext Http, Player Me, Device Device, JsonObject Body)
    {
        public string Route(string key) => Http.GetRouteValue(key)?.ToString();
        public string Query(string key) => Http.Request.Query[key].ToString();
    }

    static class Api
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static IResult Ok(object answer = null) => Results.Json(answer ?? new { }, Json);

        /// <summary>A refusal as the client reads it: <c>{"error":"key"}</c>.</summary>
        public static IResult No(string key, int status = 400) => Results.Json(new { error = key }, Json, statusCode: status);

        /// <summary>
        /// Maps a route whose handler runs under the state's lock. A route that is not open refuses
        /// a guest with 401; a bad credential or a replaced session is refused on every route.
        /// </summary>
        public static void On(this WebApplication app, State s, string method, string path, Func<Call, IResult> handler, bool open = false)
        {
            app.MapMethods(path, new[] { method }, async (HttpContext http) =>
            {
                string text;
                using (var reader = new StreamReader(http.Request.Body)) text = await reader.ReadToEndAsync();
                var body = J.Parse(text) ?? new JsonObject();
                lock (s.Gate)
                {
                    var me = s.Auth(http, path == "/api/session/claim", out var device, out var refusal);
                    if (refusal != null) return refusal;
                    if (me == null && !open) return No("unauthorized", 401);
                    return handler(new Call(http, me, device, body));
                }
            });
        }
    }
}
