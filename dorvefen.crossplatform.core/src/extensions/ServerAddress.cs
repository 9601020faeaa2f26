using System;

namespace dorvefen.crossplatform.core.extensions
{
  /// <summary>
  /// Points the app's server addresses at the server named by the setting DORVEFEN_SERVER_URL.
  /// </summary>
  public static class ServerAddress
  {
    public const string SettingName = "DORVEFEN_SERVER_URL";

    public static string Resolve(string url)
    {
      return Resolve(url, Environment.GetEnvironmentVariable(SettingName));
    }

    /// <summary>
    /// With a server, an absolute address keeps its path and query and takes the server's scheme,
    /// host and port; without one, or for a relative address, the address is unchanged.
    /// </summary>
    public static string Resolve(string url, string server)
    {
      if (string.IsNullOrWhiteSpace(server)
          || !Uri.TryCreate(server, UriKind.Absolute, out var serverUri)
          || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
      {
        return url;
      }

      var builder = new UriBuilder(uri) { Scheme = serverUri.Scheme, Host = serverUri.Host, Port = serverUri.Port };
      return builder.Uri.AbsoluteUri;
    }
  }
}
