using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Reporting;
using dorvefen.crossplatform.core.Interfaces.Sites;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class PreReportPdfHelperTests
    {
        private const string Template = @"{""Tl"":""#Site.Name#"",""FtCo"":{""Red"":0,""Green"":0,""Blue"":0},
            ""Pgs"":[{""ChEls"":[
                {""ChLb"":{""Tx"":""#Report.Title# #Site.Name# by #LoguedUser.FullName#""}},
                {""Shk"":""#Devices.HasImminentDangerDevices#"",""ChLb"":{""Tx"":""Danger!""}},
                {""ChTab"":{""NbCol"":1,""DtsKey"":""#TreeView#"",""RowMo"":{""Cells"":[{""PGs"":[{""Lbs"":[{""Tx"":""Root #AssetName#""}]}]}]}}},
                {""ChTab"":{""NbCol"":1,""DtsKey"":""#Postes.Liste#"",""RowMo"":{""Cells"":[{""PGs"":[{""Lbs"":[{""Tx"":""Substation #Device.Name#""}]}]}]}}},
                {""ChImPdf"":{""CxKy"":""#Site.VisualStatesPieGraph#"",""SX"":0.5,""SY"":0.5}}]}]}";

        [Fact]
        public async Task GenerateReleveReport_WritesTheSiteTreeAndLabelsIntoThePdf()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var site = env.Get<ISitesService>().GetById(sites.CreateTemporarySite());
            site.Name = "Alpha";
            env.Get<ISitesService>().Update(site);
            var root = env.Get<IDevicesService>().GetByDiagnostic(env.Get<IDiagnosticsService>().GetBySite(site.Id).Id).Single();
            var poste = await sites.CreateDevice(root, "POSTE", "P1", 1);
            var breaker = await sites.CreateDevice(poste, "CB", "Q1", 1);
            breaker.VisualStateCode = "VS_OK";
            env.Get<IDevicesService>().Update(breaker);
            env.Write($"RessourcesExpertises-{HelperEnvironment.CountryId}/templates/pre.json", Template);
            string path = Path.Combine(env.Root, "report.pdf");
            var helper = env.Get<IPreReportPdfHelper>();

            Assert.False(await helper.GenerateReleveReport(path, "missing.json", site.Id, "en"));
            Assert.True(await helper.GenerateReleveReport(path, "pre.json", site.Id, "en"));

            string text = Jobs.ExportPdfTests.ReadText(path);
            Assert.Contains("Pre-report Alpha by Ann Lee", text);
            Assert.Contains("Root " + site.TemporaryCode, text);
            Assert.Contains("Substation P1", text);
            Assert.DoesNotContain("Danger!", text);
        }
    }
}
