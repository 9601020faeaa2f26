using System.IO;
using System.Linq;
using dorvefen.crossplatform.core.AssetInformationReader.RegexModels;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using SQLite;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class ProductInformationRegexHelperTests
    {
        [Theory]
        [InlineData(new[] { "ACME Compact NSX100", "ref lv429630 S/N: 12AB3456" }, "BRAND:BR_ACME RANGE:RG_COMPACT SUB_RANGE:SR_NSX SKU:LV429630 SERIAL_NUMBER:12AB3456")]
        [InlineData(new[] { "OMEGA Compact NSX100 LV999999" }, "RANGE:RG_COMPACT SUB_RANGE:SR_NSX")]
        [InlineData(new[] { "Compact 250", "ACME ZETA" }, "RANGE:RG_COMPACT BRAND:BR_ACME")]
        [InlineData(new[] { "ZETA", "ACME" }, "BRAND:BR_ZETA")]
        public void Analyze_FindsEachTypeOnceThroughTheRegexTables(string[] texts, string expected)
        {
            using var env = new HelperEnvironment();
            Directory.CreateDirectory(env.Store.NativePath("AIR"));
            using (var db = new SQLiteConnection(Path.Combine(env.Store.NativePath("AIR"), "AIRDatas.sql")))
            {
                db.CreateTable<BrandRegexModel>();
                db.CreateTable<RangeRegexModel>();
                db.CreateTable<SubRangeModel>();
                db.CreateTable<SkuRegexModel>();
                db.CreateTable<SkuProductsModel>();
                db.Insert(new BrandRegexModel { Regex = @"\bACME\b", Code = "BR_ACME" });
                db.Insert(new BrandRegexModel { Regex = @"\bZETA\b", Code = "BR_ZETA" });
                db.Insert(new RangeRegexModel { Regex = @"Compact(?: (?<subrange>NS))?", Code = "RG_COMPACT", Suffix = "X" });
                db.Insert(new SubRangeModel { ProductSubRange = "NSX", SubRangeCode = "SR_NSX" });
                db.Insert(new SkuRegexModel { Regex = @"(?i)(?<sku>LV\d{6})" });
                db.Insert(new SkuProductsModel { Sku = "LV429630" });
            }

            var results = env.Get<IProductInformationRegexHelper>().Analyze(texts);

            Assert.Equal(expected, string.Join(" ", results.Select(r => $"{r.Type}:{r.Code}")));
        }
    }
}
