// Stands in for the back office's own screens, so a test or an operator can act as the back
// office: see what the stand-in holds, offer a site to a customer, mark a site for deletion (or any
// status), withdraw it, link a temporary site to an account, make photo posts fail and slow the
// next identity check down. Not called by the app.
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dorvefen.server
{
    public static class Admin
    {
        public static void Map(WebApplication app, Store store)
        {
            // [sites offered, temporary sites posted, photo ids, attachment ids]
            app.MapGet("admin/state", () => Results.Json(store.Dump()));
            // Body: {"CustomerId": 101, "SyncSiteStatus": 0, "Site": { SiteModel }}; answers the sync id.
            app.MapPost("admin/synchrosites", async (HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                return Results.Json(store.AddSyncSite((int)body["CustomerId"], (int?)body["SyncSiteStatus"] ?? 0, body["Site"].ToJsonString()));
            });
            app.MapPut("admin/synchrosites/{id:int}/status/{status:int}", (int id, int status) => store.SetStatus(id, null, status) ? Results.Ok() : Results.NotFound());
            app.MapDelete("admin/synchrosites/{id:int}", (int id) => store.RemoveSyncSite(id) ? Results.Ok() : Results.NotFound());
            // The next {count} photo posts fail with a server error.
            app.MapPut("admin/photos/fail/{count:int}", (int count) => store.PhotoPostsToFail = count);
            // Makes the next identity check answer after this many milliseconds (0: at once).
            app.MapPut("admin/delay/{ms:int}", (int ms) => store.IdentityCheckDelay = ms);
            app.MapPost("admin/temporarysites/{code}/link", (string code) =>
            {
                int? id = store.Link(code);
                return id == null ? Results.NotFound() : Results.Json(id.Value);
            });
        }
    }
}
