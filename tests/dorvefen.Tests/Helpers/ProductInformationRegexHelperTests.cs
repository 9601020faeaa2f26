using System.Linq;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class ProductInformationRegexHelperTests
    {
        /// <summary>
        /// Through the client's bundled regex database: a reference the pattern matches but no
        /// product has gives nothing, and a type found in one text is not looked for again.
        /// </summary>
        [Theory]
        [InlineData(new[] { "VOLTA CX999" }, "BRAND:VOLTA")]
        [InlineData(new[] { "CX", "MINI 9 C" }, "RANGE:CX")]
        public void Analyze_FindsEachTypeOnceThroughTheRegexTables(string[] texts, string expected)
        {
            using var env = new HelperEnvironment();

            var results = env.Get<IProductInformationRegexHelper>().Analyze(texts);

            Assert.Equal(expected, string.Join(" ", results.Select(r => $"{r.Type}:{r.Code}")));
        }
    }
}
