// Stands in for the back office's database: the sites offered to each customer with their sync
// status, the temporary sites the app created, photos, attachments, and the sign-in codes and
// tokens. It starts from data/sites.json and keeps what the app sends, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dorvefen.server
{
    public class SyncSite
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public int SyncSiteStatus { get; set; }
        public string Site { get; set; }
        public string SiteName => NameOf(Site);

        public static string NameOf(string site)
        {
            JsonNode node = JsonNode.Parse(site);
            return (string)node["Name"] ?? (string)node["AccountName"] ?? (string)node["TemporaryCode"];
        }
    }

    /// <summary>
    /// A site created on the device and posted by its temporary code; LinkedSyncSiteId is set once
    /// the back office has linked it to an account and offers it as a synchronised site.
    /// </summary>
    public class TemporarySite
    {
        public string TemporaryCode { get; set; }
        public int CustomerId { get; set; }
        public string Site { get; set; }
        public int? LinkedSyncSiteId { get; set; }
    }

    public class Grant
    {
        public string Login { get; set; }
        public string ClientId { get; set; }
    }

    public class StoreState
    {
        public int LastId { get; set; }
        public List<SyncSite> SyncSites { get; set; } = new List<SyncSite>();
        public List<TemporarySite> TemporarySites { get; set; } = new List<TemporarySite>();
        public Dictionary<int, byte[]> Photos { get; set; } = new Dictionary<int, byte[]>();
        public Dictionary<int, byte[]> Attachments { get; set; } = new Dictionary<int, byte[]>();
        public Dictionary<string, Grant> Codes { get; set; } = new Dictionary<string, Grant>();
        public Dictionary<string, string> AccessTokens { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> RefreshTokens { get; set; } = new Dictionary<string, string>();
        public HashSet<string> GatewayTokens { get; set; } = new HashSet<string>();
        public HashSet<string> BoundLogins { get; set; } = new HashSet<string>();
    }

    public class Store
    {
        private readonly object locker = new object();

        /// <summary>
        /// How long the next identity check (GET api/Identity) waits before it answers, in
        /// milliseconds: a slow server, once.
        /// </summary>
        public int IdentityCheckDelay { get; set; }
        private readonly StoreState state = new StoreState();

        public Store(ServerData data)
        {
            JsonNode seed = JsonNode.Parse(File.ReadAllText(data.PathOf("sites.json")), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            foreach (var photo in seed["Photos"].AsObject())
            {
                state.Photos[int.Parse(photo.Key)] = Files.Png((string)photo.Value);
                state.LastId = Math.Max(state.LastId, int.Parse(photo.Key));
            }
            foreach (JsonNode site in seed["Sites"].AsArray())
            {
                AddSyncSite((int)site["CustomerId"], (int)site["SyncSiteStatus"], site["Site"].ToJsonString());
            }
        }

        public List<SyncSite> SitesOf(int customerId)
        {
            lock (locker)
            {
                return state.SyncSites.Where(s => s.CustomerId == customerId).ToList();
            }
        }

        public SyncSite GetSite(int id, int customerId)
        {
            lock (locker)
            {
                return state.SyncSites.FirstOrDefault(s => s.Id == id && s.CustomerId == customerId);
            }
        }

        public List<object> Dump()
        {
            lock (locker)
            {
                return new List<object>
                {
                    state.SyncSites.Select(s => new { s.Id, s.CustomerId, s.SiteName, s.SyncSiteStatus, Site = JsonNode.Parse(s.Site) }).ToList(),
                    state.TemporarySites.Select(s => new { s.TemporaryCode, s.CustomerId, s.LinkedSyncSiteId, Site = JsonNode.Parse(s.Site) }).ToList(),
                    state.Photos.Keys.ToList(),
                    state.Attachments.Keys.ToList()
                };
            }
        }

        public int AddSyncSite(int customerId, int status, string site)
        {
            return Change(() =>
            {
                var syncSite = new SyncSite { Id = ++state.LastId, CustomerId = customerId, SyncSiteStatus = status, Site = site };
                state.SyncSites.Add(syncSite);
                return syncSite.Id;
            });
        }

        public bool SetStatus(int id, int? customerId, int status)
        {
            return Change(() =>
            {
                var site = state.SyncSites.FirstOrDefault(s => s.Id == id && (customerId == null || s.CustomerId == customerId));
                if (site != null)
                {
                    site.SyncSiteStatus = status;
                }
                return site != null;
            });
        }

        public bool ReplaceSite(int id, int customerId, string site)
        {
            return Change(() =>
            {
                var syncSite = state.SyncSites.FirstOrDefault(s => s.Id == id && s.CustomerId == customerId);
                if (syncSite != null)
                {
                    syncSite.Site = site;
                }
                return syncSite != null;
            });
        }

        public bool RemoveSyncSite(int id)
        {
            return Change(() => state.SyncSites.RemoveAll(s => s.Id == id) > 0);
        }

        /// <summary>
        /// Keeps a posted temporary site by its code, replacing an earlier post of the same code.
        /// </summary>
        public bool PostTemporarySite(int customerId, string temporaryCode, string site)
        {
            return Change(() =>
            {
                var existing = state.TemporarySites.FirstOrDefault(s => s.TemporaryCode == temporaryCode);
                if (existing != null && existing.CustomerId != customerId)
                {
                    return false;
                }
                if (existing == null)
                {
                    existing = new TemporarySite { TemporaryCode = temporaryCode, CustomerId = customerId };
                    state.TemporarySites.Add(existing);
                }
                existing.Site = site;
                return true;
            });
        }

        /// <summary>
        /// The given codes of this customer's temporary sites that are not linked yet.
        /// </summary>
        public List<string> NotLinked(int customerId, IEnumerable<string> codes)
        {
            lock (locker)
            {
                return codes.Where(code => state.TemporarySites.Any(s => s.TemporaryCode == code && s.CustomerId == customerId && s.LinkedSyncSiteId == null)).ToList();
            }
        }

        /// <summary>
        /// The back office links a temporary site to an account: it becomes a site offered to its
        /// customer; the new sync id is returned, or null for an unknown or already linked code.
        /// </summary>
        public int? Link(string temporaryCode)
        {
            var site = Change(() => state.TemporarySites.FirstOrDefault(s => s.TemporaryCode == temporaryCode && s.LinkedSyncSiteId == null));
            if (site == null)
            {
                return null;
            }
            int id = AddSyncSite(site.CustomerId, 0, site.Site);
            return Change(() => site.LinkedSyncSiteId = id);
        }

        /// <summary>
        /// The back office's failure switch: the next photo posts answer a server error.
        /// </summary>
        public int PhotoPostsToFail { get; set; }

        public bool TakePhotoPostFailure()
        {
            lock (locker)
            {
                if (PhotoPostsToFail == 0)
                {
                    return false;
                }
                PhotoPostsToFail--;
                return true;
            }
        }

        public int AddFile(bool photo, byte[] content)
        {
            return Change(() =>
            {
                int id = ++state.LastId;
                (photo ? state.Photos : state.Attachments)[id] = content;
                return id;
            });
        }

        public byte[] GetFile(bool photo, int id)
        {
            lock (locker)
            {
                return (photo ? state.Photos : state.Attachments).TryGetValue(id, out byte[] content) ? content : null;
            }
        }

        public bool DeleteFile(bool photo, int id)
        {
            return Change(() => (photo ? state.Photos : state.Attachments).Remove(id));
        }

        public string NewCode(string login, string clientId)
        {
            return Change(() =>
            {
                string code = NewSecret();
                state.Codes[code] = new Grant { Login = login, ClientId = clientId };
                return code;
            });
        }

        /// <summary>
        /// A code is good once: it is removed as it is taken.
        /// </summary>
        public Grant TakeCode(string code)
        {
            return Change(() =>
            {
                if (code == null || !state.Codes.Remove(code, out Grant grant))
                {
                    return null;
                }
                return grant;
            });
        }

        public string NewAccessToken(string login)
        {
            return Change(() =>
            {
                string token = NewSecret();
                state.AccessTokens[token] = login;
                return token;
            });
        }

        public string NewRefreshToken(string login)
        {
            return Change(() =>
            {
                string token = NewSecret();
                state.RefreshTokens[token] = login;
                return token;
            });
        }

        public string NewGatewayToken()
        {
            return Change(() =>
            {
                string token = NewSecret();
                state.GatewayTokens.Add(token);
                return token;
            });
        }

        public bool IsGatewayToken(string token)
        {
            lock (locker)
            {
                return token != null && state.GatewayTokens.Contains(token);
            }
        }

        public string LoginOfAccessToken(string token)
        {
            lock (locker)
            {
                return token != null && state.AccessTokens.TryGetValue(token, out string login) ? login : null;
            }
        }

        public string LoginOfRefreshToken(string token)
        {
            lock (locker)
            {
                return token != null && state.RefreshTokens.TryGetValue(token, out string login) ? login : null;
            }
        }

        public bool IsBound(User user)
        {
            lock (locker)
            {
                return user.Bound || state.BoundLogins.Contains(user.Login);
            }
        }

        public void Bind(User user)
        {
            Change(() => state.BoundLogins.Add(user.Login));
        }

        private T Change<T>(Func<T> change)
        {
            lock (locker)
            {
                return change();
            }
        }

        private static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
