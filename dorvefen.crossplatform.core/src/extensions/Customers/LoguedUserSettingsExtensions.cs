/*
 * Extension helpers that read a user's settings: an exact-match lookup for a right, and the
 * default audit type code, returning false or 0 when data is missing.
 */
using System.Linq;
using dorvefen.crossplatform.core.Settings;

namespace dorvefen.crossplatform.core.extensions.Customers;

public static class LoguedUserSettingsExtensions
{
  public static bool HasRight(this LoguedUserSettings user, string value)
  {
    if (user?.Rights == null || string.IsNullOrWhiteSpace(value))
    {
      return false;
    }
    return user.Rights.Any(e => e == value);
  }

  public static int DefaultAuditType(this LoguedUserSettings user)
  {
    if (user?.AuditTypes == null || !user.AuditTypes.Any())
    {
      return 0;
    }

    var found = user.AuditTypes.FirstOrDefault(e => e.IsDefault);

    // With no flagged default, the lowest code wins, e.g. codes 5 and 3 give 3.
    return found == null ? user.AuditTypes.OrderBy(e => e.AuditTypeCode).First().AuditTypeCode : found.AuditTypeCode;
  }

}
