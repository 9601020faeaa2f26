/*
 * Lets the user pick a culture and a report template for one site, then generates that site's PDF
 * report and copies it to a fixed file name. Initialize loads the site from the navigation
 * parameter and its diagnostic, then fills the template cache and the culture list. Setting
 * SelectedCultureCode rebuilds Templates and picks a default SelectedTemplate, so the culture must
 * be chosen before the template. Generation writes the PDF to the site's own report path, saves
 * that path on the site, tracks an event and copies the file to Report.pdf under the file store
 * root.
 */
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.Reporting;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels;
using MvvmCross.Commands;
using MvvmCross.Plugin.File;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.viewmodels.Sites
{
    /// <summary>
    /// The int navigation parameter is the site id that Initialize looks up.
    /// </summary>
    public class ExportPdfViewModel : ExtendViewModel<int>
    {
        private readonly IPreReportPdfHelper preReportPdfHelper;
        private readonly ISitesService sitesService;
        private readonly IDiagnosticsService diagnosticsService;
        /// <summary>
        /// Starts with a slash because it is appended to ExportPdfReportPath by plain string
        /// concatenation, not Path.Combine.
        /// </summary>
        private const string ReportFileName = "/Report.pdf";
        /// <summary>
        /// The same toast key is shown when generation fails and when the copy fails.
        /// </summary>
        private const string ErrorCode = "mobile.view.SiteArborescenceViewModel.GeneratingReportError";
        private const string CultureEventCode = "Culture";
        private const string TemplateEventCode = "ReportTemplate";

        public string SelectedCultureCode
        {
            get => selectedCultureCode;
            set
            {
                // UpdateAvailableTemplates runs right after the field is set, so Templates and
                // SelectedTemplate always match the new culture before any notification is raised.
                selectedCultureCode = value;
                UpdateAvailableTemplates();
                RaisePropertyChanged();
                GenerateReportCommand.RaiseCanExecuteChanged();
            }
        }

        public ExportTemplateModel SelectedTemplate
        {
            get => selectedTemplate;
            set
            {
                selectedTemplate = value;
                RaisePropertyChanged();
                GenerateReportCommand.RaiseCanExecuteChanged();
            }
        }

        public string ExportPdfReportPath { get; set; }

        public string ExportPdfLabel
        {
            get => GetLabel("mobile.view.exportpdfview.exportbtn");
        }

        public string LblOk
        {
            get => GetLabel("mobile.dialog.ok");
        }

        public string LblCulture
        {
            get => GetLabel("mobile.view.exportpdfview.lblculture");
        }

        public string LblTemplate
        {
            get => GetLabel("mobile.view.exportpdfview.lbltemplate");
        }

        public string LblButtonBack
        {
            get => GetLabel("mobile.view.exportpdfview.lblclose");
        }

        private Site site;
        private Diagnostic diagnostic;
        /// <summary>
        /// Holds every template the user's rights allow for the diagnostic's audit type; each
        /// culture change filters this list and does not query again.
        /// </summary>
        private readonly List<ExpJsonTemplate> jsonTemplates = new List<ExpJsonTemplate>();
        private string selectedCultureCode;
        private ExportTemplateModel selectedTemplate;

        public MvxObservableCollection<string> Cultures { get; } = new MvxObservableCollection<string>();
        public MvxObservableCollection<ExportTemplateModel> Templates { get; } = new MvxObservableCollection<ExportTemplateModel>();

        public ExportPdfViewModel(IPreReportPdfHelper preReportPdfHelper, IMvxFileStore storageService, ISitesService sitesService, IDiagnosticsService diagnosticsService)
        {
            this.preReportPdfHelper = preReportPdfHelper;
            this.sitesService = sitesService;
            this.diagnosticsService = diagnosticsService;

            // The native path of an empty relative path is the file store root, which is where
            // Report.pdf is copied after generation.
            ExportPdfReportPath = storageService.NativePath(string.Empty);

            // Whether the command can run is checked again each time either selection setter calls
            // RaiseCanExecuteChanged.
            GenerateReportCommand = new MvxAsyncCommand(GenerateReportExecute, GenerateReportCanExecute);
        }

        public IMvxAsyncCommand GenerateReportCommand { get; }

        public override async Task Initialize()
        {
            await base.Initialize();
            site = sitesService.GetById(parameter);
            // The diagnostic has to be loaded before SetCulturesTemplates, because its AuditType
            // filters the templates and chooses the default one.
            diagnostic = diagnosticsService.GetBySite(site.Id);
            PageTitle = GetLabel("mobile.view.exportpdfview.title");

            SetCulturesTemplates();
        }

        private void SetCulturesTemplates()
        {
            var hasDiagAccess = LoguedUser.HasRight("mobile.site.prereport.pdf.diagnostic");
            var hasReleveAccess = LoguedUser.HasRight("mobile.site.prereport.pdf.releve");

            jsonTemplates.Clear();
            jsonTemplates.AddRange(expertiseService.Expertise.GetReportTemplates(diagnostic.AuditType, hasDiagAccess, hasReleveAccess));

            // Cultures come from the cached templates with duplicates removed, e.g. templates in
            // fr, fr and en give the list fr, en.
            Cultures.ReplaceWith(jsonTemplates.Select(j => j.CultureCode).Distinct());

            // The user's own culture is preferred when a template exists for it; otherwise the
            // first culture is used, or null when there are no templates, which leaves Templates
            // empty and the command disabled.
            if (Cultures.Any(c => c == LoguedUser.Culture))
            {
                SelectedCultureCode = LoguedUser.Culture;
            }
            else
            {
                SelectedCultureCode = Cultures.FirstOrDefault();
            }
        }

        private void UpdateAvailableTemplates()
        {
            // Clearing comes before the blank check so that templates from an earlier culture do
            // not remain when the culture is cleared.
            Templates.Clear();
            if (string.IsNullOrWhiteSpace(selectedCultureCode))
            {
                return;
            }

            // Cultures are compared without regard to case, and each label is translated into the
            // selected culture, not the user's culture.
            var templates = jsonTemplates
                .Where(j => j.CultureCode.Equals(selectedCultureCode, StringComparison.OrdinalIgnoreCase))
                .Select(t => new ExportTemplateModel(t.AuditTypeCode, t.TemplateTypeCode, expertiseLabelsService.GetString(t.TemplateTypeCode, selectedCultureCode), t.TemplateFileName));
            Templates.AddRange(templates);

            // The first template whose audit type matches the diagnostic is selected by default;
            // if none matches the result is null and the user has to pick one.
            SelectedTemplate = Templates.FirstOrDefault(e => e.AuditTypeCode == diagnostic.AuditType);
        }

        private bool GenerateReportCanExecute()
        {
            return !string.IsNullOrWhiteSpace(selectedCultureCode) && selectedTemplate != null;
        }

        private async Task GenerateReportExecute()
        {
            // If storage permission is refused, the method returns before the progress message is
            // shown.
            var hasPermission = await EnsureStoragePermissionGranted();
            if (!hasPermission)
            {
                return;
            }

            TranslateShowProgressMessage("mobile.view.SiteArborescenceViewModel.GeneratingReport");

            // The path depends on the site, and its folder is created first so the generator can
            // write the file there.
            var reportPath = storageService.NativePath(site.GetNewReportFilePath());
            storageService.EnsureFolderExists(Path.GetDirectoryName(reportPath));

            var isPdfCreated = await TryGenerateReport(reportPath);
            if (isPdfCreated)
            {
                // The site keeps the new local path only when generation succeeded.
                site.LocalPdfFileName = reportPath;
                sitesService.Update(site);

                this.TrackEvent("Report generated", GetReportEventProperties());

                // The copy runs after the site is saved, so if the copy fails a toast is shown but
                // the site still points to the generated file.
                CopyReportToPublicFolder(reportPath);
            }
            else
            {
                TranslateShowToast(ErrorCode);
            }

            HideProgressMessage();
        }

        private void CopyReportToPublicFolder(string reportPath)
        {
            // Overwrite is true, so each export replaces the Report.pdf left by the previous one.
            if (!storageService.TryCopy(reportPath, ExportPdfReportPath + ReportFileName, true))
            {
                TranslateShowToast(ErrorCode);
            }
        }

        private async Task<bool> TryGenerateReport(string reportPath)
        {
            try
            {
                // Task.Run moves generation off the calling thread; any exception is tracked with
                // the culture and template properties and turned into false, which shows the error
                // toast.
                return await Task.Run(async () => await preReportPdfHelper.GenerateReleveReport(
                    reportPath,
                    selectedTemplate.TemplateFileName,
                    site.Id,
                    selectedCultureCode));
            }
            catch (Exception ex)
            {
                Error.Track(Error.Create(ex).WithParameters(GetReportEventProperties()));
                return false;
            }
        }

        /// <summary>
        /// Both the success event and the error tracking use these properties; the code reads
        /// selectedTemplate.Code, which the can-execute check keeps from being null.
        /// </summary>
        private IDictionary<string, string> GetReportEventProperties()
        {
            return new Dictionary<string, string>()
            {
                { CultureEventCode, selectedCultureCode },
                { TemplateEventCode, selectedTemplate.Code },
                { "ExpVersionId", expertiseService.Expertise.ExpVersionId.ToString() }
            };
        }
    }

    /// <summary>
    /// Holds one template entry for the picker; its values are set only in the constructor, and
    /// ToString returns Label so a bound list shows the translated name.
    /// </summary>
    public class ExportTemplateModel
    {
        public int AuditTypeCode { get; private set; }
        public string Code { get; private set; }
        public string Label { get; private set; }
        public string TemplateFileName { get; private set; }

        public ExportTemplateModel(int auditTypeCode, string code, string label, string templateFileName)
        {
            AuditTypeCode = auditTypeCode;
            Code = code;
            Label = label;
            TemplateFileName = templateFileName;
        }

        public override string ToString() => Label;
    }
}
