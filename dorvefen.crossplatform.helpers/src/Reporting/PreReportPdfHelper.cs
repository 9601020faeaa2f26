/*
 * Builds a site report as a PDF from a JSON template that is stored per country. The template text
 * is scanned for "#...#" placeholders, and a context with a value for each placeholder is handed
 * to the PDF service. Values come from the site, its diagnostic, the logged-in user, the devices
 * and their maintenances, and the expertise catalogue. Charts are drawn by exporting chart models
 * to temporary PDF files in the "Temporary" folder, which are read back as bytes and deleted. The
 * device list can be narrowed to chosen root devices and their descendants, and nested contexts
 * are built for imminent-danger devices, substations and a device tree. Placeholders the code
 * leaves unset are filled at the end with translated labels.
 */
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Reporting;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;
using dorvefen.crossplatform.core.Expertise;
using MvvmCross.Plugin.File;
using SolmeTec.Plugins.Pdf;
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Chart.Model;
using SolmeTec.Plugins.Pdf.Models.Elements;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;

namespace Reporting
{
    /// <summary>
    /// Implements the report helper behind IPreReportPdfHelper; GenerateReleveReport is its only
    /// public entry point, and every other method feeds values into the context that method builds.
    /// </summary>
    public class PreReportPdfHelper : IPreReportPdfHelper, IService
    {
        /// <summary>
        /// Paths passed to this store are relative, such as the template path or
        /// "Temporary/ct-....pdf"; NativePath turns them into platform paths wherever the PDF
        /// service or a file link needs a real location.
        /// </summary>
        private readonly IMvxFileStore storageService;
        private readonly ISettingsService settingsService;
        private readonly IExpertiseService expertiseService;
        private readonly IExpertiseLabelsService expertiseLabelsService;
        private readonly ISitesService sitesService;
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly IDevicesService deviceService;
        /// <summary>
        /// Used in two ways: to render the final report from template and context, and to export
        /// each chart to a temporary PDF that is read back as bytes.
        /// </summary>
        private readonly IPdf pdfService;
        private readonly IDevicePropertyValuesService devicePropertyValuesService;
        private readonly ICatalogService catalogService;
        private readonly IDiagnosticRootItemsService diagnosticRootItemsService;

        /// <summary>
        /// Colour for chart slices and series of devices that have no visual state or no filled
        /// maintenance finding.
        /// </summary>
        private const string Grey = "#999999";

        /// <summary>
        /// Only stores the injected services; nothing is called here, so building the helper reads
        /// no data.
        /// </summary>
        public PreReportPdfHelper(IMvxFileStore storageService, IDevicesService deviceService, IExpertiseService expertiseService, IExpertiseLabelsService expertiseLabelsService,
            IDiagnosticsService diagnosticsService, IDeviceMaintenancesService deviceMaintenancesService, ISitesService sitesService, IPdf pdfService, 
            ISettingsService settingsService, IDevicePropertyValuesService devicePropertyValuesService, ICatalogService catalogService, IDiagnosticRootItemsService diagnosticRootItemsService)
        {
            this.pdfService = pdfService;
            this.sitesService = sitesService;
            this.expertiseService = expertiseService;
            this.expertiseLabelsService = expertiseLabelsService;
            this.diagnosticsService = diagnosticsService;
            this.deviceMaintenancesService = deviceMaintenancesService;

            this.storageService = storageService;
            this.deviceService = deviceService;
            this.settingsService = settingsService;
            this.devicePropertyValuesService = devicePropertyValuesService;
            this.catalogService = catalogService;
            this.diagnosticRootItemsService = diagnosticRootItemsService;
        }

        /// <summary>
        /// Returns false only when the template file cannot be read, and then writes no PDF.
        /// Exceptions from the services propagate to the caller, including the
        /// FileNotFoundException from GetFileContent.
        /// </summary>
        public async Task<bool> GenerateReleveReport(string outFilePath, string reportName, int siteId, string culture)
        {
            // Must run before the context is built, because every chart generator writes its
            // temporary file under "Temporary/".
            storageService.EnsureFolderExists("Temporary");
            // The site's country picks the template folder; e.g. a site with CountryId 3 and
            // reportName "a.json" reads "RessourcesExpertises-3/templates/a.json".
            int countryId = sitesService.GetById(siteId).CountryId;
            if (storageService.TryReadTextFile($"RessourcesExpertises-{countryId}/templates/{reportName}", out var templateContent))
            {
                // The template is deserialized from the same raw text that the regex below scans,
                // so keys inside any JSON string, whatever the element, are picked up.
                EODoc template = JsonConvert.DeserializeObject<EODoc>(templateContent);
                var templateKeys = new List<string>();
                // Collects every "#Name.Part#" token in the raw JSON, duplicates included; only
                // keys found here are ever put into the context.
                MatchCollection matches = Regex.Matches(templateContent, "(#[a-zA-Z0-9\\.]+#)");
                // Groups[0] is the whole match, so each key keeps its '#' delimiters, e.g.
                // "#Site.Name#"; these exact strings are what every later Contains check compares
                // against.
                foreach (Match match in matches)
                {
                    templateKeys.Add(match.Groups[0].Value);
                }

                // Builds the context before rendering; every chart is generated here, so chart
                // export happens before the report itself is written.
                ContextModel context = await GetContextModel(siteId, templateKeys, culture);
                // The result of the call is not checked; true is returned as soon as it comes back
                // without throwing.
                pdfService.GeneratePDFReport(outFilePath, template, context, true);
                return true;
            }
            else
            {
                // A missing or unreadable template is the only case reported through the return
                // value.
                return false;
            }
        }

        /// <summary>
        /// Needs a diagnostic for the site, since its Id is used right away to load devices and
        /// root items. Keys that are nested in list contexts also sit in templateDynamicKeys, so
        /// they are tested here as well.
        /// </summary>
        private async Task<ContextModel> GetContextModel(int siteId, List<string> templateDynamicKeys, string culture)
        {
            dorvefen.crossplatform.core.Sites.Site site = sitesService.GetById(siteId);
            dorvefen.crossplatform.core.Sites.Diagnostic diagnostic = diagnosticsService.GetBySite(siteId);
            // All devices of the diagnostic, before any root filtering; this list is narrowed
            // below.
            List<dorvefen.crossplatform.core.Devices.Device> baseDevices = deviceService.GetByDiagnostic(diagnostic.Id);
            // The only awaited call; root items choose which part of the device tree the report
            // covers.
            List<dorvefen.crossplatform.core.Sites.DiagnosticRootItem> rootItems = await diagnosticRootItemsService.GetByDiagnosticId(diagnostic.Id);
            List<dorvefen.crossplatform.core.Devices.Device> devices;
            // When root items exist and none of them has ManageAll, the report is limited to those
            // roots and their descendants; otherwise every device of the diagnostic is used.
            if(rootItems.Any() && !rootItems.Any(item => item.ManageAll))
                devices = GetDevicesListByRootIds(baseDevices, rootItems.Select(item => item.DeviceId));
            else
            {
                // No restriction: the whole device list of the diagnostic is used for the charts,
                // lists and tree.
                devices = baseDevices;
            }
            // Top-level context; the lists for imminent danger, substations and the tree are added
            // to it as nested data sources.
            ContextModel model = new ContextModel();

            // The logged-in user supplies the name and email keys, the country for
            // "#Site.Country#", and the country used to look up device images in the tree.
            LoguedUserSettings loguedUser = settingsService.GetCurrentLoguedUser();

            // The country starts as the numeric id in text and is replaced by the code of the
            // matching country in the user's list; e.g. CountryId 33 with no such entry gives
            // "33".
            if (templateDynamicKeys.Contains("#Site.Country#"))
            {
                string countryValue = loguedUser.CountryId.ToString();
                AppUserModel appUser = settingsService.GetAppUser(loguedUser.Login);
                if (appUser.Countries.Any(c => c.Id == loguedUser.CountryId))
                    countryValue = appUser.Countries.First(c => c.Id == loguedUser.CountryId).Code;
                model.AddItem("#Site.Country#", new StringModel(countryValue));
            }

            // The image link is added whenever a name is set, with no check that the file exists,
            // unlike "#Diagnostic.Photo#" below.
            if (!string.IsNullOrWhiteSpace(diagnostic.LocalImageName))
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#siteimage#", new FileLinkModel(storageService.NativePath(diagnostic.LocalImageName)));
            }

            // Both date keys get the same value, the culture's short date pattern for the current
            // local time; an unknown culture name makes the CultureInfo constructor throw.
            CultureInfo ci = new CultureInfo(culture);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Document.DateGeneration#", DateTime.Now.ToString("d", ci));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Date.Now.Short#", DateTime.Now.ToString("d", ci));

            // FullName below always joins first and last name with one space, even when one of
            // them is empty.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#LoguedUser.FirstName#", loguedUser.FirstName);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#LoguedUser.LastName#", loguedUser.LastName);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#LoguedUser.FullName#", $"{loguedUser.FirstName} {loguedUser.LastName}");
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#LoguedUser.Email#", loguedUser.Email);

            // Site fields go in as strings; a null field is still added as a StringModel, so the
            // key is set and gets no translated label.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.Name#", site.Name);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.AccountName#", site.AccountName);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.AccountShortName#", site.AccountShortName);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.City#", site.City);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.GPS#", site.GPS);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.SEAccountId#", site.SEAccountId);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.Street#", site.Street);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.ZipCode#", site.ZipCode);

            // Every chart argument is computed before the key check, so each graph is rendered to
            // a temporary file even when the template does not use its placeholder.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.VisualStatesPieGraph#", GenerateVisualStatePieGraph(devices));
            // The audit type chooses which maintenance definitions count, so the site-level
            // maintenance charts depend on the diagnostic.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.MaintenancesPieGraph#", GenerateMaintenancePieStateGraph(devices, diagnostic.AuditType));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.ObsolescencePieGraph#", GenerateObsoStatePieGraph(devices));
            
            // Bar charts group the same data by report family, with one bar category per family.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.VisualStatesBarGraph#", GenerateVisualStateBarGraph(devices));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.MaintenancesBarGraph#", GenerateMaintenanceBarGraph(devices, diagnostic.AuditType));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Site.ObsolescenceBarGraph#", GenerateObsoStateBarGraph(devices));

            // Diagnostic contact details are stored as plain strings.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Diagnostic.ContactEmail#", diagnostic.ContactEmail);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Diagnostic.ContactName#", diagnostic.ContactName);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Diagnostic.ContactPhone#", diagnostic.ContactPhone);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Diagnostic.WorkorderContactName#", diagnostic.WorkorderContactName);

            // Existence is checked first because GetFileContent throws for a missing file; with no
            // photo the key stays unset and later gets a translated label.
            if (!string.IsNullOrWhiteSpace(diagnostic.LocalImageName) && storageService.Exists(diagnostic.LocalImageName))
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Diagnostic.Photo#", GetFileContent(diagnostic.LocalImageName));
            }

            // The two flags are always opposite, so a template can show either the danger section
            // or the no-danger section.
            bool existDevicesWithImminentDanger = devices.Any(e => e.IsImminentDanger);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.HasImminentDangerDevices#", existDevicesWithImminentDanger);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.HasImminentNoDangerDevices#", !existDevicesWithImminentDanger);

            // The full filtered list is passed with each danger device so its substation can be
            // resolved, even when the substation itself is not in danger.
            if (templateDynamicKeys.Contains("#Site.DangerImminent.DevicesListe#"))
            {
                DataSourceModel datasource = new DataSourceModel();
                List<dorvefen.crossplatform.core.Devices.Device> devicesDI = devices.Where(e => e.IsImminentDanger).ToList();
                foreach (dorvefen.crossplatform.core.Devices.Device device in devicesDI)
                    datasource.Items.Add(GetDeviceContextModel(device, devices, templateDynamicKeys));

                model.AddItem("#Site.DangerImminent.DevicesListe#", datasource);
            }

            if (templateDynamicKeys.Contains("#Postes.Liste#"))
            {
                // Substations are recognised by device type code, using the expertise list of
                // substation types.
                IEnumerable<dorvefen.crossplatform.core.Expertise.ExpDeviceTypeCode> substationDeviceTypes = expertiseService.Expertise.GetAllSubstationDeviceTypeCodes();

                // Substations are ordered by their Ordre value, which sets their order in the
                // report.
                List<dorvefen.crossplatform.core.Devices.Device> postes = devices
                    .Where(e => substationDeviceTypes.Any(x => x.DeviceTypeCode == e.DeviceTypeCode))
                    .OrderBy(e => e.Ordre)
                    .ToList();

                DataSourceModel datasource = new DataSourceModel();
                foreach (var poste in postes)
                    datasource.Items.Add(GetPosteSynthesesContextModel(poste, devices.Where(e => e.PosteId == poste.Id).ToList(), templateDynamicKeys, culture, diagnostic.AuditType));

                model.AddItem("#Postes.Liste#", datasource);
            }

            // Tree is built only when the template asks for it, since it reads a care level value
            // and an image per device.
            if (templateDynamicKeys.Contains("#TreeView#"))
            {
                List<dorvefen.crossplatform.core.Devices.Device> baseDevice;
                // Mirrors the device filter above: with no restriction the tree starts at devices
                // without a parent, otherwise at the selected root devices that are not in another
                // selected root's subtree.
                if (!rootItems.Any() || rootItems.Any(item => item.ManageAll))
                    baseDevice = devices.Where(d => !d.DeviceParentId.HasValue).ToList();
                else
                {
                    baseDevice = devices.Where(d => rootItems.Any(item => item.DeviceId == d.Id) && !devices.Any(p => p.Id == d.DeviceParentId)).ToList();
                }

                // The country is passed down so each level can find device-type images for the
                // user's country.
                DataSourceModel datasource = GenerateTreeViewContext(loguedUser.CountryId, baseDevice, devices);
                model.AddItem("#TreeView#", datasource);
            }

            LoadKeyTranslation(templateDynamicKeys, model, culture);

            return model;
        }

        /// <summary>
        /// Result order is each root followed by its descendants depth-first; e.g. root 1 with
        /// child 2 and grandchild 3 gives [1, 2, 3]. Root ids come in the order of the root items.
        /// </summary>
        private static List<dorvefen.crossplatform.core.Devices.Device> GetDevicesListByRootIds(IList<dorvefen.crossplatform.core.Devices.Device> fullDeviceList, IEnumerable<int> rootIds)
        {
            List<dorvefen.crossplatform.core.Devices.Device> rootDevices = new List<dorvefen.crossplatform.core.Devices.Device>();
            foreach (var rootId in rootIds)
            {
                // The first device with the id is taken; the root is searched only in the
                // diagnostic's devices.
                dorvefen.crossplatform.core.Devices.Device? rootDevice = fullDeviceList.FirstOrDefault(device => device.Id == rootId);
                if (rootDevice != null)
                {
                    rootDevices.Add(rootDevice);
                    // Only a root found in the list adds its descendants; an unknown root id adds
                    // nothing.
                    var directChildren = fullDeviceList.Where(device => device.DeviceParentId == rootId);
                    rootDevices.AddRange(GetAllChildren(fullDeviceList, directChildren.Select(device => device.Id)));
                }
            }
            // A root that lies in another root's subtree is reached twice; each device is kept once.
            return rootDevices.Distinct().ToList();
        }

        /// <summary>
        /// Depth-first walk: each device is followed by its subtree. A parent cycle would never end
        /// the recursion.
        /// </summary>
        static List<dorvefen.crossplatform.core.Devices.Device> GetAllChildren(IList<dorvefen.crossplatform.core.Devices.Device> devices, IEnumerable<int> rootIds)
        {
            // Returns the devices with the given ids, each followed at once by its descendants; an
            // empty id list returns an empty list and ends the recursion.
            List<dorvefen.crossplatform.core.Devices.Device> rootDevices = new List<dorvefen.crossplatform.core.Devices.Device>();
            foreach (var id in rootIds)
            {
                // Where rather than a single lookup, so every device with that id is added (none
                // when the id is unknown).
                rootDevices.AddRange(devices.Where(device => device.Id == id));
                var directChildren = devices.Where(device => device.DeviceParentId == id);
                rootDevices.AddRange(GetAllChildren(devices, directChildren.Select(child => child.Id)));
            }
            return rootDevices;
        }

        /// <summary>
        /// Builds one nested context per device; children are found in the full filtered list and
        /// rendered recursively under "#Children#".
        /// </summary>
        private DataSourceModel GenerateTreeViewContext(int countryId, List<dorvefen.crossplatform.core.Devices.Device> baseDevices, List<dorvefen.crossplatform.core.Devices.Device> devices)
        {
            // One data source per tree level; each entry carries its children as a nested data
            // source.
            DataSourceModel model = new DataSourceModel();
            // The care level property code is looked up again on each recursive call, once for
            // every level of the tree.
            string careLevelPropertyDefCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.CareLevel);

            foreach (dorvefen.crossplatform.core.Devices.Device device in baseDevices)
            {
                ContextModel deviceCxtModel = new ContextModel();
                deviceCxtModel.AddItem("#AssetName#", new StringModel(device.Name));
                // A null value means the device has no care level, which selects the
                // "#HasNoRange#" branch.
                var deviceRange = devicePropertyValuesService.Get(device.Id, careLevelPropertyDefCode);
                if (deviceRange != null)
                {
                    // A care level value with no catalogue entry gives a null label while
                    // "#HasRange#" is still true.
                    string rangeDescription = catalogService.Get(device.DeviceTypeCode, careLevelPropertyDefCode, deviceRange.Value)?.Translation;
                    deviceCxtModel.AddItem("#AssetRange#", new StringModel(rangeDescription));
                    deviceCxtModel.AddItem("#HasRange#", new BoolModel(true));
                    deviceCxtModel.AddItem("#HasNoRange#", new BoolModel(false));
                }
                else
                {
                    deviceCxtModel.AddItem("#HasRange#", new BoolModel(false));
                    deviceCxtModel.AddItem("#HasNoRange#", new BoolModel(true));
                }

                // Children are searched only in the filtered device list, so devices left out by
                // the root filter never show up in the tree.
                List<dorvefen.crossplatform.core.Devices.Device> children = devices.Where(d => d.DeviceParentId.HasValue && d.DeviceParentId.Value == device.Id).ToList();
                if (children.Any())
                {
                    deviceCxtModel.AddItem("#HasChildren#", new BoolModel(true));
                    // Recursion depth equals the tree depth; a cycle in DeviceParentId would never
                    // end.
                    var childContext = GenerateTreeViewContext(countryId, children, devices);
                    deviceCxtModel.AddItem("#Children#", childContext);
                }
                else
                {
                    deviceCxtModel.AddItem("#HasChildren#", new BoolModel(false));
                }

                // The image path depends on device type and country, not on the device, so devices
                // of one type share an image.
                string imagePath = expertiseService.Expertise.GetLocalImagePath(device.DeviceTypeCode, countryId);
                // A device type with no image on disk is shown without one.
                if (storageService.Exists(imagePath))
                {
                    deviceCxtModel.AddItem("#DeviceImage#", GetFileContent(imagePath));
                }

                // Entries keep the order of baseDevices, which is the order of the filtered device
                // list.
                model.Items.Add(deviceCxtModel);
            }

            return model;
        }

        /// <summary>
        /// Keys whose data was skipped, such as a missing photo or a device-level key used only in
        /// nested lists, also come through here and get a label at the top level.
        /// </summary>
        private void LoadKeyTranslation(IEnumerable<string> templateDynamicKeys, ContextModel model, string culture)
        {
            // Runs last so that every template key not already set becomes a translated label; the
            // label key is the placeholder without its surrounding '#' signs, e.g.
            // "#Report.Title#" is looked up as "Report.Title".
            IEnumerable<string> keyMissingTranslation = templateDynamicKeys.Where(dk => !model.Keys.Any(k => k == dk));
            foreach (string key in keyMissingTranslation)
            {
                // The pattern is greedy and allows '#', so the whole key between the first and
                // last '#' is captured.
                Match reportKeyMatch = Regex.Match(key, "#([^)]*)#");
                if (reportKeyMatch.Success)
                {
                    // Groups[1] drops the outer '#' signs, e.g. "Report.Title" from
                    // "#Report.Title#".
                    string variable = reportKeyMatch.Groups[1].Value;
                    // The label is looked up in the requested culture.
                    model.AddItem(key, new StringModel(expertiseLabelsService.GetString(variable, culture)));
                }
            }
        }

        /// <summary>
        /// Builds one substation entry of "#Postes.Liste#"; devices are only the ones assigned to
        /// this substation, and auditType feeds the maintenance charts.
        /// </summary>
        private ContextModel GetPosteSynthesesContextModel(dorvefen.crossplatform.core.Devices.Device poste, IList<dorvefen.crossplatform.core.Devices.Device> devices,
            List<string> templateDynamicKeys, string culture, int auditType)
        {
            // A substation is passed with no poste, so its own name goes into "#Device.PosteName#"
            // and "#Device.Name#" gets an empty string; the line below then overwrites
            // "#Device.Name#" with the substation name.
            ContextModel model = GetDeviceContextModel(poste, posteDevice: null, templateDynamicKeys);

            // The null check guards the name override; the call above has already read poste.Name.
            if (poste != null)
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.Name#", poste.Name);
            }

            // Each label is looked up even when its key is absent from the template, because the
            // argument is evaluated before the key check.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.Diag.Grid.Title.VisualStatus#", expertiseLabelsService.GetString("Report.Diag.Grid.Title.VisualStatus", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.Diag.Grid.Title.Maintenance#", expertiseLabelsService.GetString("Report.Diag.Grid.Title.Maintenance", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.Diag.Grid.Title.Obsolescence#", expertiseLabelsService.GetString("Report.Diag.Grid.Title.Obsolescence", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.IB.Grid.Title.GlobalStatus#", expertiseLabelsService.GetString("Report.IB.Grid.Title.GlobalStatus", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.IB.Grid.Title.StatusByType#", expertiseLabelsService.GetString("Report.IB.Grid.Title.StatusByType", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.IB.Chapter.DiagnosisSummary#", expertiseLabelsService.GetString("Report.IB.Chapter.DiagnosisSummary", culture));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Report.Diag.Chapter.DiagnosisSummary#", expertiseLabelsService.GetString("Report.Diag.Chapter.DiagnosisSummary", culture));
            
            // These charts use only this substation's devices, while the "#Site.*Graph#" keys use
            // the whole filtered list.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.VisualStatesPieGraph#", GenerateVisualStatePieGraph(devices));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.MaintenancesPieGraph#", GenerateMaintenancePieStateGraph(devices, auditType));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.ObsolescencePieGraph#", GenerateObsoStatePieGraph(devices));
            
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.VisualStatesBarGraph#", GenerateVisualStateBarGraph(devices));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.MaintenancesBarGraph#", GenerateMaintenanceBarGraph(devices, auditType));
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Devices.ObsolescenceBarGraph#", GenerateObsoStateBarGraph(devices));

            return model;
        }

        /// <summary>
        /// Resolves the device's substation from the list; a PosteId not in the list is treated as
        /// having no substation.
        /// </summary>
        private ContextModel GetDeviceContextModel(dorvefen.crossplatform.core.Devices.Device device, IEnumerable<dorvefen.crossplatform.core.Devices.Device> devices, IList<string> templateDynamicKeys)
        {
            // Delegates to the overload below once the substation is resolved; the list is
            // searched only when PosteId has a value.
            return GetDeviceContextModel(device, device.PosteId == null ? null : devices.FirstOrDefault(e => e.Id == device.PosteId.Value), templateDynamicKeys);
        }

        /// <summary>
        /// Builds the context for one device; posteDevice decides which name goes to which key.
        /// </summary>
        private ContextModel GetDeviceContextModel(dorvefen.crossplatform.core.Devices.Device device, dorvefen.crossplatform.core.Devices.Device? posteDevice, ICollection<string> templateDynamicKeys)
        {
            ContextModel model = new ContextModel();

            // Without a substation the device's own name is shown as the substation name and
            // "#Device.Name#" stays empty.
            if (posteDevice != null)
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.Name#", device.Name);
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.PosteName#", posteDevice.Name);
            }
            else
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.Name#", string.Empty);
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.PosteName#", device.Name);
            }

            // Comments are added as they are, including null, which keeps the key set.
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.Comment#", device.Comment);
            AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.ImminentDangerComment#", device.ImminentDangerObservation);
            
            
            // The file is checked before reading because GetFileContent throws for a missing file;
            // without a photo the key is simply not set in this entry.
            if (!string.IsNullOrWhiteSpace(device.LocalImageName) && storageService.Exists(device.LocalImageName))
            {
                AddToContextIfKeyExistsInTemplate(templateDynamicKeys, model, "#Device.Photo#", GetFileContent(device.LocalImageName));
            }

            return model;
        }

        /// <summary>
        /// Throws rather than returning empty content, so callers check that the file exists first
        /// when a photo is optional.
        /// </summary>
        private ByteContentModel GetFileContent(string fileName)
        {
            // A file that exists but cannot be read falls through to the same exception as a
            // missing one.
            if (storageService.Exists(fileName))
            {
                if (storageService.TryReadBinaryFile(fileName, out var binFile))
                {
                    return new ByteContentModel(binFile);
                }
            }

            throw new FileNotFoundException($"{fileName} not found.");
        }

        /// <summary>
        /// Pie of quantities per visual state, limited to device types that take a visual
        /// appreciation. A null result means there is no chart.
        /// </summary>
        private ByteContentModel GenerateVisualStatePieGraph(IList<dorvefen.crossplatform.core.Devices.Device> childDevices)
        {
            // Stays null when no device qualifies, so the ByteContentModel returned then wraps no
            // bytes.
            byte[] resultFile = null;
            // Findings of the visual appreciation type give the state codes and their colours.
            IList<dorvefen.crossplatform.core.Expertise.ExpConstat> expConstats = expertiseService.Expertise.GetExpConstatByExpFindingRecType(ExpConstatRecType.VisualAppreciation);

            // Device types that take a visual appreciation; devices of other types are left out of
            // the chart.
            IList<string> deviceTypeCodeVisualState = expertiseService.Expertise.GetDeviceTypeCodeByFindingRecType(ExpConstatRecType.VisualAppreciation);

            // Quantities are summed rather than devices counted; e.g. A ("G", 2), B ("G", 3) and C
            // ("", 1) give G = 5 and grey = 1, so the slices are about 83 % and 17 %.
            List<(string VisualState, int Quantity)> devices = childDevices
                .Where(device => deviceTypeCodeVisualState.Contains(device.DeviceTypeCode))
                .Select(device => (device.VisualStateCode, device.Quantite))
                .ToList();

            if (devices.Any())
            {
                // Totals of zero or less are dropped, so a state with only zero quantities has no
                // slice.
                List<(string VisualState, int Count)> results = devices
                    .GroupBy(x => new { x.VisualState })
                    .Select(y => new ValueTuple<string, int>(y.Key.VisualState, y.Sum(e => e.Quantity)))
                    .Where(e => e.Item2 > 0)
                    .ToList();

                // Keeps only findings that have a total, so slice order follows the finding list;
                // the grey slice is appended last.
                List<(string Code, string Color)> constats = expConstats
                    .Select(e => (Code: e.Code, Color: e.ColorHexaCode))
                    .Distinct()
                    .Where(e => results.Where(f => f.VisualState == e.Code).Select(f => f.Count).Any())
                    .ToList();

                // Devices with no visual state (empty code) get a grey slice, as no finding has
                // that code.
                if (results.Select(e => e.VisualState).Contains(""))
                    constats.Add(new ValueTuple<string, string>("", Grey));

                PieModel chartModel = new PieModel()
                {
                    ShowTitle = false,
                    Title = string.Empty,
                    OutsideLabelFormat = "{2:0} %",
                    ShowPiePartBorder = false,
                    FontSize = 24,
                    Parts = new List<PiePart>()
                };

                // One slice per code and colour; the value is the summed quantity of that state.
                foreach (var expConstat in constats)
                {
                    chartModel.Parts.Add(new PiePart
                    {
                        Label = string.Empty,
                        rgbColor = expConstat.Color,
                        Value = results.Where(f => f.VisualState == expConstat.Code).Sum(f => f.Count)
                    });
                }

                // The chart is exported to a uniquely named temporary PDF and then read back as
                // bytes; the file is deleted afterwards.
                string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                // Every chart is exported at 500 by 350; the returned bytes are the PDF of the
                // chart alone.
                pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                // The result of the read is not checked; if it fails, resultFile is left as the
                // read sets it and the temporary file is still deleted.
                storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                storageService.DeleteFile(tempGeneratedFile);
            }

            return new ByteContentModel(resultFile);
        }
        
        /// <summary>
        /// Bars are per report family, with one coloured series per visual state; only types in the
        /// expertise type list and with visual appreciation count.
        /// </summary>
        private ByteContentModel GenerateVisualStateBarGraph(IList<dorvefen.crossplatform.core.Devices.Device> childDevices)
        {
            byte[] resultFile = null;
            IList<dorvefen.crossplatform.core.Expertise.ExpConstat> expConstats = expertiseService.Expertise.GetExpConstatByExpFindingRecType(ExpConstatRecType.VisualAppreciation);

            IList<string> deviceTypeCodeVisualState = expertiseService.Expertise.GetDeviceTypeCodeByFindingRecType(ExpConstatRecType.VisualAppreciation);

            // The inner join drops devices whose type code is not in DeviceTypeCodes and pairs
            // each device with its report family.
            var devices = childDevices.Join(
                    expertiseService.Expertise.DeviceTypeCodes,
                    device => device.DeviceTypeCode,
                    expDtc => expDtc.DeviceTypeCode,
                    (device, expDtc) => new {device, expDtc})
                .Where(c => deviceTypeCodeVisualState.Contains(c.device.DeviceTypeCode))
                .Select(c => (c.expDtc.ReportFamilyCode, c.device.VisualStateCode, c.device.Quantite))
                .ToList();

            // Each result is (report family, visual state, summed quantity); families become the
            // bar categories in sorted order.
            List<(string Category, string VisualState, double Count)> results = devices
                .GroupBy(x => new { x.VisualStateCode, x.ReportFamilyCode })
                .Select(y => new ValueTuple<string, string, double>(y.Key.ReportFamilyCode, y.Key.VisualStateCode, y.Sum(e => e.Quantite)))
                .ToList();

            // Categories are sorted by family code, and their labels are translated below in that
            // same order, so bar and value positions line up.
            var categories = results.Select(e => e.Category).Distinct().OrderBy(e => e).ToList();

            // With no qualifying device the chart is skipped and a null-byte model is returned.
            if (results.Any())
            {
                // All visual appreciation codes are candidates; series with no quantity are
                // dropped in the loop.
                List<string> constats = expConstats
                    .Select(e => e.Code)
                    .Distinct()
                    .ToList();

                // The empty code is added so that devices with no visual state form a grey series.
                constats.Add(string.Empty);

                // Category labels are looked up by family code with no culture argument.
                BarModel chartModel = new BarModel()
                {
                    ShowTitle = false,
                    Title = string.Empty,
                    FontSize = 24,
                    ShowBarBorder = false,
                    Categories = categories.Select(e => this.expertiseLabelsService.GetString(e)).ToList(),
                    Values = new List<BarSerie>()
                };

                foreach (var constatCode in constats)
                {
                    // One value per category; e.g. families F1 and F2 with G quantities 4 and 0
                    // give [4, 0], which is kept because its sum is 4.
                    List<double> visualStates = categories.Select(e => results.Where(r => r.VisualState == constatCode && r.Category == e).Sum(f => f.Count))
                        .ToList();

                    // Series whose total is zero are skipped so that the legend holds no empty
                    // colours.
                    if (visualStates.Sum() > 0)
                    {
                        // Values are computed again the same way as visualStates, so both lists
                        // hold the same numbers.
                        chartModel.Values.Add(new BarSerie
                        {
                            LabelFormatString = "{0:#;-#;''}",
                            Label = string.Empty,
                            rgbColor = string.IsNullOrWhiteSpace(constatCode)
                                ? Grey
                                : expConstats.FirstOrDefault(e => e.Code == constatCode).ColorHexaCode,
                            Values = categories.Select(e => results.Where(r => r.VisualState == constatCode && r.Category == e).Sum(f => f.Count)).ToList()
                        });
                    }
                }

                // Same temporary-file round trip as the pie chart: export, read back, delete.
                string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                storageService.DeleteFile(tempGeneratedFile);
            }

            return new ByteContentModel(resultFile);
        }

        /// <summary>
        /// Pie of device quantities coloured by the highest maintenance priority each device
        /// reaches for the given audit type.
        /// </summary>
        private ByteContentModel GenerateMaintenancePieStateGraph(IEnumerable<dorvefen.crossplatform.core.Devices.Device> childDevices, int auditType)
        {
            byte[] resultFile = null;
            // A null device list gives an empty chart model at once, without any service call.
            if (childDevices == null)
                return new ByteContentModel(resultFile);

            // Maintenance records are loaded for all device ids in one call.
            var devicesMaintenances = deviceMaintenancesService.Get(childDevices.Select(e => e.Id).ToList());
            // Flattens each maintenance into (device type, finding order, maintenance code,
            // finding code); the finding's Ordre is used as its priority.
            var expMaintsCompleteInfo = expertiseService.Expertise.GetMaintenances(auditType)
                .SelectMany(e => e.Maintenance.Constats.Select(f => (Dtc: e.DeviceTypeCode, P: f.Ordre, Mc: e.Maintenance.MaintenanceCode, Cc: f.Code)))
                .ToList();
            // A maintenance record counts only when its device is in the list, its type is known
            // to the expertise, and its (maintenance code, finding code, type) combination is
            // defined for the audit type; all other records drop out.
            var deviceInformation = devicesMaintenances.Join(childDevices, deviceMaintenance => deviceMaintenance.DeviceId,  device => device.Id, (deviceMaintenance, device) => new {deviceMaintenance, device})
                .Join(expertiseService.Expertise.DeviceTypeCodes,c => c.device.DeviceTypeCode, expDtc => expDtc.DeviceTypeCode, (c, expDtc) => new {link = c, expDtc})
                .Join(expMaintsCompleteInfo,
                      c => (c.link.deviceMaintenance.MaintenanceCode, c.link.deviceMaintenance.ConstatCode, c.link.device.DeviceTypeCode),
                      maintenance => (maintenance.Mc, maintenance.Cc, maintenance.Dtc),
                      (c, maintenance) => new {DeviceId = c.link.device.Id, Quantity = c.link.device.Quantite, Priority = maintenance.P}).ToList();

            // A device with several maintenances counts once, at its highest priority; e.g.
            // priorities 1 and 3 on a device with quantity 2 add 2 to the colour of priority 3.
            var deviceMaintenances = deviceInformation
                .GroupBy(deviceMaintenance => new { deviceMaintenance.DeviceId, deviceMaintenance.Quantity })
                .Select(g => (DeviceId: g.Key.DeviceId, Quantity: g.Key.Quantity, Priority: g.Max(e => e.Priority)))
                .ToList();

            // When no device has a matching maintenance, no chart is drawn, not even a grey one.
            if (deviceMaintenances.Any())
            {
                // Priorities with no entry in MaintenanceAvgColors drop out of the join and appear
                // in no slice.
                List<(string Color, int Count)> results = deviceMaintenances
                    .Join(
                        expertiseService.Expertise.MaintenanceAvgColors,
                        device => device.Priority,
                        expMAvg => expMAvg.MaintenanceAvg,
                        (device, expMAvg) => new { device, expMAvg })
                    .GroupBy(
                        c => new { c.expMAvg.Color },
                        c => c.device)
                    .Select(d => (Color: d.Key.Color, Count: d.Sum(e => e.Quantity)))
                    .Where(e => e.Count > 0)
                    .ToList();

                // Substation and unknown-type devices without any filled maintenance finding count
                // as grey; this only runs when at least one maintained device exists.
                int devicesWithoutMaintenance = childDevices
                    .Join(
                        expertiseService.Expertise.DeviceTypeCodes,
                        device => device.DeviceTypeCode,
                        expDtc => expDtc.DeviceTypeCode,
                        (device, expDtc) => new { device, expDtc })
                    .Where(c => !devicesMaintenances.Any(e => e.DeviceId == c.device.Id && !string.IsNullOrEmpty(e.ConstatCode))
                                && ((ExpDeviceType)c.expDtc.DeviceType == ExpDeviceType.Unknown || (ExpDeviceType)c.expDtc.DeviceType == ExpDeviceType.Substation))
                    .Sum(c => c.device.Quantite);

                // The grey slice is added only when it has a positive quantity.
                if (devicesWithoutMaintenance > 0)
                {
                    results.Add((Grey, devicesWithoutMaintenance));
                }

                if (results.Count > 0)
                {
                    // Colours are made distinct, so if a priority colour equals Grey its quantity
                    // and the grey quantity share one slice.
                    List<string> colors = results.Select(e => e.Color).Distinct().ToList();
                    PieModel chartModel = new PieModel()
                    {
                        ShowTitle = false,
                        OutsideLabelFormat = "{2:0} %",
                        Title = string.Empty,
                        FontSize = 24,
                        ShowPiePartBorder = false,
                        Parts = new List<PiePart>()
                    };

                    // Slice order follows the order in which colours first appear in results, and
                    // grey comes last.
                    foreach (var color in colors)
                    {
                        chartModel.Parts.Add(new PiePart
                        {
                            Label = string.Empty,
                            rgbColor = color,
                            Value = results.Where(e => e.Color == color).Sum(f => f.Count)
                        });
                    }

                    // Same temporary-file round trip: export to a unique name, read back, delete.
                    string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                    pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                    storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                    storageService.DeleteFile(tempGeneratedFile);
                }
            }

            return new ByteContentModel(resultFile);
        }

        /// <summary>
        /// Bar version of the maintenance chart: one category per report family and one series per
        /// priority colour.
        /// </summary>
        private ByteContentModel GenerateMaintenanceBarGraph(IEnumerable<dorvefen.crossplatform.core.Devices.Device> childDevices, int auditType)
        {
            byte[] resultFile = null;
            // A null list returns at once with no bytes and no service calls.
            if (childDevices == null)
                return new ByteContentModel(resultFile);

            // The records and joins match the pie version, so both charts count the same
            // maintenances.
            var devicesMaintenances = deviceMaintenancesService.Get(childDevices.Select(e => e.Id).ToList());
            var expMaintsCompleteInfo = expertiseService.Expertise.GetMaintenances(auditType)
                .SelectMany(e => e.Maintenance.Constats.Select(f => (Dtc: e.DeviceTypeCode, P: f.Ordre, Mc: e.Maintenance.MaintenanceCode, Cc: f.Code))).ToList();

            // Keeps the report family of each device so the quantities can be split into bar
            // categories.
            var deviceInformation = devicesMaintenances.Join(childDevices,
                                                             deviceMaintenance => deviceMaintenance.DeviceId, device => device.Id,
                                                             (deviceMaintenance, device) => new {deviceMaintenance, device})
                .Join(expertiseService.Expertise.DeviceTypeCodes,
                      c => c.device.DeviceTypeCode, expDtc => expDtc.DeviceTypeCode, (c, expDtc) => new {link = c, expDtc})
                .Join(expMaintsCompleteInfo,
                      c => (c.link.deviceMaintenance.MaintenanceCode, c.link.deviceMaintenance.ConstatCode, c.link.device.DeviceTypeCode),
                      maintenance => (maintenance.Mc, maintenance.Cc, maintenance.Dtc),
                      (c, maintenance) => new
                                          {
                                              c.link.device.Id,
                                              c.link.device.DeviceTypeCode,
                                              c.link.device.Quantite,
                                              c.expDtc.ReportFamilyCode,
                                              maintenance.P
                                          }).ToList();

            // Each device is reduced to its highest priority; e.g. priorities 1 and 3 on a device
            // of quantity 2 in family F add 2 to the priority 3 colour in F.
            var deviceMaintenances = deviceInformation
                .GroupBy(deviceMaintenance => new { deviceMaintenance.Id, deviceMaintenance.DeviceTypeCode, deviceMaintenance.Quantite, deviceMaintenance.ReportFamilyCode })
                .Select(g => (DeviceId: g.Key.Id, DeviceTypeCode: g.Key.DeviceTypeCode, Quantity: g.Key.Quantite, Category: g.Key.ReportFamilyCode, Priority: g.Max(e => e.P)))
                .ToList();

            // The list is never null, so this block always runs; an empty result set skips the
            // chart below.
            if (deviceMaintenances != null)
            {
                // Rows are (family, colour, summed quantity); a priority with no entry in
                // MaintenanceAvgColors drops out.
                var results = deviceMaintenances
                    .Join(
                        expertiseService.Expertise.MaintenanceAvgColors,
                        deviceMaintenance => deviceMaintenance.Priority,
                        expMAvg => expMAvg.MaintenanceAvg,
                        (device, expMAvg) => new { device, expMAvg })
                    .GroupBy(
                        c => new { c.expMAvg.Color, c.device.Category },
                        c => c.device)
                    .Select(d => (Category: d.Key.Category, Color: d.Key.Color, Count: d.Sum(e => e.Quantity)))
                    .ToList();


                // Adds grey rows per report family for substation and unknown-type devices with no
                // filled finding, matching the grey slice of the pie chart.
                results.AddRange(childDevices.Join(expertiseService.Expertise.DeviceTypeCodes,
                                     device => device.DeviceTypeCode, expDtc => expDtc.DeviceTypeCode,
                                     (device, expDtc) => new { device, expDtc })
                                      .Where(c => (ExpDeviceType)c.expDtc.DeviceType is ExpDeviceType.Unknown or ExpDeviceType.Substation)
                                      .Where(c =>
                                                 !devicesMaintenances.Any(e =>
                                                                              e.DeviceId == c.device.Id &&
                                                                              !string.IsNullOrEmpty(e.ConstatCode)))
                                      .GroupBy(c => new {c.expDtc.ReportFamilyCode, Color = Grey},
                                               c => c.device)
                                      .Select(g => new ValueTuple<string , string, int>( g.Key.ReportFamilyCode, g.Key.Color, g.Sum(e => e.Quantite) ))
                                      .ToList());

                // A chart is drawn only if at least one maintained or grey row exists.
                if (results.Any())
                {
                    // Families sorted by code become the categories, in the same order as their
                    // translated labels.
                    var categories = results.Select(e => e.Item1).Distinct().OrderBy(e => e).ToList();
                    // Colours are sorted as strings, so series order follows the hex codes and not
                    // priority.
                    var colors = results.Select(e => e.Item2).Distinct().OrderBy(e => e).ToList();

                    // Category labels are looked up by family code with no culture argument.
                    BarModel chartModel = new BarModel()
                    {
                        FontSize = 24,
                        Categories = categories.Select(e => this.expertiseLabelsService.GetString(e)).ToList(),
                        ShowTitle = false,
                        Title = string.Empty,
                        Values = new List<BarSerie>()
                    };

                    // One series per colour; values line up with categories, zero where a family
                    // has no rows of that colour.
                    foreach (var color in colors)
                    {
                        var expMAvgResults = categories.Select(e => results.Where(r => r.Item2 == color && r.Item1 == e).Sum(f => (double)f.Item3)).ToList();

                        // Series whose total is zero are left out, so the legend shows only
                        // colours in use.
                        if (expMAvgResults.Sum() > 0)
                        {
                            chartModel.Values.Add(new BarSerie
                            {
                                LabelFormatString = "{0:#;-#;''}",
                                Label = string.Empty,
                                rgbColor = color,
                                Values = expMAvgResults,
                            });
                        }
                    }

                    // Same temporary-file round trip as the other charts.
                    string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                    pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                    storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                    storageService.DeleteFile(tempGeneratedFile);
                }
            }


            return new ByteContentModel(resultFile);
        }

        /// <summary>
        /// Pie of device quantities per obsolescence code, coloured by the expertise obsolescence
        /// definitions.
        /// </summary>
        private ByteContentModel GenerateObsoStatePieGraph(IList<dorvefen.crossplatform.core.Devices.Device> childDevices)
        {
            byte[] resultFile = null;

            // Devices without an obsolescence code are left out of this pie entirely, unlike the
            // visual-state pie, which shows them in grey.
            List<(string Obsolescence, int Quantity)> devices = childDevices
                .Where(device => !string.IsNullOrWhiteSpace(device.ObsolescenceCode))
                .Select(device => (device.ObsolescenceCode, device.Quantite))
                .ToList();

            // With no device carrying a code, no chart is drawn and the returned model wraps no
            // bytes.
            if (devices.Any())
            {
                // Quantities are summed per code, and totals of zero or less are dropped.
                List<(string Obsolescence, int Count)> results = devices
                    .GroupBy(x => new { x.Obsolescence })
                    .Select(y => new ValueTuple<string, int>( y.Key.Obsolescence, y.Sum(e => e.Quantity) ))
                    .Where(e =>  e.Item2 > 0)
                    .ToList();

                // Codes with no matching result are dropped so that the pie holds no zero slices.
                List<(string Code, string Color)> obsolescenceColors = expertiseService.Expertise.GetExpObso()
                    .Select(e => (Code: e.Code, Color: e.ColorHexaCode))
                    .Distinct()
                    .Where(e => results.Where(f => f.Obsolescence == e.Code).Select(f => f.Count).Any())
                    .ToList();

                // Unlike the other pies, this one sets an inside label position.
                PieModel chartModel = new PieModel()
                {
                    ShowTitle = false,
                    Title = string.Empty,
                    OutsideLabelFormat = "{2:0} %",
                    FontSize = 24,
                    InsideLabelPosition = 0.75,
                    ShowPiePartBorder = false,
                    Parts = new List<PiePart>()
                };

                // Slice order follows GetExpObso; a code with no definition there has no slice.
                foreach (var obsolescence in obsolescenceColors)
                {
                    chartModel.Parts.Add(new PiePart
                    {
                        Label = string.Empty,
                        rgbColor = obsolescence.Color,
                        Value = results.Where(f => f.Obsolescence == obsolescence.Code).Sum(f => f.Count)
                    });
                }

                // Same temporary-file round trip as the other charts.
                string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                storageService.DeleteFile(tempGeneratedFile);
            }

            return new ByteContentModel(resultFile);
        }

        /// <summary>
        /// Only substation and unknown-type devices are counted, grouped by report family and
        /// obsolescence code.
        /// </summary>
        private ByteContentModel GenerateObsoStateBarGraph(IList<dorvefen.crossplatform.core.Devices.Device> childDevices)
        {
            byte[] resultFile = null;
            var devices = childDevices.Join(
                    expertiseService.Expertise.DeviceTypeCodes,
                    device => device.DeviceTypeCode,
                    expDtc => expDtc.DeviceTypeCode,
                    (device, expDtc) => new {device, expDtc})
                .Where(c => (ExpDeviceType)c.expDtc.DeviceType == ExpDeviceType.Substation || (ExpDeviceType)c.expDtc.DeviceType == ExpDeviceType.Unknown)
                .Select(c => (c.expDtc.ReportFamilyCode, c.device.ObsolescenceCode, c.device.Quantite))
                .ToList();
            // Devices with an empty obsolescence code are kept here, so a family whose devices all
            // lack a code still becomes a category, with no bar unless GetExpObso defines that
            // code.
            var results = devices
                .GroupBy(x => new { x.ObsolescenceCode, x.ReportFamilyCode })
                .Select(y => new ValueTuple<string, string, int>( y.Key.ReportFamilyCode, y.Key.ObsolescenceCode, y.Sum(e => e.Quantite) ))
                .ToList();
            // Families sorted by code; their translated labels below keep this order.
            var categories = results.Select(e => e.Item1).Distinct().OrderBy(e => e).ToList();

            // Without any qualifying device no chart is drawn and a null-byte model is returned.
            if (categories.Any())
            {

                // Keeps only codes that have at least one row, so each series has at least one
                // value.
                List<(string Code, string Color)> obsolescenceColors = expertiseService.Expertise.GetExpObso()
                    .Select(e => (Code: e.Code, Color: e.ColorHexaCode))
                    .Distinct()
                    .Where(obsolescence => results.Any(r => r.Item2 == obsolescence.Code && categories.Contains(r.Item1)))
                    .ToList();


                // Category labels are looked up by family code with no culture argument.
                BarModel chartModel = new BarModel()
                {
                    Categories = categories.Select(e => this.expertiseLabelsService.GetString(e)).ToList(),
                    ShowTitle = false,
                    Title = string.Empty,
                    Values = new List<BarSerie>(),
                    FontSize = 24
                };

                // Series are not filtered by their total here, unlike the other bar charts; a row
                // whose total is zero still gives a series.
                foreach (var obsolescence in obsolescenceColors)
                {
                    chartModel.Values.Add(new BarSerie
                    {
                        LabelFormatString = "{0:#;-#;''}",
                        Label = string.Empty,
                        rgbColor = obsolescence.Color,
                        Values = categories.Select(e => results.Where(r => r.Item2 == obsolescence.Code && r.Item1 == e).Sum(f => (double)f.Item3)).ToList()
                    });
                }

                // Same temporary-file round trip as the other charts.
                string tempGeneratedFile = "Temporary/ct-" + Guid.NewGuid().ToString() + ".pdf";
                pdfService.ExportChartPdf(chartModel, storageService.NativePath(tempGeneratedFile), 500, 350);
                storageService.TryReadBinaryFile(tempGeneratedFile, out resultFile);
                storageService.DeleteFile(tempGeneratedFile);
            }

            return new ByteContentModel(resultFile);
        }

        /// <summary>
        /// These overloads add a value only when its key occurs in the template, so unused
        /// placeholders are never set.
        /// </summary>
        private static void AddToContextIfKeyExistsInTemplate(IEnumerable<string> templateDynamicKeys, ContextModel contextToFill, string key, string value)
        {
            // Contains scans the key list once per call, duplicates included.
            if (templateDynamicKeys.Contains(key))
            {
                contextToFill.AddItem(key, new StringModel(value));
            }
        }

        /// <summary>
        /// Chart results come through here; a model wrapping null bytes is still added when the key
        /// is in the template.
        /// </summary>
        private static void AddToContextIfKeyExistsInTemplate(IEnumerable<string> templateDynamicKeys, ContextModel contextToFill, string key, ByteContentModel value)
        {
            if (templateDynamicKeys.Contains(key))
            {
                contextToFill.AddItem(key, value);
            }
        }

        /// <summary>
        /// Boolean values are wrapped in BoolModel for the template's conditional sections.
        /// </summary>
        private static void AddToContextIfKeyExistsInTemplate(IEnumerable<string> templateDynamicKeys, ContextModel contextToFill, string key, bool value)
        {
            if (templateDynamicKeys.Contains(key))
            {
                contextToFill.AddItem(key, new BoolModel(value));
            }
        }

        /// <summary>
        /// Used for the site image, which is passed as a file link with a native path rather than
        /// as embedded bytes.
        /// </summary>
        private static void AddToContextIfKeyExistsInTemplate(IEnumerable<string> templateDynamicKeys, ContextModel contextToFill, string key, FileLinkModel value)
        {
            if (templateDynamicKeys.Contains(key))
            {
                contextToFill.AddItem(key, value);
            }
        }
    }
}
