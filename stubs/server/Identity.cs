// Stands in for the identity providers (https://identity.example, https://identity.vendor.example)
// and the API gateway's token and user-info calls (https://api.vendor.example): a plain sign-in
// service. Authorize sends the browser back to the redirect URI with a code for the user named by
// login_hint (or login); token answers the authorization_code, refresh_token and
// client_credentials grants; user info answers the user of an access token, from data/users.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace dorvefen.server
{
    public class Identity
    {
        private readonly ServerData data;
        private readonly Store store;

        private Identity(ServerData data, Store store)
        {
            this.data = data;
            this.store = store;
        }

        public static void Map(WebApplication app, ServerData data, Store store)
        {
            var identity = new Identity(data, store);
            app.MapGet("identity/services/apexrest/App/Mobile/services/oauth2/authorize", identity.Authorize);
            app.MapPost("identity/services/oauth2/token", identity.Token);
            app.MapPost("token", identity.Token);
            app.MapGet("rest/idms/user/4.0/users", identity.UserInfo);
            // Where the app's redirect URI points once rewritten: a browser that follows the
            // redirect lands here.
            app.MapGet("Identity/Callback", () => Results.Text("Signed in; the app reads the code from this address.", "text/plain"));
        }

        /// <summary>
        /// A parameter given twice (the authorize address already carries some that the
        /// authenticator appends again) counts with its last value.
        /// </summary>
        private static string Last(StringValues values)
        {
            return values.Count == 0 ? null : values[values.Count - 1];
        }

        /// <summary>
        /// A bad request (no code flow, unknown client, no redirect URI, no login) is answered 400;
        /// an unknown user goes back to the redirect URI with error=access_denied, as OAuth2 does.
        /// </summary>
        private IResult Authorize(HttpRequest request)
        {
            var query = request.Query;
            string clientId = Last(query["client_id"]);
            string redirectUri = Last(query["redirect_uri"]);
            string state = Last(query["state"]);
            if (Last(query["response_type"]) != "code" || clientId == null || !data.Clients.ContainsKey(clientId)
                || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
            {
                return Results.BadRequest("response_type=code, a registered client_id and an absolute redirect_uri are needed");
            }
            string login = Last(query["login_hint"]) ?? Last(query["login"]);
            if (string.IsNullOrWhiteSpace(login))
            {
                return Results.BadRequest("login_hint (the user's login) is needed: this stand-in shows no sign-in page");
            }
            var parameters = new Dictionary<string, string>();
            var user = data.FindUser(login);
            if (user == null)
            {
                parameters["error"] = "access_denied";
                parameters["error_description"] = "unknown user";
            }
            else
            {
                parameters["code"] = store.NewCode(user.Login, clientId);
            }
            if (state != null)
            {
                parameters["state"] = state;
            }
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, parameters));
        }

        private async Task<IResult> Token(HttpRequest request)
        {
            if (!request.HasFormContentType)
            {
                return Error("invalid_request", StatusCodes.Status400BadRequest);
            }
            var form = await request.ReadFormAsync();
            string clientId = Last(form["client_id"]);
            if (clientId == null || !data.Clients.TryGetValue(clientId, out string secret) || secret != Last(form["client_secret"]))
            {
                return Error("invalid_client", StatusCodes.Status401Unauthorized);
            }
            string login;
            switch (Last(form["grant_type"]))
            {
                case "authorization_code":
                    Grant grant = store.TakeCode(Last(form["code"]));
                    login = grant?.ClientId == clientId ? grant.Login : null;
                    break;
                case "refresh_token":
                    login = store.LoginOfRefreshToken(Last(form["refresh_token"]));
                    break;
                case "client_credentials":
                    return Results.Json(new { access_token = store.NewGatewayToken(), token_type = "Bearer", expires_in = 3600 });
                default:
                    return Error("unsupported_grant_type", StatusCodes.Status400BadRequest);
            }
            if (data.FindUser(login) == null)
            {
                return Error("invalid_grant", StatusCodes.Status400BadRequest);
            }
            string refreshToken = Last(form["grant_type"]) == "refresh_token" ? Last(form["refresh_token"]) : store.NewRefreshToken(login);
            return Results.Json(new { access_token = store.NewAccessToken(login), refresh_token = refreshToken, token_type = "Bearer", expires_in = 3600 });
        }

        /// <summary>
        /// Needs a gateway token in Authorization ("Bearer {token}") and the user's access token in
        /// X-BFO-Authorization.
        /// </summary>
        private IResult UserInfo(HttpRequest request)
        {
            string authorization = request.Headers.Authorization.ToString();
            string gatewayToken = authorization.Contains(' ') ? authorization.Substring(authorization.IndexOf(' ') + 1).Trim() : null;
            if (!store.IsGatewayToken(gatewayToken))
            {
                return Error("invalid_token", StatusCodes.Status401Unauthorized);
            }
            var user = data.FindUser(store.LoginOfAccessToken(request.Headers["X-BFO-Authorization"].ToString()));
            if (user == null)
            {
                return Error("invalid_user_token", StatusCodes.Status401Unauthorized);
            }
            return Results.Json(new
            {
                user.UserId,
                AccountId = user.UserId,
                FederatedId = user.IdmsId,
                IdmsFederatedId = user.IdmsId,
                user.FirstName,
                user.LastName,
                user.Email,
                user.CountryCode,
                user.LanguageCode,
                user.CompanyName,
                user.IsInternal
            });
        }

        private static IResult Error(string error, int status)
        {
            return Results.Json(new { error }, statusCode: status);
        }
    }
}
