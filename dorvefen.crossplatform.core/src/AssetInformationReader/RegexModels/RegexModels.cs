using System.Text.RegularExpressions;

namespace dorvefen.crossplatform.core.AssetInformationReader.RegexModels
{
    public class ProductInformationResult
    {
        public string Code { get; set; }
        public ProductInformationResultType Type { get; set; }
    }

    public enum ProductInformationResultType
    {
        BRAND,
        RANGE,
        /// <summary>
        /// The device model, found only through a range match.
        /// </summary>
        SUB_RANGE,
        /// <summary>
        /// The product reference.
        /// </summary>
        SKU,
        SERIAL_NUMBER,
        BREAKING_CAPACITY
    }

    /// <summary>
    /// A pattern and the code it gives; the tables of the regex database derive from it.
    /// </summary>
    public class BaseRegexModel
    {
        public string Regex { get; set; }
        public string Code { get; set; }
    }

    public class BrandRegexModel : BaseRegexModel
    {
    }

    public class SkuRegexModel : BaseRegexModel
    {
    }

    /// <summary>
    /// Prefix + the "subrange" group + Suffix gives the key of a SubRangeModel.
    /// </summary>
    public class RangeRegexModel : BaseRegexModel
    {
        public string Prefix { get; set; }
        public string Suffix { get; set; }
    }

    public class SkuProductsModel
    {
        public string Sku { get; set; }
    }

    public class SubRangeModel
    {
        public string ProductSubRange { get; set; }
        public string SubRangeCode { get; set; }
    }

    public class RegexResult<T> where T : BaseRegexModel
    {
        public T RegexModel { get; set; }
        public Match Match { get; set; }
    }
}
