// Stands in for the web API (https://diagnostics.example/): identity check and profiles, the user,
// web-app settings, texts, site synchronisation, sites, photos, attachments, media files and the
// downloads of catalogue, expertise and physical quantities. Calls other than api/Identity need
// "Authorization: BASIC {IDMSId}:{Id}" (raw, not Base64) naming a known user and profile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dorvefen.server
{
    public class WebApi
    {
        private readonly ServerData data;
        private readonly Store store;

        private WebApi(ServerData data, Store store)
        {
            this.data = data;
            this.store = store;
        }

        public static void Map(WebApplication app, ServerData data, Store store)
        {
            var api = new WebApi(data, store);
            app.MapGet("api/Identity", async () =>
            {
                int delay = store.IdentityCheckDelay;
                store.IdentityCheckDelay = 0;
                await Task.Delay(delay);
                return Results.Json("Hello");
            });
            app.MapPost("api/Identity", api.Login);
            app.MapPut("api/Identity", api.Bind);
            app.MapGet("api/Users", (HttpRequest request) => api.ForCaller(request, (user, profile) => Results.Json(new
            {
                Id = profile.CustomerId,
                user.Email,
                user.FirstName,
                user.LastName,
                profile.CountryId,
                profile.UserCulture,
                profile.Cultures,
                profile.Rights,
                profile.UnlockMobileSupportMode,
                profile.AuditTypes
            })));
            app.MapGet("api/Settings", (HttpRequest request) => api.ForCaller(request, (user, profile) => api.DataFile("settings.json", "application/json")));
            // The app joins culture and path with a backslash; it may come as "Textes/en" or "Textes\en".
            app.MapGet("api/Textes/{culture}", (HttpRequest request, string culture) => api.ForCaller(request, (user, profile) => Results.Json(data.Texts(culture))));
            app.MapGet("api/{name}", (HttpRequest request, string name) => name.StartsWith("Textes\\", StringComparison.OrdinalIgnoreCase)
                ? api.ForCaller(request, (user, profile) => Results.Json(data.Texts(name.Substring("Textes\\".Length))))
                : Results.NotFound());
            app.MapGet("api/SynchroSites", (HttpRequest request) => api.ForCaller(request, (user, profile) =>
                Results.Json(store.SitesOf(profile.CustomerId).Select(s => new { s.Id, s.SiteName, s.SyncSiteStatus }))));
            app.MapPut("api/SynchroSites/{id:int}", api.SetSyncStatus);
            app.MapPost("api/TemporarySites", api.TemporarySitesNotLinked);
            app.MapGet("api/Sites/{id:int}", (HttpRequest request, int id) => api.ForCaller(request, (user, profile) =>
            {
                var site = store.GetSite(id, profile.CustomerId);
                return site == null ? Results.NotFound() : Results.Text(site.Site, "application/json");
            }));
            app.MapPost("api/Sites", api.PostSite);
            app.MapPut("api/Sites/{id:int}", api.PutSite);
            app.MapPost("api/Photos", (HttpRequest request) => api.PostFile(request, true));
            app.MapGet("api/Photos/{id:int}", (HttpRequest request, int id) => api.GetFile(request, true, id));
            app.MapDelete("api/Photos/{id:int}", (HttpRequest request, int id) => api.ForCaller(request, (user, profile) =>
                store.DeleteFile(true, id) ? Results.Ok() : Results.NotFound()));
            app.MapPost("api/Attachements", (HttpRequest request) => api.PostFile(request, false));
            app.MapGet("api/Attachements/{id:int}", (HttpRequest request, int id) => api.GetFile(request, false, id));
            app.MapGet("api/Medias", (HttpRequest request, string fileName) => api.ForCaller(request, (user, profile) =>
            {
                byte[] media = data.Media(fileName);
                return media == null ? Results.NotFound() : Results.Bytes(media, "application/octet-stream");
            }));
            app.MapGet("api/Catalog", (HttpRequest request) => api.ForCaller(request, (user, profile) => Results.Bytes(data.CatalogZip(), "application/zip")));
            app.MapGet("api/Expertise", (HttpRequest request) => api.ForCaller(request, (user, profile) => Results.Bytes(data.ExpertiseZip(), "application/zip")));
            app.MapGet("api/PhysicalQuantity", (HttpRequest request) => api.ForCaller(request, (user, profile) => api.DataFile("physicalQuantities.json", "application/json")));
        }

        /// <summary>
        /// The profiles of the account whose IDMS id is the posted UserName. An unknown or not yet
        /// bound id gives LoginStatus Unknown, a disabled account Disabled, both without profiles.
        /// </summary>
        private async Task<IResult> Login(HttpRequest request)
        {
            JsonNode body = await ReadJson(request);
            string userName = (string)body?["UserName"];
            var user = data.Users.FirstOrDefault(u => u.IdmsId == userName);
            string status = user == null || !store.IsBound(user) ? "Unknown" : user.Disabled ? "Disabled" : "Ok";
            var profiles = status == "Ok" ? user.Profiles : new List<Profile>();
            return Results.Json(new
            {
                LoginStatus = data.Code("LoginStatus", status),
                Profils = profiles.Select(p => new { p.CustomerId, RokeKey = p.RoleKey, p.CountryName }),
                DeleteMobileData = status == "Ok" && user.DeleteMobileData
            });
        }

        /// <summary>
        /// Binds the IDMS id of the account signed in with the posted access token (a JSON string).
        /// </summary>
        private async Task<IResult> Bind(HttpRequest request)
        {
            JsonNode body = await ReadJson(request);
            string token = body is JsonValue value && value.TryGetValue(out string text) ? text : null;
            var user = data.FindUser(store.LoginOfAccessToken(token));
            if (user == null)
            {
                return Results.Json("Unknown token", statusCode: StatusCodes.Status400BadRequest);
            }
            store.Bind(user);
            return Results.Json("OK");
        }

        private async Task<IResult> SetSyncStatus(HttpRequest request, int id)
        {
            JsonNode body = await ReadJson(request);
            return ForCaller(request, (user, profile) =>
            {
                int? status = (int?)body?["SyncSiteStatus"];
                if (status == null)
                {
                    return Results.BadRequest();
                }
                return store.SetStatus(id, profile.CustomerId, status.Value) ? Results.Json("OK") : Results.NotFound();
            });
        }

        private async Task<IResult> TemporarySitesNotLinked(HttpRequest request)
        {
            JsonNode body = await ReadJson(request);
            return ForCaller(request, (user, profile) =>
            {
                var codes = (body as JsonArray)?.Select(c => (string)c).ToList() ?? new List<string>();
                return Results.Json(store.NotLinked(profile.CustomerId, codes));
            });
        }

        /// <summary>
        /// A posted site is a temporary site, kept by its temporary code; answers true or false.
        /// </summary>
        private async Task<IResult> PostSite(HttpRequest request)
        {
            JsonNode body = await ReadJson(request);
            return ForCaller(request, (user, profile) =>
            {
                string code = (string)body?["TemporaryCode"];
                bool stored = !string.IsNullOrWhiteSpace(code) && store.PostTemporarySite(profile.CustomerId, code, body.ToJsonString());
                return Results.Json(stored);
            });
        }

        private async Task<IResult> PutSite(HttpRequest request, int id)
        {
            JsonNode body = await ReadJson(request);
            return ForCaller(request, (user, profile) => Results.Json(body is JsonObject && store.ReplaceSite(id, profile.CustomerId, body.ToJsonString())));
        }

        /// <summary>
        /// Keeps the multipart part "file" and answers its new id in a list.
        /// </summary>
        private async Task<IResult> PostFile(HttpRequest request, bool photo)
        {
            if (Caller(request).profile == null)
            {
                return Results.Unauthorized();
            }
            if (!request.HasFormContentType)
            {
                return Results.BadRequest();
            }
            if (photo && store.TakePhotoPostFailure())
            {
                return Results.StatusCode(500);
            }
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null)
            {
                return Results.BadRequest();
            }
            using (var content = new MemoryStream())
            {
                await file.CopyToAsync(content);
                return Results.Json(new List<int> { store.AddFile(photo, content.ToArray()) });
            }
        }

        private IResult GetFile(HttpRequest request, bool photo, int id)
        {
            return ForCaller(request, (user, profile) =>
            {
                byte[] content = store.GetFile(photo, id);
                return content == null ? Results.NotFound() : Results.Bytes(content, "application/octet-stream");
            });
        }

        private IResult DataFile(string name, string contentType)
        {
            return Results.Bytes(File.ReadAllBytes(data.PathOf(name)), contentType);
        }

        private IResult ForCaller(HttpRequest request, Func<User, Profile, IResult> answer)
        {
            var (user, profile) = Caller(request);
            return profile == null ? Results.Unauthorized() : answer(user, profile);
        }

        /// <summary>
        /// The user and profile named by "Authorization: BASIC {IDMSId}:{Id}"; nulls when the
        /// header names no active, bound account with a profile of that id.
        /// </summary>
        private (User user, Profile profile) Caller(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            int space = header.IndexOf(' ');
            string credentials = space > 0 && header.Substring(0, space).Equals("BASIC", StringComparison.OrdinalIgnoreCase) ? header.Substring(space + 1).Trim() : string.Empty;
            int colon = credentials.LastIndexOf(':');
            if (colon < 0 || !int.TryParse(credentials.Substring(colon + 1), out int id))
            {
                return (null, null);
            }
            string idmsId = credentials.Substring(0, colon);
            var user = data.Users.FirstOrDefault(u => u.IdmsId == idmsId && !u.Disabled && store.IsBound(u));
            var profile = user?.Profiles.FirstOrDefault(p => p.CustomerId == id);
            return profile == null ? (null, null) : (user, profile);
        }

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            string text = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
