/*
 * Unit tests of the PDF plugin's ContextModel, the table of #key# values its templates read. They
 * cover plain text replacement, item contexts inside a data source that fall back on the outer
 * context, and an imported PDF element whose path is filled from a file link.
 */
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models.Elements;
using Xunit;

namespace dorvefen.Tests.Pdf
{
    /// <summary>
    /// The rules the PDF job's template does not reach: it names no key left unset, reads no outer
    /// value from an item, and links no file.
    /// </summary>
    public class ContextModelTests
    {
        [Fact]
        public void ReplaceText_FillsKnownKeysAndKeepsUnknownOnes()
        {
            var context = new ContextModel();
            context.AddItem("#Site.Name#", new StringModel("Alpha"));
            context.AddItem("#Site.City#", new StringModel(null));

            // Worked case: Name becomes "Alpha", the null City becomes empty text, and Street,
            // never added, stays as written.
            Assert.Equal("Site Alpha () #Site.Street#", context.ReplaceText("Site #Site.Name# (#Site.City#) #Site.Street#"));
        }

        [Fact]
        public void ItemContext_FallsBackOnTheOuterOne()
        {
            var root = new ContextModel();
            root.AddItem("#Site.Name#", new StringModel("Alpha"));
            var item = new ContextModel();
            item.AddItem("#AssetName#", new StringModel("Breaker"));
            var source = new DataSourceModel();
            source.Items.Add(item);
            root.AddItem("#TreeView#", source);

            // The item context only holds #AssetName#, so #Site.Name# must come from the root it
            // was reached through.
            var rendered = root.GetDataSourceItems("#TreeView#")[0];

            Assert.Equal("Breaker / Alpha", rendered.ReplaceText("#AssetName# / #Site.Name#"));
        }

        [Fact]
        public void ReplaceItem_FillsTheImportedPdfPathFromAFileLink()
        {
            var context = new ContextModel();
            context.AddItem("#siteimage#", new FileLinkModel("/data/site.pdf"));
            var pdf = new EOImportedPdf { ContextKey = "#siteimage#" };

            // ReplaceItem looks up the element's ContextKey and copies the file link's path into
            // the element.
            context.ReplaceItem(pdf);

            Assert.Equal("/data/site.pdf", pdf.Path);
        }
    }
}
