/*
 * Looks up a physical quantity definition by type and unit code, or a scale by prefix, inside a
 * container; a null container yields null.
 */
using System;
using System.Linq;
using dorvefen.crossplatform.core.PhysicalQuantities;

namespace dorvefen.crossplatform.core.extension.PhysicalQuantities
{
  public static class PhysicalQuantityContainerExtensions
  {
    public static PhysicalQuantityDef GetPhysicalQuantity(this PhysicalQuantityContainer container, PhysicalQuantityTypes? type, string code)
    {
      // A missing type or a blank unit code returns null before the container is searched.
      if (!type.HasValue || string.IsNullOrWhiteSpace(code))
      {
        return null;
      }

      // Matching is exact and case-sensitive; the first match wins, and no match gives null.
      return container?.PhysicalQuantities.FirstOrDefault(p => p.Type.Equals(type) && p.Unit.Equals(code));
    }

    public static Scale GetScale(this PhysicalQuantityContainer container, string code)
    {
      return container?.Scales.FirstOrDefault(s => s.Prefix.Equals(code));
    }


  }
}
