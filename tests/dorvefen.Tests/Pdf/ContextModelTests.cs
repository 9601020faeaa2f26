using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models.Elements;
using Xunit;

namespace dorvefen.Tests.Pdf
{
    public class ContextModelTests
    {
        [Fact]
        public void ReplaceText_FillsKnownKeysAndKeepsUnknownOnes()
        {
            var context = new ContextModel();
            context.AddItem("#Site.Name#", new StringModel("Alpha"));
            context.AddItem("#Site.City#", new StringModel(null));

            Assert.Equal("Site Alpha () #Site.Street#", context.ReplaceText("Site #Site.Name# (#Site.City#) #Site.Street#"));
        }

        [Fact]
        public void ItemContext_IsLookedUpBeforeTheOuterOne()
        {
            var root = new ContextModel();
            root.AddItem("#AssetName#", new StringModel("label"));
            root.AddItem("#Site.Name#", new StringModel("Alpha"));
            root.AddItem("#HasRange#", new BoolModel(true));
            var item = new ContextModel();
            item.AddItem("#AssetName#", new StringModel("Breaker"));
            item.AddItem("#HasRange#", new BoolModel(false));
            var source = new DataSourceModel();
            source.Items.Add(item);
            root.AddItem("#TreeView#", source);

            var rendered = root.GetDataSourceItems("#TreeView#")[0];

            Assert.Equal("Breaker / Alpha", rendered.ReplaceText("#AssetName# / #Site.Name#"));
            Assert.False(rendered.IsShown("#HasRange#"));
            Assert.True(root.IsShown("#HasRange#"));
        }

        [Fact]
        public void ReplaceItem_FillsImageBytesAndImportedPdfPath()
        {
            var context = new ContextModel();
            context.AddItem("#Device.Photo#", new ByteContentModel(new byte[] { 1, 2 }));
            context.AddItem("#siteimage#", new FileLinkModel("/data/site.pdf"));
            var image = new EOImage { ContextKey = "#Device.Photo#" };
            var pdf = new EOImportedPdf { ContextKey = "#siteimage#" };

            context.ReplaceItem(image);
            context.ReplaceItem(pdf);

            Assert.Equal(new byte[] { 1, 2 }, image.Content);
            Assert.Equal("/data/site.pdf", pdf.Path);
        }
    }
}
