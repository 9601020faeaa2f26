using System.IO;
using System.Text;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;
using SolmeTec.Plugins.Pdf;
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models.Elements;
using Newtonsoft.Json;
using Xunit;

namespace dorvefen.Tests.Pdf
{
    public class PdfGeneratorTests
    {
        private const string Template = @"{""Tl"":""#Site.Name#"",""FtCo"":{""Red"":0,""Green"":0,""Blue"":0},""Fo"":{""Lb"":""Page {0} / ""},
            ""Pgs"":[{""ChEls"":[
                {""ChLb"":{""Tx"":""Site #Site.Name#"",""CpL"":1}},
                {""Shk"":""#Hidden#"",""ChLb"":{""Tx"":""Secret""}},
                {""ChTab"":{""NbCol"":1,""DtsKey"":""#Devices#"",""RowMo"":{""Cells"":[{""PGs"":[{""Lbs"":[{""Tx"":""#Device.Name# of #Site.Name#""}]}]}]}}}]}]}";

        [Fact]
        public void GeneratePDFReport_WritesTheContextValues()
        {
            var context = new ContextModel();
            context.AddItem("#Site.Name#", new StringModel("Alpha"));
            context.AddItem("#Hidden#", new BoolModel(false));
            var devices = new DataSourceModel();
            foreach (var name in new[] { "Breaker", "Relay" })
            {
                var item = new ContextModel();
                item.AddItem("#Device.Name#", new StringModel(name));
                devices.Items.Add(item);
            }
            context.AddItem("#Devices#", devices);
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");

            new PdfGenerator().GeneratePDFReport(path, JsonConvert.DeserializeObject<EODoc>(Template), context, true);

            string text = ReadText(path);
            File.Delete(path);
            Assert.Contains("1. Site Alpha", text);
            Assert.Contains("Breaker of Alpha", text);
            Assert.Contains("Relay of Alpha", text);
            Assert.Contains("Page 1 / 1", text);
            Assert.DoesNotContain("Secret", text);
        }

        private static string ReadText(string path)
        {
            var text = new StringBuilder();
            foreach (var page in PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).Pages)
                Collect(ContentReader.ReadContent(page), text);
            return text.ToString();
        }

        private static void Collect(CSequence objects, StringBuilder text)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                var item = objects[i];
                if (item is CString s)
                    text.Append(s.Value);
                else if (item is COperator op && (op.OpCode.OpCodeName == OpCodeName.Tj || op.OpCode.OpCodeName == OpCodeName.TJ))
                    Collect(op.Operands, text);
                else if (item is CSequence sequence)
                    Collect(sequence, text);
            }
        }
    }
}
