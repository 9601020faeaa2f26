/*
 * Property definition code with integer type and format values; it is the entry type of
 * ExpertiseModel.PropertyDefs.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpPropertyDef
    {
        public string PropertyDefCode { get; set; }

        public int ExpPropertyDefType { get; set; }
        public int ExpPropertyDefFormat { get; set; }
                
    }
}
