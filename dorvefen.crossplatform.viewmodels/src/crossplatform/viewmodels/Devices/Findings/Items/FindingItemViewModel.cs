/*
 * Backs one device finding in a list: it holds the finding, its site and an optional expertise
 * finding, and builds the risk and recommendation sub-items only when first needed. TryLoadList
 * loads both lists only while both are empty; it is called when the finding is opened, checked,
 * saved or edited as custom. Checking, comment, picture and custom edits set Updated. Save writes
 * the finding and then its risks and recommendations. A photo sync subscription made by Initialize
 * is dropped after its download arrives or in PrepareClosing. Initialize must run before any other
 * member, since most of them dereference the finding.
 */
using Acr.UserDialogs;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation;
using dorvefen.crossplatform.viewmodels.Photo.Parameters;
using dorvefen.viewmodels;
using dorvefen.viewmodels.Photo;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace dorvefen.crossplatform.viewmodels.Devices.Findings.Items
{
    public class FindingItemViewModel : ExtendViewModel
    {
        #region [ Private properties]

        private readonly IDeviceFindingService deviceConstatsService;
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        private readonly IImageHelper imageHelper;
        private readonly IPhotoSyncService photoSyncService;

        /// <summary>
        /// Set by Initialize; expertiseFinding stays null through the two-argument overload, and
        /// then no expertise risks or recommendations are loaded.
        /// </summary>
        private DeviceFinding finding;
        private Site site;
        private ExpConstat expertiseFinding;

        private bool isChecked;
        private bool findingOpened;
        /// <summary>
        /// Raised just before navigating to the photo manager and cleared by ManagePictureUpdate,
        /// which ignores a result unless it is set.
        /// </summary>
        private bool waitForPicture;

        #endregion

        #region [ Public properties ]

        public string CommentTitleLabel => GetLabel("mobile.view.DeviceConstatsView.Comment");

        public string AddCommentLabel => GetLabel("mobile.dialog.addFindingComment");

        public string OkBtnLabel => GetLabel("mobile.dialog.ok");

        public string CancelBtnLabel => GetLabel("mobile.dialog.cancel");

        /// <summary>
        /// Set by every edit path in this class and never reset here.
        /// </summary>
        public bool Updated { get; private set; }

        public string RiskLabel => GetLabel("mobile.Finding.Risks");

        public string RecommendationLabel => GetLabel("mobile.Finding.Recommendation");

        public string Title { get; private set; }

        /// <summary>
        /// True means the finding is expanded; opening it is what triggers the first list load.
        /// </summary>
        public bool FindingOpened
        {
            get => findingOpened;
            set
            {
                findingOpened = value;
                // Opening triggers a load only the first time, because TryLoadList does nothing
                // once either list has items.
                if (findingOpened)
                    TryLoadList();
                RaisePropertyChanged(nameof(FindingOpened));
            }
        }

        public bool Checked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                // Unlike Select, this setter raises no change notification for Checked.
                PropagateCheckValue();
            }
        }

        public string Comment => finding.Comment;

        public bool HasComment => !string.IsNullOrWhiteSpace(finding.Comment);

        /// <summary>
        /// True when the finding has a server photo id, even if no local file exists yet, or when
        /// its local image file exists in storage.
        /// </summary>
        public bool HasPicture => finding.PhotoId.HasValue || (!string.IsNullOrWhiteSpace(finding.LocalImageName) && storageService.Exists(finding.LocalImageName));

        public bool IsCustom => finding.IsCustom();

        public ObservableCollection<RiskSubItemModel> RiskItems { get; } = new ObservableCollection<RiskSubItemModel>();

        public ObservableCollection<SubItemModel<DeviceRecommandation>> RecommendationsItems { get; } = new ObservableCollection<SubItemModel<DeviceRecommandation>>();

        #endregion

        #region [ Constructors ]

        public FindingItemViewModel(IDeviceFindingService deviceConstatsService,
                                    IDeviceRisksService deviceRisksService,
                                    IDeviceRecommendationsService deviceRecommendationsService,
                                    IImageHelper imageHelper,
                                    IPhotoSyncService photoSyncService)
        {
            this.deviceConstatsService = deviceConstatsService;
            this.deviceRisksService = deviceRisksService;
            this.deviceRecommendationsService = deviceRecommendationsService;
            this.imageHelper = imageHelper;
            this.photoSyncService = photoSyncService;

            EditCustomFindingCommand = new MvxAsyncCommand(UpdateCustomFinding);
        }

        #endregion

        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public IMvxAsyncCommand AddFindingPictureCommand => new MvxAsyncCommand(async () =>
        {
            string imagePath;

            if (HasPicture)
            {
                imagePath = finding.LocalImageName;
            }
            else
            {
                imagePath = site.GetNewImageFilePath();
            }

            waitForPicture = true;

            Logger.Info($"Navigate to PhotoManagerViewModel openning {imagePath}");
            // Passes the finding's id, its server photo id and current local name, and a fresh
            // site image path for a new capture.
            var parameter = new PhotoManagerParameter(finding.Id, finding.PhotoId, finding.LocalImageName, SyncPhotoType.Finding, site.GetNewImageFilePath(), site.Id);
            var result = await navigationService.Navigate<PhotoManagerViewModel, PhotoManagerParameter, PhotoManagerResult>(parameter);

            // ManagePictureUpdate saves a finding that is still new before touching its photo.
            await ManagePictureUpdate(result);
        });

        public IMvxAsyncCommand AddFindingCommentCommand => new MvxAsyncCommand(async () =>
        {
            // The prompt is prefilled with the current comment; if the user cancels, nothing
            // changes.
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
            {
                Title = CommentTitleLabel,
                CancelText = CancelBtnLabel,
                OkText = OkBtnLabel,
                Placeholder = AddCommentLabel,
                Text = Comment
            });

            if (result.Ok)
            {
                // Any accepted text is stored; a blank one makes HasComment false.
                UpdateComment(result.Value);
            }
        });

        public ICommand EditCustomFindingCommand { get; private set; }

        public void Initialize(DeviceFinding finding, Site site)
            => Initialize(finding, null, site);

        /// <summary>
        /// Can be called again on a reused item: the lists are cleared so they reload for the new
        /// finding.
        /// </summary>
        public void Initialize(DeviceFinding finding, ExpConstat expertiseFinding, Site site)
        {
            this.finding = finding;
            this.expertiseFinding = expertiseFinding;
            this.site = site;

            SetTitle();

            // Assigned to the field rather than to Checked, so loading a finding neither sets
            // Updated nor loads the lists.
            isChecked = finding.Checked;

            RiskItems.Clear();
            RecommendationsItems.Clear();

            RaisePropertyChanged(nameof(HasComment));
            RaisePropertyChanged(nameof(HasPicture));

            SetDownloadInProgress();
        }

        private void SetDownloadInProgress()
        {
            // Subscribes only when the photo exists on the server but has no local file yet, that
            // is, while its download is pending.
            if (string.IsNullOrWhiteSpace(finding.LocalImageName) && finding.PhotoId.HasValue)
            {
                photoSyncService.Synchronized += PhotoSyncService_Synchronized;
            }
        }

        private void PhotoSyncService_Synchronized(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // Reacts only to a completed download of a finding photo whose id matches this
            // finding's photo id.
            if (finding?.PhotoId != null &&
                e.QueueItem.Action == SyncAction.Download &&
                e.QueueItem.PhotoType == SyncPhotoType.Finding &&
                e.QueueItem.PhotoId == finding.PhotoId)
            {
                var storedFinding = deviceConstatsService.GetById(finding.Id);
                if (storedFinding != null)
                {
                    // The in-memory finding takes the local file name from the stored record and
                    // keeps its own photo id.
                    finding.SetImageFilePath(storedFinding.LocalImageName, finding.PhotoId, false);
                }
                else
                {
                    Logger.Error($"Finding item - Synchronized photo - Unknown finding, ID : {finding.Id}");
                }

                // Unsubscribes after the matching event whether or not the stored finding was
                // found.
                photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
            }
        }

        /// <summary>
        /// Loads the lists first so that expertise items built in memory are also saved. An Id of 0
        /// marks a record not yet stored: for example, a stored risk with Id 5 and a new one with
        /// Id 0 lead to an insert of the new risk and an update of risk 5. Finding updates leave
        /// out the photo sync properties.
        /// </summary>
        public async Task Save()
        {
            TryLoadList();

            if (finding.Id == 0)
                deviceConstatsService.Insert(finding);
            else
                deviceConstatsService.UpdateExcept(finding, DeviceFinding.SyncPhotoProperties());

            await deviceRisksService.InsertAllAsync(RiskItems.Select(r => r.BaseItem).Where(r => r.Id == 0).ToList());
            await deviceRisksService.UpdateAllAsync(RiskItems.Select(r => r.BaseItem).Where(r => r.Id != 0).ToList());

            await deviceRecommendationsService.InsertAllAsync(RecommendationsItems.Select(r => r.BaseItem).Where(r => r.Id == 0).ToList());
            await deviceRecommendationsService.UpdateAllAsync(RecommendationsItems.Select(r => r.BaseItem).Where(r => r.Id != 0).ToList());
        }

        /// <summary>
        /// Only custom risks were hooked to OnPersonalRiskChanged. In C#, removing a handler that
        /// is not attached does nothing, so the photo sync unsubscribe is harmless if it already
        /// happened.
        /// </summary>
        public void PrepareClosing()
        {
            foreach (var risk in RiskItems.Where(r => r.BaseItem.IsCustom()))
            {
                risk.PersonalRiskUpdated -= OnPersonalRiskChanged;
            }
            photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
        }

        /// <summary>
        /// Same effect as the Checked setter, plus a change notification so the view refreshes.
        /// </summary>
        public void Select(bool value)
        {
            isChecked = value;
            PropagateCheckValue();
            RaisePropertyChanged(() => Checked);
        }

        public void UpdateComment(string comment)
        {
            finding.Comment = comment;
            Updated = true;
            RaisePropertyChanged(nameof(HasComment));
        }

        private void LoadRisks()
        {
            // Expertise risks are added first and custom risks after them.
            RiskItems.Clear();

            LoadExpertiseRisks();
            LoadCustomRisks();
        }

        private void LoadExpertiseRisks()
        {
            if (expertiseFinding == null)
                return;

            var deviceRisks = deviceRisksService.GetByDevice(finding.DeviceId);

            foreach (var risk in expertiseFinding.Risques)
            {
                // Links each expertise risk to the device's stored risk with the same code,
                // ignoring case.
                var deviceRisk = deviceRisks.FirstOrDefault(d => risk.Code.Equals(d.RisqueCode, StringComparison.OrdinalIgnoreCase));

                if (deviceRisk == null)
                {
                    // When no stored risk matches, a new one is built from the expertise code, the
                    // finding type and the expertise person-risk flag; it is stored only when Save
                    // runs.
                    deviceRisk = new DeviceRisque(finding.DeviceId, null, risk.Code, null, null, finding.ConstatType, false, risk.PersonRisk);
                }

                var viewModel = Mvx.IoCProvider.IoCConstruct<RiskSubItemModel>();
                // The row title is the expertise label for the risk code.
                viewModel.Initialize(deviceRisk, expertiseLabelsService.GetString(deviceRisk.RisqueCode));

                RiskItems.Add(viewModel);
            }
        }

        private void LoadRecommendations()
        {
            RecommendationsItems.Clear();

            LoadExpertiseRecommendations();
            LoadCustomRecommendations();
        }

        private void LoadExpertiseRecommendations()
        {
            if (expertiseFinding == null)
                return;

            var deviceRecommendations = deviceRecommendationsService.GetByDevice(finding.DeviceId);

            foreach (var recommendation in expertiseFinding.Recommandations)
            {
                // Unlike risks, recommendation codes are matched with plain equality, so case
                // matters.
                var deviceRecommendation = deviceRecommendations.FirstOrDefault(e => e.RecommandationCode == recommendation.Code);

                if (deviceRecommendation == null)
                {
                    deviceRecommendation = new DeviceRecommandation(finding.DeviceId, null, recommendation.Code, null, null, finding.ConstatType, false);
                }

                var viewModel = Mvx.IoCProvider.IoCConstruct<SubItemModel<DeviceRecommandation>>();
                viewModel.Initialize(deviceRecommendation, expertiseLabelsService.GetString(deviceRecommendation.RecommandationCode));

                RecommendationsItems.Add(viewModel);
            }
        }

        private void LoadCustomRecommendations()
        {
            if (!finding.IsCustom())
                return;

            // Custom recommendations are looked up by device and by the finding's custom key, and
            // their custom value is used as the title.
            var customRecommendations = deviceRecommendationsService.GetByDeviceAndKey(finding.DeviceId, finding.CustomKey);

            foreach (var recommendation in customRecommendations)
            {
                var viewModel = Mvx.IoCProvider.IoCConstruct<SubItemModel<DeviceRecommandation>>();
                viewModel.Initialize(recommendation, recommendation.CustomValue);

                RecommendationsItems.Add(viewModel);
            }
        }

        private void LoadCustomRisks()
        {
            if (!finding.IsCustom())
                return;

            // Custom risks are found the same way, by device and custom key.
            var customRisks = deviceRisksService.GetByDeviceAndKey(finding.DeviceId, finding.CustomKey);

            foreach (var risk in customRisks)
            {
                var viewModel = Mvx.IoCProvider.IoCConstruct<RiskSubItemModel>();
                viewModel.Initialize(risk, risk.CustomValue);
                // Only custom risks can toggle personal risk, so only they are hooked to mark this
                // finding as updated.
                viewModel.PersonalRiskUpdated += OnPersonalRiskChanged;

                RiskItems.Add(viewModel);
            }
        }

        private void OnPersonalRiskChanged(object sender, EventArgs e)
        {
            Updated = true;
        }

        private void PropagateCheckValue()
        {
            Updated = true;
            finding.Checked = isChecked;

            // The lists are loaded first so the checked state reaches every risk and
            // recommendation, not only the ones already shown.
            TryLoadList();
            foreach (var recommendation in RecommendationsItems)
                recommendation.BaseItem.Checked = isChecked;

            foreach (var risk in RiskItems)
                risk.BaseItem.Checked = isChecked;
        }

        /// <summary>
        /// A finding that is still new is saved first so it has an Id before its photo is deleted
        /// or uploaded. A removal deletes the synced photo and the file, then clears the finding's
        /// image in the callback. A change stores the new local path with no server id and queues
        /// an upload. If neither happened, only HasPicture is refreshed.
        /// </summary>
        private async Task ManagePictureUpdate(PhotoManagerResult photoResult)
        {
            if (!waitForPicture)
            {
                return;
            }

            if (finding.Id == 0)
            {
                await Save();
            }

            waitForPicture = false;

            if (photoResult.PhotoRemoved)
            {
                photoSyncService.Delete(site.Id, finding, false);
                imageHelper.DeletePicture(photoResult.Path, () => finding.DeleteImage());

                Updated = true;
            }
            else if (photoResult.PhotoHasChanged)
            {
                finding.SetImageFilePath(photoResult.Path, null, true);
                photoSyncService.Upload(finding, site);

                Updated = true;
            }

            RaisePropertyChanged(nameof(HasPicture));
        }

        /// <summary>
        /// A finding with no constat code is custom and shows its custom value; otherwise the title
        /// is the expertise label for the code.
        /// </summary>
        private void SetTitle()
        {
            if (string.IsNullOrEmpty(finding.ConstatCode))
            {
                Title = finding.CustomValue;
            }
            else
            {
                Title = expertiseLabelsService.GetString(finding.ConstatCode);
            }
            RaisePropertyChanged(nameof(Title));
        }

        /// <summary>
        /// Only the first risk and the first recommendation are offered for editing, with their
        /// current titles prefilled. A cancel changes nothing. Otherwise the finding's custom value
        /// and each edited item's custom value and shown title are updated.
        /// </summary>
        private async Task UpdateCustomFinding()
        {
            TryLoadList();

            var risk = RiskItems.FirstOrDefault();
            var recommendation = RecommendationsItems.FirstOrDefault();

            var parameter = new CustomItemParameter()
            {
                BaseCode = "mobile.view.CustomFinding",
                PageTitle = "mobile.view.UpdateCustomFinding",
                BaseValue = Title,
                RiskValue = risk?.Title,
                RecommendationValue = recommendation?.Title
            };

            Logger.Info($"Navigate to {nameof(CustomFindingViewModel)}, Update of finding {finding.Id}");
            var result = await navigationService.Navigate<CustomFindingViewModel, CustomItemParameter, CustomItemResult>(parameter);

            if (result.Cancelled)
            {
                return;
            }

            finding.CustomValue = result.BaseValue;
            SetTitle();

            if (risk != null)
            {
                risk.BaseItem.CustomValue = result.RiskValue;
                risk.UpdateTitle(result.RiskValue);
            }

            if (recommendation != null)
            {
                recommendation.BaseItem.CustomValue = result.RecommendationValue;
                recommendation.UpdateTitle(result.RecommendationValue);
            }

            Updated = true;
        }

        private void TryLoadList()
        {
            // If a finding has neither risks nor recommendations, the lists stay empty and every
            // call queries again.
            if (!RiskItems.Any() && !RecommendationsItems.Any())
            {
                LoadRisks();
                LoadRecommendations();
            }
        }
    }
}
