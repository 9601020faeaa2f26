/*
 * Constat definition extended with a formula, an integer comparer value and a result string.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpObsolescence : ExpConstat
    {
        public string Formula { get; set; }
        public int FormulaComparer { get; set; }
        public string FormulaResult { get; set; }

    }
}
