/*
 * Tells whether a property definition is a product identifier by casting its stored type code to
 * ExpPropertyDefType and checking that.
 */
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.core.extension.Expertise
{
  public static class ExpPropertyDefExtensions
  {
    public static bool IsProductIdentifier(this ExpPropertyDef expPropertyDef)
    {
      return ((ExpPropertyDefType)expPropertyDef.ExpPropertyDefType).IsProductIdentifier();
    }
  }
}
