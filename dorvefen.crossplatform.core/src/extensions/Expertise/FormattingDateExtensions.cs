/*
 * Keeps the last four characters of a string longer than four, e.g. "12/05/2023" gives "2023";
 * other input comes back unchanged.
 */
namespace dorvefen.crossplatform.core.extensions.Expertise;

public static class FormattingDateExtensions
{
  public static string GetFormattedDate(this string value)
  {
    if (!string.IsNullOrWhiteSpace(value) && value.Length > 4)
    {
      return value.Substring(value.Length - 4);
    }
    else 
    {
      return value;
    }
  }
}
