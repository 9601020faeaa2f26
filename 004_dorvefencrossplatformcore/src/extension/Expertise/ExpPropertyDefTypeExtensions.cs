using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.core.extension.Expertise
{
  public static class ExpPropertyDefTypeExtensions
  {
    /// <summary>
    /// Only findings, maintenance, risks and recommendations count as product identifiers; any
    /// other type gives false.
    /// </summary>
    public static bool IsProductIdentifier(this ExpPropertyDefType expPropertyDefType)
    {
      switch (expPropertyDefType)
      {
        case ExpPropertyDefType.Finding:
        case ExpPropertyDefType.Maintenance:
        case ExpPropertyDefType.Risk:
        case ExpPropertyDefType.Recommendation:
          return true;
      }

      return false;
    }

  }
}
