using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.core.extension.Expertise
{
  public static class ExpPropertyDefTypeExtensions
  {
    /// <summary>
    /// Only brand, range, type and reference count as product identifiers; any other type gives
    /// false.
    /// </summary>
    public static bool IsProductIdentifier(this ExpPropertyDefType expPropertyDefType)
    {
      switch (expPropertyDefType)
      {
        case ExpPropertyDefType.BRAND:
        case ExpPropertyDefType.RANGE:
        case ExpPropertyDefType.TYPE:
        case ExpPropertyDefType.REFERENCE:
          return true;
      }

      return false;
    }

  }
}
