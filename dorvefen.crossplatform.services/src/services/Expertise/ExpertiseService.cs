/*
 * Manages the per-country expertise package and computes obsolescence codes from it. Download
 * fetches a zip over REST and unpacks it into a temporary folder. It checks for expertise.js,
 * replaces the RessourcesExpertises-{countryId} folder and records the web app's expertise
 * version. The model is loaded from that folder for the logged-in user's country and reloaded when
 * the country changes, which also rebuilds the NextMaintenanceDateService. Obsolescence codes come
 * from substituting property values into formulas and evaluating a SQL CASE on a SQLite connection
 * opened in the constructor.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Zip;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.services.Expertise;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using SQLite;

namespace dorvefen.services.Expertise
{
	public class ExpertiseService: IExpertiseService, IService
	{
		private const string ApiName = "api/Expertise";
		private const string separator = "#";
		/// <summary>
		/// Matches tokens such as #CODE# or #A.B# made of word characters and dots; m.Value
		/// includes both '#' signs.
		/// </summary>
		private const string pattern = "(?:#([\\w\\.]*)#)";
		private const string currentYear = "#ANNEE_EN_COURS#";

		private readonly IMvxFileStore storageService;
		private readonly IHttpRestService restService;
		private readonly ISettingsService settingsService;
		private readonly SQLiteConnection connection;
		private readonly IZipService zipService;
		private readonly IMvxLog logger;
		/// <summary>
		/// Stays null until LoadExpertise runs, so LoadExpertise, or an access to Expertise that
		/// triggers it, must come before the next-maintenance methods are used.
		/// </summary>
		private NextMaintenanceDateService nextMaintenanceDateService;

		/// <summary>
		/// Stays 0 until the first load; the indicator image paths are built from it.
		/// </summary>
		private int lastKnownCountryId;
		private ExpertiseModel expertise;

		/// <summary>
		/// Loads only while the model is null. If expertise.js is missing or blank, the getter
		/// returns null and retries on every access. Once loaded, it does not notice a change of
		/// country.
		/// </summary>
		public ExpertiseModel Expertise
		{
			get
			{
				if (null == expertise)
				{
					LoadExpertise();
				}

				return expertise;
			}
		}

		public ExpertiseService(IHttpRestService restService, IMvxFileStore storageService, ISettingsService settingsService, IMvxFileStore fileStore, 
			IZipService zipService, IMvxLog logger)
		{
			this.restService = restService;
			this.storageService = storageService;
			this.settingsService = settingsService;
			this.zipService = zipService;
			this.logger = logger;
			
			// The connection evaluates obsolescence formulas and is shared with
			// NextMaintenanceDateService. FullMutex serializes access, and BusyTimeout waits up to
			// five minutes on a locked database.
			connection = new SQLiteConnection(fileStore.NativePath("ib2diag.sql"),
				SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex,
				true)
			{
				BusyTimeout = new TimeSpan(0, 0, 5, 0)
			};
		}

		public bool IsUpToDate ()
		{
			LocalSettingsModel localSettings = this.settingsService.GetLocalSettings();
			WebAppSettingsModel webAppSettings = this.settingsService.GetWebAppSettings();
			// The local version must be positive, so a local and web version of 0 is not up to
			// date.
			return localSettings != null && webAppSettings != null && localSettings.ExpertiseVersion > 0 && localSettings.ExpertiseVersion == webAppSettings.ExpertiseVersion;
		}

		public void LoadExpertise()
		{
			int countryId = settingsService.GetCurrentLoguedUser().CountryId;

			// Reloads when nothing is loaded yet or when the user's country differs from the last
			// one loaded, e.g. after switching from country 1 to country 2.
			if (null == expertise || lastKnownCountryId != countryId)
			{
				expertise = GetExpertise(countryId);
				lastKnownCountryId = countryId;
				nextMaintenanceDateService = new NextMaintenanceDateService(expertise, connection);
			}
		}

		public byte[] GetVisualStatusImage(string imageFile)
		{
			if (storageService.TryReadBinaryFile(
				$"RessourcesExpertises-{this.lastKnownCountryId}/indicators/VisualStatus/{imageFile}", out byte[] bytes))
			{
				return bytes;
			}

			return null;
		}

		public byte[] GetMaintenanceImage(string imageFile)
		{
			if (storageService.TryReadBinaryFile(
				$"RessourcesExpertises-{this.lastKnownCountryId}/indicators/Maintenance/{imageFile}", out byte[] bytes))
			{
				return bytes;
			}

			return null;
		}

		public bool IsAvailable()
		{
			return this.Expertise != null;
		}

		/// <summary>
		/// countryId only chooses the destination folder; the same API route is downloaded for
		/// every country.
		/// </summary>
		public async Task<bool> Download (int countryId)
		{
			string savedFilePath = storageService.NativePath("expertise.zip");

			// The temporary folder is wiped first so files from an earlier archive do not mix with
			// the new one.
			if (storageService.FolderExists("tempExpertise"))
			{
				storageService.DeleteFolder("tempExpertise", true);
			}

			storageService.EnsureFolderExists("tempExpertise");

			if (storageService.Exists(savedFilePath))
			{
				storageService.DeleteFile(savedFilePath);
			}

			bool result = await restService.DownloadFile(ApiName, savedFilePath, true);

			if (!result)
			{
				return false;
			}

			try
			{
				zipService.UnZip(savedFilePath, storageService.NativePath("tempExpertise"), false);

				// An archive without expertise.js at its root is rejected before the current
				// resources are touched.
				if (!storageService.Exists(storageService.NativePath(storageService.PathCombine("tempExpertise", "expertise.js"))))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "Error while copying and testing the downloaded expertise");
				Error.Track(Error.Create(e));
				return false;
			}

			string baseExpertiseResourcePath = $"RessourcesExpertises-{countryId}";

			if (storageService.FolderExists(baseExpertiseResourcePath))
			{
				storageService.DeleteFolder(baseExpertiseResourcePath, true);
			}

			// If the move fails, false is returned after the old folder has already been deleted,
			// and the version is left unchanged.
			bool resultMove = MoveFolder(storageService.NativePath("tempExpertise"), storageService.NativePath(baseExpertiseResourcePath), true);

			if (!resultMove)
			{
				return false;
			}

			var localSettings = settingsService.GetLocalSettings();
			var webAppSettings = settingsService.GetWebAppSettings();
			localSettings.ExpertiseVersion = webAppSettings.ExpertiseVersion;
			settingsService.SetLocalSettings(localSettings);

			storageService.DeleteFile(savedFilePath);
			// Clearing the model makes the next access to Expertise load the new files.
			expertise = null;

			return true;
		}

		public byte[] GetDeviceTypeCodeImage(string deviceTypeCode)
		{
			int countryId = settingsService.GetCurrentLoguedUser().CountryId;

			byte[] content = null;
			// Uses the current user's country rather than lastKnownCountryId, and returns null
			// when there is no image path or the read fails.
			string localImageFile = Expertise.GetLocalImagePath(deviceTypeCode, countryId);
			if (!string.IsNullOrWhiteSpace(localImageFile))
			{
				storageService.TryReadBinaryFile(localImageFile, out content);
			}

			return content;
		}

		/// <summary>
		/// Builds one WHEN per non-blank formula, ordered by Ordre; SQL returns the first WHEN that
		/// holds, so a lower Ordre wins. For example, a property AGE whose formatted value is 25,
		/// comparer 2, result 20 and code X gives " WHEN (25) &gt; 20 THEN 'X'". Any failure is
		/// logged, tracked with the device details and returns an empty string.
		/// </summary>
		public string CalculateObsolescenceCode(IList<DevicePropertyValue> properties, Device device)
		{
			var switchCase = new StringBuilder();
			var nbCase = 0;
			var expDeviceTypeCode = this.Expertise.GetDeviceTypeCode(device.DeviceTypeCode);

			if (expDeviceTypeCode?.ObsolescenceFormulas == null)
			{
				return string.Empty;
			}

			try
			{
				foreach (ExpObsolescence obsolescence in expDeviceTypeCode.ObsolescenceFormulas.Where(o => !string.IsNullOrWhiteSpace(o.Formula)).OrderBy(e => e.Ordre))
				{
					string formula = FormatFormula(obsolescence.Formula, properties);

					// A formula with any missing property value is skipped instead of breaking the
					// whole CASE.
					if (string.IsNullOrWhiteSpace(formula))
					{
						continue;
					}

					nbCase++;
					// FormulaResult and Code are inserted exactly as the expertise provides them.
					switchCase.AppendFormat(" WHEN {0} {1} {2} THEN \'{3}\'", formula, GetFormulaComparer(obsolescence.FormulaComparer), obsolescence.FormulaResult, obsolescence.Code);
				}
			}
			catch (Exception e)
			{
				logger.Error(e, $"Error while Compute the obsolescence code for device {device.Id} ({device.Name})");
				
				var errorToTrack = Error.Create(e);
				errorToTrack = Error.WithParameter(errorToTrack, "Device type code", expDeviceTypeCode.DeviceTypeCode);
				errorToTrack = Error.WithParameter(errorToTrack, "Device Id", device.Id);
				errorToTrack = Error.WithParameter(errorToTrack, "Device name", device.Name);

				errorToTrack = Error.WithParameter(errorToTrack, "Sync device Id", device.SyncDeviceId);
				errorToTrack = Error.WithParameter(errorToTrack, "Sync parent device Id", device.SyncParentDeviceId);

				Error.Track(errorToTrack);
				return string.Empty;
			}


			// No query runs when no formula was usable; ELSE '' yields an empty string when no
			// WHEN matches.
			if (nbCase > 0)
			{
				try
				{
					return connection.ExecuteScalar<string>("SELECT CASE " + switchCase + " ELSE \'\' END");
				}
				catch (Exception e)
				{
					logger.Error(e, $"Error while Compute the obsolescence code for device {device.Id} ({device.Name})");

					var errorToTrack = Error.Create(e);
					errorToTrack = Error.WithParameter(errorToTrack, "Device type code", expDeviceTypeCode.DeviceTypeCode);
					errorToTrack = Error.WithParameter(errorToTrack, "Device Id", device.Id);
					errorToTrack = Error.WithParameter(errorToTrack, "Device name", device.Name);
					errorToTrack = Error.WithParameter(errorToTrack, "Sync device Id", device.SyncDeviceId);
					errorToTrack = Error.WithParameter(errorToTrack, "Sync parent device Id", device.SyncParentDeviceId);

					Error.Track(errorToTrack);
					return string.Empty;
				}
			}

			return string.Empty;
		}

		public NextMaintenanceDateResult ComputeNextMaintenanceDate(Device device, string deviceTypeCode, IList<DeviceMaintenance> maintenances, IList<DevicePropertyValue> deviceProperties)
		{
			return nextMaintenanceDateService.Compute(device, deviceTypeCode, maintenances, deviceProperties);
		}

		public NextMaintenanceDateResult GetWorstNextMaintenanceDate(IList<NextMaintenanceDateResult> nextMaintenanceDateResults)
		{
			return nextMaintenanceDateService.GetWorst(nextMaintenanceDateResults);
		}

		/// <summary>
		/// Replaces each #token#: the current-year token becomes this year, and any other token
		/// becomes the matching property value. A missing or blank value makes the whole result
		/// empty so the caller skips the formula. Values pass through GetFormattedDate, then
		/// ToSqlOperand with the quote that encloses the token's position in the original formula.
		/// </summary>
		private static string FormatFormula(string formula, IList<DevicePropertyValue> properties)
		{
			bool missingValue = false;

			string result = Regex.Replace(formula, pattern, m =>
			{
				if (m.Value == currentYear)
				{
					return DateTime.Now.Year.ToString();
				}

				var propertyValue = properties.FirstOrDefault((DevicePropertyValue e) => "#" + e.PropertyDefCode + "#" == m.Value);

				if (propertyValue == null || string.IsNullOrWhiteSpace(propertyValue.Value))
				{
					missingValue = true;
					return m.Value;
				}

				return ToSqlOperand(propertyValue.Value.GetFormattedDate(), GetEnclosingQuote(formula, m.Index));
			});

			return missingValue ? string.Empty : result;
		}

		/// <summary>
		/// Walks the text before index, opening on a single or double quote and closing on the same
		/// character. It returns the quote still open, or '\0'. For "'#A#'" at index 1, it returns
		/// the single quote.
		/// </summary>
		private static char GetEnclosingQuote(string text, int index)
		{
			char quote = '\0';
			for (int i = 0; i < index; i++)
			{
				char c = text[i];
				if (quote == '\0')
				{
					if (c == '\'' || c == '"')
					{
						quote = c;
					}
				}
				else if (c == quote)
				{
					quote = '\0';
				}
			}

			return quote;
		}

		/// <summary>
		/// Inside quotes, the enclosing quote character is doubled. A bare invariant number is
		/// wrapped in parentheses, so "-3" keeps "10 - -3" valid as "10 - (-3)". Any other text is
		/// single-quoted with its quotes doubled, so O'Neil becomes 'O''Neil'.
		/// </summary>
		private static string ToSqlOperand(string value, char enclosingQuote)
		{
			if (enclosingQuote != '\0')
			{
				return value.Replace(enclosingQuote.ToString(), new string(enclosingQuote, 2));
			}

			if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
			{
				return "(" + value + ")";
			}

			return "'" + value.Replace("'", "''") + "'";
		}

		/// <summary>
		/// Codes 1 to 4 map to &lt;, &gt;, &lt;= and &gt;=; any other value, including 0, means
		/// equality.
		/// </summary>
		private string GetFormulaComparer(int formulaComparer)
		{
			switch (formulaComparer)
			{
				case 1:
					return "<";
				case 2:
					return ">";
				case 3:
					return "<=";
				case 4:
					return ">=";
				default:
					return "=";
			}
		}

		/// <summary>
		/// Creates the country folder if needed and returns null when expertise.js is missing or
		/// blank. Invalid JSON makes the deserializer throw.
		/// </summary>
		private ExpertiseModel GetExpertise (int countryId)
		{
			storageService.EnsureFolderExists($"RessourcesExpertises-{countryId}");
			
			string content;
			if (storageService.TryReadTextFile($"RessourcesExpertises-{countryId}/expertise.js", out content) && string.IsNullOrWhiteSpace(content) == false)
			{
                
                return JsonConvert.DeserializeObject<ExpertiseModel>(content);
			}

			return null;
		}

		/// <summary>
		/// Moves files, then recurses into subfolders, naming each target by the last '/' segment
		/// of its source path. It keeps going after a failed move and returns true only if every
		/// move succeeded.
		/// </summary>
		private bool MoveFolder(string originPath, string destinationPath, bool overwrite)
		{
			bool result = true;
			storageService.EnsureFolderExists(destinationPath);

			foreach (string originFile in storageService.GetFilesIn(originPath))
			{
				result &= storageService.TryMove(originFile, storageService.PathCombine(destinationPath, originFile.Split('/').Last()), overwrite);
			}

			foreach (string subfolder in storageService.GetFoldersIn(originPath))
			{
				result &= MoveFolder(subfolder, storageService.PathCombine(destinationPath, subfolder.Split('/').Last()), overwrite);
			}

			return result;
		}
	}
}
