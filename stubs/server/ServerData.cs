// Stands in for the back office's reference data: users and their profiles, the registered
// sign-in clients, web-app settings, texts, physical quantities, media files, the expertise and the
// catalogue, all read from the small files under the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dorvefen.server
{
    public class AuditTypeEntry
    {
        public int AuditTypeCode { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// One role of a user in one country; CustomerId is the id the app sends in its Authorization
    /// header once this profile is chosen.
    /// </summary>
    public class Profile
    {
        public int CustomerId { get; set; }
        public string RoleKey { get; set; }
        public string CountryName { get; set; }
        public int CountryId { get; set; }
        public List<string> Cultures { get; set; } = new List<string>();
        public string UserCulture { get; set; }
        public List<string> Rights { get; set; } = new List<string>();
        public List<AuditTypeEntry> AuditTypes { get; set; } = new List<AuditTypeEntry>();
        public bool UnlockMobileSupportMode { get; set; }
    }

    /// <summary>
    /// A user account: the sign-in name, the identity (IDMS) ids and the profiles. Bound false
    /// means the IDMS id is not yet linked to the customer, until the app binds it.
    /// </summary>
    public class User
    {
        public string Login { get; set; }
        public string IdmsId { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        public string LanguageCode { get; set; }
        public string CompanyName { get; set; }
        public bool IsInternal { get; set; }
        public bool Disabled { get; set; }
        public bool Bound { get; set; } = true;
        public bool DeleteMobileData { get; set; }
        public List<Profile> Profiles { get; set; } = new List<Profile>();
    }

    public class ServerData
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        private readonly object zipLock = new object();
        private byte[] expertiseZip;
        private byte[] catalogZip;

        public string Folder { get; }
        public List<User> Users { get; }
        public Dictionary<string, string> Clients { get; }
        public Dictionary<string, JsonNode> Codes { get; }

        public ServerData(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Users = Read<List<User>>("users.json");
            Clients = Read<Dictionary<string, string>>("clients.json");
            Codes = Read<Dictionary<string, JsonNode>>("codes.json");
        }

        public T Read<T>(string name)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(name)), options);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// The int the app's enums give to a named code, as listed in codes.json.
        /// </summary>
        public int Code(string type, string name)
        {
            return Codes[type][name].GetValue<int>();
        }

        public User FindUser(string login)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                return null;
            }
            return Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(u.Email, login, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(u.IdmsId, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Texts of a culture from texts/{culture}.txt, one "key=value" a line; an unknown culture
        /// has no texts.
        /// </summary>
        public List<Dictionary<string, string>> Texts(string culture)
        {
            var texts = new List<Dictionary<string, string>>();
            string file = PathOf(Path.Combine("texts", Path.GetFileName(culture) + ".txt"));
            if (!File.Exists(file))
            {
                return texts;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("#") || separator <= 0)
                {
                    continue;
                }
                texts.Add(new Dictionary<string, string> { { "C", culture }, { "K", line.Substring(0, separator).Trim() }, { "V", line.Substring(separator + 1).Trim() } });
            }
            return texts;
        }

        /// <summary>
        /// A media file by its server name (backslashes or slashes): a file under medias/ if there
        /// is one, else a generated image when medias.txt lists the name; null otherwise.
        /// </summary>
        public byte[] Media(string fileName)
        {
            string relative = (fileName ?? string.Empty).Replace('\\', '/').TrimStart('/');
            string root = PathOf("medias");
            string file = Path.GetFullPath(Path.Combine(root, relative));
            if (file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
            {
                return File.ReadAllBytes(file);
            }
            foreach (string line in File.ReadAllLines(PathOf("medias.txt")))
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0].Replace('\\', '/') == relative)
                {
                    return Files.Png(parts[1]);
                }
            }
            return null;
        }

        public byte[] ExpertiseZip()
        {
            lock (zipLock)
            {
                return expertiseZip ??= Files.BuildExpertiseZip(this);
            }
        }

        public byte[] CatalogZip()
        {
            lock (zipLock)
            {
                return catalogZip ??= Files.BuildCatalogZip(this);
            }
        }
    }
}
