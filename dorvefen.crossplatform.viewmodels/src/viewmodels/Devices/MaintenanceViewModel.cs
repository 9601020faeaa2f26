/*
 * Backs a screen that edits one maintenance record of a device. Initialize loads the device, the
 * expertise catalogue of maintenance types for its device type and audit type, and the device's
 * existing records. It then either edits the record named by the parameter or builds a new one.
 * Bound properties write straight into currentMaintenance, and two label-keyed dictionaries turn
 * the shown labels back into codes and values. Picking a type rebuilds the findings list, and
 * SelectVisualStateCommand picks a finding. Closing saves the record, deletes risks and
 * recommendations tied to a replaced finding, and returns the maintenance code to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace dorvefen.viewmodels.Devices
{
	/// <summary>
	/// Takes a MaintenanceParameter on navigation and returns a string result, the maintenance
	/// code, when closed.
	/// </summary>
	public class MaintenanceViewModel : dorvefen.crossplatform.viewmodels.ExtendViewModel<MaintenanceParameter, string>
	{
		/// <summary>
		/// Finding code as it was at load, before any edit; CloseExecute compares it with the
		/// current one to decide whether stale risks and recommendations must be deleted.
		/// </summary>
		string oldMaintenanceConstatcode;
		/// <summary>
		/// Maintenance code as it was at load; CleanOldMaintenanceDatas looks up the findings of
		/// this type, not the current one.
		/// </summary>
		string oldMaintenanceCode;
		private Device device;
		/// <summary>
		/// The record being edited; every bound property reads and writes it directly, and it is
		/// the object handed to SaveMaintenance.
		/// </summary>
		DeviceMaintenance currentMaintenance;
		private readonly IDeviceMaintenancesService deviceMaintenancesService;
		private readonly IDeviceRisksService deviceRisksService;
		private readonly IDeviceRecommendationsService deviceRecommendationsService;
		private readonly IDevicesService devicesService;
		private readonly ISitesHelper sitesHelper;
		/// <summary>
		/// Catalogue entries for the device type and audit type; SetVisualStates looks up findings
		/// here and InitMaintenanceCodes builds the offered types from it.
		/// </summary>
		private List<ExpMaintenance> maintenances;
		/// <summary>
		/// Maps a shown type label back to its maintenance code; the setter of
		/// SelectedMaintenanceType accepts only its keys.
		/// </summary>
		private readonly Dictionary<string, string> maintenancesTypesIndex = new Dictionary<string, string>();
		private ObservableCollection<string> maintenanceTypes = new ObservableCollection<string>();
		/// <summary>
		/// Maps a shown frequency label to the enum's integer value; only the getter of
		/// MaintenanceFrequencies fills it.
		/// </summary>
		private readonly Dictionary<string, int> frequenciesIndex = new Dictionary<string, int>();
		private readonly ObservableCollection<string> maintenanceFrequencies = new ObservableCollection<string>();
		private ObservableCollection<VisualStateItemViewModel> visualStates = new ObservableCollection<VisualStateItemViewModel>();

		public MaintenanceViewModel(
			IExpertiseService expertiseService,
			IDeviceRisksService deviceRisksService,
			IDeviceRecommendationsService deviceRecommendationsService,
			IDeviceMaintenancesService deviceMaintenancesService,
			IDevicesService devicesService,
			ISitesHelper sitesHelper)
		{
			this.deviceMaintenancesService = deviceMaintenancesService;
			this.deviceRisksService = deviceRisksService;
			this.deviceRecommendationsService = deviceRecommendationsService;
			this.devicesService = devicesService;
			this.sitesHelper = sitesHelper;
		}
		public override async Task Initialize()
		{
			await base.Initialize();

			device = devicesService.GetById(parameter.DeviceId);

			PageTitle = GetLabel("mobile.view.DeviceMaintenanceDetailView.PageTitle");

			maintenances = expertiseService.Expertise.GetMaintenances(device.DeviceTypeCode, parameter.AuditType);
			var deviceMaintenances = deviceMaintenancesService.Get(device.Id);
			// A given code means edit: reuse the device's record with that code, or start a new
			// one for that code when the device has none.
			if (!string.IsNullOrWhiteSpace(parameter.MaintenanceCode))
			{
				currentMaintenance = deviceMaintenances.FirstOrDefault(e => e.MaintenanceCode == parameter.MaintenanceCode);
				if (currentMaintenance != null)
				{
					MaintenanceTypes.Add(expertiseLabelsService.GetString(currentMaintenance.MaintenanceCode));
					maintenancesTypesIndex.Add(expertiseLabelsService.GetString(currentMaintenance.MaintenanceCode), currentMaintenance.MaintenanceCode);
				}
				else
				{
					MaintenanceTypes.Add(expertiseLabelsService.GetString(parameter.MaintenanceCode));
					maintenancesTypesIndex.Add(expertiseLabelsService.GetString(parameter.MaintenanceCode), parameter.MaintenanceCode);
					// A new record starts with the TXR10Years frequency, as does the code-less one
					// below.
					currentMaintenance = new DeviceMaintenance { DeviceId = parameter.DeviceId, MaintenanceCode = parameter.MaintenanceCode, Frequence = (int)MaintenanceFrequence.TXR10Years };
				}

				SetVisualStates(parameter.MaintenanceCode);
			}
			else
			{
				currentMaintenance = new DeviceMaintenance { DeviceId = parameter.DeviceId, Frequence = (int)MaintenanceFrequence.TXR10Years };
			}
			// Captured after both branches, so a new record starts from its own values; the type
			// setter and the command change these fields later.
			oldMaintenanceConstatcode = currentMaintenance.ConstatCode;
			oldMaintenanceCode = currentMaintenance.MaintenanceCode;
			// Must run after currentMaintenance exists, because it filters by its code and may
			// fill it.
			InitMaintenanceCodes(deviceMaintenances);
			// A mandatory entry keeps its type; the picker is only editable otherwise.
			CanEditType = !parameter.IsMandatory;
		}

		/// <summary>
		/// Offers types beyond the one Initialize added, and mandatory catalogue types are never
		/// offered. With no records on the device, only the current code is skipped; with records,
		/// every type already recorded is skipped, so a device holds each type once.
		/// </summary>
		private void InitMaintenanceCodes(IList<DeviceMaintenance> deviceMaintenances)
		{
			var mandatoryMaintenances = expertiseService.Expertise.GetMaintenancesMandatoryForTXR(device.DeviceTypeCode, parameter.AuditType);
			if (!deviceMaintenances.Any())
			{
				foreach (ExpMaintenance maint in maintenances)
				{
					if (!mandatoryMaintenances.Any(h => h.MaintenanceCode == maint.MaintenanceCode) &&
						maint.MaintenanceCode != currentMaintenance.MaintenanceCode)
					{
						MaintenanceTypes.Add(expertiseLabelsService.GetString(maint.MaintenanceCode));
						// Dictionary.Add throws if two codes share the same label. The edited code,
						// already added in Initialize, is skipped.
						maintenancesTypesIndex.Add(expertiseLabelsService.GetString(maint.MaintenanceCode), maint.MaintenanceCode);
					}
				}
				// Shows the findings of the first index entry; when Initialize added the edited
				// code, that entry is the edited code.
				SetVisualStates(maintenancesTypesIndex.First().Value);
			}
			else
			{
				foreach (ExpMaintenance maint in maintenances)
				{
					if (!deviceMaintenances.Any(t => t.MaintenanceCode == maint.MaintenanceCode) &&
						!mandatoryMaintenances.Any(h => h.MaintenanceCode == maint.MaintenanceCode))
					{
						maintenancesTypesIndex.Add(expertiseLabelsService.GetString(maint.MaintenanceCode), maint.MaintenanceCode);
						MaintenanceTypes.Add(expertiseLabelsService.GetString(maint.MaintenanceCode));
					}
				}
			}

			// A new entry defaults to the first offered type. This throws if nothing is offered.
			// SetVisualStates runs again because the code only now exists.
			if (string.IsNullOrWhiteSpace(currentMaintenance.MaintenanceCode))
			{
				currentMaintenance.MaintenanceCode = maintenancesTypesIndex.First().Value;
				SetVisualStates(maintenancesTypesIndex.First().Value);
			}
		}

		public string LblCancel { get { return GetLabel("mobile.dialog.cancel"); } }
		public string LblReset { get { return GetLabel("mobile.dialog.reset"); } }
		public string LblOk { get { return GetLabel("mobile.dialog.ok"); } }
		public string LblTypeMaintenance { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblTypeMaintenance"); } }
		public string LblDateLastMaintenance { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblDateLastMaintenance"); } }
		public string LblFrequency { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblFrequency"); } }
		public string LblMadeBy { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblMadeBy"); } }
		public string LblMaintenanceStatus { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblMaintenanceStatus"); } }
		public string LblComment { get { return GetLabel("mobile.view.DeviceMaintenanceDetailView.LblComment"); } }

		public ObservableCollection<string> MaintenanceTypes
		{
			get { return maintenanceTypes; }
			set
			{
				maintenanceTypes = value;
				RaisePropertyChanged(() => MaintenanceTypes);
			}
		}


		/// <summary>
		/// The getter shows the label of the current code; the setter ignores any label not in the
		/// index.
		/// </summary>
		public string SelectedMaintenanceType
		{
			get
			{
				return expertiseLabelsService.GetString(currentMaintenance.MaintenanceCode);
			}
			set
			{
				if (maintenancesTypesIndex.ContainsKey(value))
				{
					currentMaintenance.MaintenanceCode = maintenancesTypesIndex[value];
					SetVisualStates(maintenancesTypesIndex[value]);
					// Finding codes belong to a type, so a type change drops the chosen finding;
					// if a finding was set at load, this makes CloseExecute clean up its data.
					currentMaintenance.ConstatCode = null;
					RaisePropertyChanged(() => SelectedMaintenanceType);
				}
			}
		}
		/// <summary>
		/// Set once in Initialize; no change notification is raised.
		/// </summary>
		public bool CanEditType { get; set; }

		/// <summary>
		/// A blank date shows a placeholder label; the setter stores the typed text as is.
		/// </summary>
		public string DateLastMaintenance
		{
			get
			{
				if (string.IsNullOrWhiteSpace(currentMaintenance.Date))
				{
					return GetLabel("mobile.view.DeviceMaintenanceDetailView.defaultDate");
				}
				return currentMaintenance.Date;
			}
			set
			{
				currentMaintenance.Date = value;
				RaisePropertyChanged(() => DateLastMaintenance);
			}
		}

		public ObservableCollection<string> MaintenanceFrequencies
		{
			get
			{
				// Built on first read; until then frequenciesIndex is empty and
				// SelectedFrequency's setter ignores every value. Example: TXR10Years becomes the
				// label of key mobile.frequency.TXR10Years, mapped to its integer. Two values
				// sharing a label would make Dictionary.Add throw.
				if (!maintenanceFrequencies.Any())
				{
					foreach (var value in Enum.GetValues(typeof(MaintenanceFrequence)))
					{
						maintenanceFrequencies.Add(GetLabel($"mobile.frequency.{value.ToString()}"));
						frequenciesIndex.Add(GetLabel($"mobile.frequency.{value.ToString()}"), (int)value);
					}
				}
				return maintenanceFrequencies;
			}
		}

		public string SelectedFrequency
		{
			get
			{
				// Turns the stored integer back into the enum name to rebuild the same label key
				// the list uses, so the shown selection matches a list entry.
				return GetLabel($"mobile.frequency.{Enum.GetName(typeof(MaintenanceFrequence), currentMaintenance.Frequence)}");
			}
			set
			{
				if (frequenciesIndex.ContainsKey(value))
				{
					currentMaintenance.Frequence = frequenciesIndex[value];
					RaisePropertyChanged(() => SelectedFrequency);
				}
			}
		}


		public string MadeBy
		{
			get
			{
				return currentMaintenance.Auteur;
			}
			set
			{
				currentMaintenance.Auteur = value;
				RaisePropertyChanged(() => MadeBy);
			}
		}
		public string Comment
		{
			get
			{
				return currentMaintenance.Commentaire;
			}
			set
			{
				currentMaintenance.Commentaire = value;
				RaisePropertyChanged(() => Comment);
			}
		}
		public ObservableCollection<VisualStateItemViewModel> VisualStates
		{
			get { return visualStates; }
			set
			{
				visualStates = value;
				RaisePropertyChanged(() => VisualStates);
			}
		}

		/// <summary>
		/// Acts as a single-choice toggle. Example: with B checked, tapping A checks A, sets
		/// ConstatCode to A and unchecks B; tapping A again unchecks it and sets ConstatCode to an
		/// empty string, leaving nothing checked. The property builds a new command on each read.
		/// </summary>
		public IMvxCommand SelectVisualStateCommand => new MvxCommand<VisualStateItemViewModel>((item) =>
		{
			item.StateChecked = !item.StateChecked;
			if (item.StateChecked)
				currentMaintenance.ConstatCode = item.Code;
			else
				currentMaintenance.ConstatCode = string.Empty;

			foreach (var state in VisualStates)
			{
				if (state.Code != item.Code)
				{
					state.StateChecked = false;
				}
			}
		});

		/// <summary>
		/// Saves first, then deletes the replaced finding's data only when a finding was set at
		/// load and has changed; clearing the finding to empty also counts as a change.
		/// </summary>
		protected override async Task CloseExecute()
		{
			TranslateShowProgressMessage("mobile.maintenanceViewModel.savedatas.inprogress");
			await sitesHelper.SaveMaintenance(currentMaintenance);

			if (!string.IsNullOrWhiteSpace(oldMaintenanceConstatcode) &&
				oldMaintenanceConstatcode != currentMaintenance.ConstatCode)
			{
				await CleanOldMaintenanceDatas();
			}
			HideProgressMessage();
			await navigationService.Close(this, currentMaintenance.MaintenanceCode);
		}

		/// <summary>
		/// Rebuilds the findings only for a code found in the catalogue; for any other code the
		/// list stays as it was. Each item is checked when its code equals the current ConstatCode,
		/// and assigning VisualStates swaps in a new collection sorted by Ordre.
		/// </summary>
		private void SetVisualStates(string maintenanceCode)
		{
			var maintenance = maintenances.FirstOrDefault(w => w.MaintenanceCode == maintenanceCode);
			if (maintenance != null)
			{
				VisualStates.Clear();
				foreach (var constat in maintenance.Constats)
				{
					VisualStates.Add(new VisualStateItemViewModel
					{
						Ordre = constat.Ordre,
						Code = constat.Code,
						StateChecked = constat.Code == currentMaintenance.ConstatCode,
						CheckImage = expertiseService.GetMaintenanceImage(constat.SelectedImageName),
						UncheckImage = expertiseService.GetMaintenanceImage(constat.UnSelectedImageName)
					});
				}
				VisualStates = new ObservableCollection<VisualStateItemViewModel>(VisualStates.OrderBy(u => u.Ordre));
				RaisePropertyChanged(() => VisualStates);
			}
		}

		/// <summary>
		/// Deletes the risks and recommendations of every finding of the type as loaded, except the
		/// finding now chosen. Example: old finding C1, now C2 of the same type, so data linked to
		/// C1 and any other finding but C2 is removed. After a type change, or when the finding was
		/// cleared, none is kept unless a code is shared with the new type.
		/// </summary>
		private async Task CleanOldMaintenanceDatas()
		{
			var maintenance = expertiseService.Expertise.GetMaintenanceByCode(device.DeviceTypeCode, oldMaintenanceCode, parameter.AuditType);
			// When the catalogue has no entry for the old type, stored data is left untouched.
			if (maintenance == null)
				return;

			var risks = maintenance.Constats
				.Where(c => c.Code != currentMaintenance.ConstatCode)
				.SelectMany(c => c.Risques)
				.Select(r => r.Code);
			var recommendations = maintenance.Constats
				.Where(c => c.Code != currentMaintenance.ConstatCode)
				.SelectMany(c => c.Recommandations)
				.Select(r => r.Code);
			await deviceRisksService.DeleteIfExist(device.Id, risks);
			await deviceRecommendationsService.DeleteIfExist(device.Id, recommendations);
		}
	}

	/// <summary>
	/// One selectable finding in the list; Code is what the command writes into ConstatCode, and
	/// Ordre sets its position.
	/// </summary>
	public class VisualStateItemViewModel : MvxViewModel
	{
		bool stateChecked;
		public string Code { get; set; }
		public int Ordre { get; set; }
		/// <summary>
		/// Also notifies both image properties, so a view that picks the image from StateChecked
		/// refreshes it.
		/// </summary>
		public bool StateChecked
		{
			get { return stateChecked; }
			set
			{
				stateChecked = value;
				RaisePropertyChanged(() => StateChecked);
				RaisePropertyChanged(() => UncheckImage);
				RaisePropertyChanged(() => CheckImage);
			}
		}
		public byte[] UncheckImage { get; set; }
		public byte[] CheckImage { get; set; }
	}
}
