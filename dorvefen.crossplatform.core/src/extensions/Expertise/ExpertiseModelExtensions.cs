/*
 * Extension methods that answer lookups over an ExpertiseModel: device type codes, their
 * maintenances, findings (constats), obsolescence formulas, property definitions, inheritance
 * rules, next-maintenance-date results and report templates. Most per-device-type methods first
 * resolve the code through GetDeviceTypeCode, which returns null for a blank code or a missing
 * collection, and then use null-conditional access to fall back to an empty list, an empty string,
 * false or null. Audit-type filtering follows one shared rule: an item with no audit type codes
 * applies to every audit type, and otherwise its codes must include the requested one. The methods
 * are static, share no state and need no call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.@extension.Expertise;

namespace dorvefen.crossplatform.core.extensions.Expertise
{
    public static class ExpertiseModelExtensions
    {
        /// <summary>
        /// Keeps only the device type's maintenances whose code is listed in TXRMaintenances and
        /// that pass the audit filter, through the private GetMaintenances overload below. Returns
        /// an empty list when the device type is unknown or TXRMaintenances is null or empty.
        /// </summary>
        public static List<ExpMaintenance> GetMaintenancesMandatoryForTXR(this ExpertiseModel expertiseModel, string deviceTypeCode, int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            if (expDeviceTypeCode?.TXRMaintenances != null && expDeviceTypeCode.TXRMaintenances.Any())
            {
                return expDeviceTypeCode.GetMaintenances(expDeviceTypeCode.TXRMaintenances, auditType);
            }
            return new List<ExpMaintenance>();
        }

        /// <summary>
        /// Uses the same test that gates GetMaintenancesMandatoryForTXR. It is true only when the
        /// device type resolves and its TXR list has at least one code, whatever the audit type.
        /// </summary>
        public static bool HasMandatoryMaintenance(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.TXRMaintenances != null 
                && expDeviceTypeCode.TXRMaintenances.Any();
        }

        /// <summary>
        /// Both conditions must hold. Example with codes {"A","B"} and auditType 1: A (no audit
        /// codes) is kept, B (audit codes [2]) is dropped, and C (no audit codes, not in codes) is
        /// dropped, so only A is returned.
        /// </summary>
        private static List<ExpMaintenance> GetMaintenances(this ExpDeviceTypeCode expDeviceTypeCode, ICollection<string> codes, int auditType)
        {
            if (expDeviceTypeCode?.Maintenances == null)
            {
                return new List<ExpMaintenance>();
            }
            return expDeviceTypeCode.Maintenances
                .Where(e => codes.Contains(e.MaintenanceCode)
                            && HasAvailableMaintenance(e, auditType)).ToList();
        }

        /// <summary>
        /// Returns every maintenance of the device type that is usable for auditType. The result is
        /// an empty list when the device type cannot be resolved.
        /// </summary>
        public static List<ExpMaintenance> GetMaintenances(this ExpertiseModel expertiseModel, string deviceTypeCode, int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.Maintenances
                .Where(m => HasAvailableMaintenance(m, auditType))
                .ToList() ?? new List<ExpMaintenance>();
        }

        /// <summary>
        /// Returns the device type's Maintenances with no audit filtering, or a new empty list when
        /// the device type is unknown or has none.
        /// </summary>
        public static List<ExpMaintenance> GetMaintenances(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.Maintenances ?? new List<ExpMaintenance>();
        }

        /// <summary>
        /// Flattens all device types into pairs of device type code and maintenance, keeping the
        /// order of DeviceTypeCodes and then of each Maintenances. A maintenance listed under two
        /// device types appears once for each.
        /// </summary>
        public static List<ExpMaintWithDeviceTypeCode> GetMaintenances(this ExpertiseModel expertiseModel, int auditType)
        {
            var expMaintenances = new List<ExpMaintWithDeviceTypeCode>();

            if (expertiseModel?.DeviceTypeCodes == null)
            {
                return expMaintenances;
            }

            foreach (var expDeviceTypeCode in expertiseModel.DeviceTypeCodes)
            {
                var maintenances = expDeviceTypeCode.Maintenances.Where(m =>
                    HasAvailableMaintenance(m, auditType));

                foreach (var maintenance in maintenances)
                {
                    expMaintenances.Add(new ExpMaintWithDeviceTypeCode
                    {
                        DeviceTypeCode = expDeviceTypeCode.DeviceTypeCode,
                        Maintenance = maintenance
                    });
                }
            }

            return expMaintenances;
        }

        /// <summary>
        /// An empty AuditTypeCodes means the maintenance is available for all audit types. For
        /// example, [] is true for any auditType, while [1,3] is true for 3 and false for 2.
        /// </summary>
        private static bool HasAvailableMaintenance(ExpMaintenance maint, int auditType)
        {
            return !maint.AuditTypeCodes.Any() || maint.AuditTypeCodes.Any(a => a == auditType);
        }

        /// <summary>
        /// True when the device type resolves and at least one of its maintenances passes the audit
        /// filter.
        /// </summary>
        public static bool HasMaintenance(this ExpertiseModel expertiseModel, string deviceTypeCode, int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode != null && expDeviceTypeCode.Maintenances.Any(m => HasAvailableMaintenance(m, auditType));
        }

        /// <summary>
        /// A blank maintenance code short-circuits to null. Otherwise the search runs only over
        /// audit-filtered maintenances, so a code that exists but excludes auditType also yields
        /// null.
        /// </summary>
        public static ExpMaintenance GetMaintenanceByCode(this ExpertiseModel expertiseModel, string deviceTypeCode, string maintenanceCode, int auditType)
        {
            if (string.IsNullOrWhiteSpace(maintenanceCode))
            {
                return null;
            }

            return expertiseModel
                .GetMaintenances(deviceTypeCode, auditType)
                .FirstOrDefault(m => m.MaintenanceCode == maintenanceCode);
        }

        /// <summary>
        /// Builds a relative resource path from the country and the device type's image name. For
        /// example, countryId 33 and image name "pump" give
        /// "RessourcesExpertises-33/images/pump.png". An unknown device type gives an empty string.
        /// </summary>
        public static string GetLocalImagePath(this ExpertiseModel expertiseModel, string deviceTypeCode, int countryId)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            
            if (expDeviceTypeCode != null)
            {
                return string.Format("RessourcesExpertises-{0}/images/{1}.png", countryId,
                    expDeviceTypeCode.DeviceTypeImageName);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True as soon as any device type is flagged EligibleAsRoot.
        /// </summary>
        public static bool IsRootItemSelectionAvailable(this ExpertiseModel expertiseModel)
        {
            return expertiseModel.DeviceTypeCodes.Any(d => d.EligibleAsRoot);
        }        

        /// <summary>
        /// Central lookup used by most methods here. It compares with string ==, which is ordinal
        /// and case-sensitive, and returns the first match when codes repeat.
        /// </summary>
        public static ExpDeviceTypeCode GetDeviceTypeCode(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            if (string.IsNullOrWhiteSpace(deviceTypeCode) || expertiseModel?.DeviceTypeCodes == null)
            {
                return null;
            }
            return expertiseModel.DeviceTypeCodes.FirstOrDefault(e => e.DeviceTypeCode == deviceTypeCode);
        }

        /// <summary>
        /// Matches on the integer DeviceType against the enum value and takes the first device type
        /// of that kind. It returns null when the model, the collection or a match is missing.
        /// </summary>
        public static ExpDeviceTypeCode GetDeviceTypeCode(this ExpertiseModel expertiseModel, ExpDeviceType deviceType)
        {
            return expertiseModel?.DeviceTypeCodes?.FirstOrDefault(e => e.DeviceType == (int)deviceType);
        }

        /// <summary>
        /// Compares against the first Site device type only. It is false when the model defines no
        /// Site device type.
        /// </summary>
        public static bool IsSiteDeviceTypeCode(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetSiteDeviceTypeCode();
            if (expDeviceTypeCode != null)
            {
                return expDeviceTypeCode.DeviceTypeCode == deviceTypeCode;
            }
            return false;
        }

        public static ExpDeviceTypeCode GetSiteDeviceTypeCode(this ExpertiseModel expertiseModel)
        {
            return expertiseModel.GetDeviceTypeCode(ExpDeviceType.Site);
        }

        /// <summary>
        /// Same check as IsSiteDeviceTypeCode, but for the first SubSite device type.
        /// </summary>
        public static bool IsSubSiteDeviceTypeCode(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(ExpDeviceType.SubSite);
            if (expDeviceTypeCode != null)
            {
                return expDeviceTypeCode.DeviceTypeCode == deviceTypeCode;
            }
            return false;
        }

        /// <summary>
        /// Unlike the Site and SubSite checks, which look only at the first match, this one accepts
        /// any Substation device type. Several different codes can therefore each return true.
        /// </summary>
        public static bool IsSubstationDeviceTypeCode(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            return expertiseModel?.DeviceTypeCodes?.Any(e => e.DeviceType == (int)ExpDeviceType.Substation && e.DeviceTypeCode == deviceTypeCode) ?? false;
        }

        /// <summary>
        /// On a null model or collection it returns an empty list. Otherwise it returns a deferred
        /// Where query that is re-evaluated on each enumeration.
        /// </summary>
        public static IEnumerable<ExpDeviceTypeCode> GetAllSubstationDeviceTypeCodes(this ExpertiseModel expertiseModel)
        {
            if (expertiseModel?.DeviceTypeCodes == null)
            {
                return new List<ExpDeviceTypeCode>();
            }

            return expertiseModel?.DeviceTypeCodes?.Where(e => e.DeviceType == (int)ExpDeviceType.Substation);
        }

        /// <summary>
        /// True when a property definition with this code exists and reports itself as a product
        /// identifier.
        /// </summary>
        public static bool IsPropertyProductIdentifier(this ExpertiseModel expertiseModel, string propertyDefCode)
        {
            return expertiseModel.PropertyDefs.Any(e => e.PropertyDefCode == propertyDefCode && e.IsProductIdentifier());
        }

        /// <summary>
        /// Returns the first property definition with this exact code. It returns null for a blank
        /// code or a missing collection.
        /// </summary>
        public static ExpPropertyDef GetPropertyDef(this ExpertiseModel expertiseModel, string propertyDefCode)
        {
            if (string.IsNullOrWhiteSpace(propertyDefCode) || expertiseModel?.PropertyDefs == null)
            {
                return null;
            }
            return expertiseModel.PropertyDefs.FirstOrDefault(e => e.PropertyDefCode == propertyDefCode);
        }

        /// <summary>
        /// Maps each requested type to the code of the first property definition of that type,
        /// keeping input order. Types with no definition are skipped, so the result can be shorter
        /// than the input. A type listed twice adds its code twice.
        /// </summary>
        public static IList<string> GetPropertyDefs(this ExpertiseModel expertiseModel,
          IEnumerable<ExpPropertyDefType> propertyDefTypes)
        {
            var properties = new List<string>();

            foreach (var type in propertyDefTypes)
            {
                var code = expertiseModel.GetPropertyDefCodeByType(type);

                if (!string.IsNullOrEmpty(code))
                {
                    properties.Add(code);
                }
            }

            return properties;
        }

        /// <summary>
        /// Casts the stored integer type to ExpPropertyDefType and asks the enum whether it is a
        /// product identifier.
        /// </summary>
        public static List<ExpPropertyDef> GetProductIdentifiers(this ExpertiseModel expertise)
        {
            return expertise.PropertyDefs.Where(p => ((ExpPropertyDefType)p.ExpPropertyDefType).IsProductIdentifier()).ToList();
        }

        /// <summary>
        /// Returns the property codes the parent passes to this specific child, taken from the
        /// parent's Inherits entries. It returns an empty list when the child code is blank or the
        /// parent is unknown or has no Inherits.
        /// </summary>
        public static List<string> GetInheritsProperties(this ExpertiseModel expertiseModel, string deviceTypeCodeParent, string deviceTypeCodeChild)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCodeParent);
            if (!string.IsNullOrWhiteSpace(deviceTypeCodeChild) && expDeviceTypeCode?.Inherits != null)
            {
                return expDeviceTypeCode.Inherits
                    .Where(e => e.DevicetypeCodeChild == deviceTypeCodeChild)
                    .Select(e => e.PropertyDefCode).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// True when at least one property code would be inherited from parent to child.
        /// </summary>
        public static bool CanInheritsProperties(this ExpertiseModel expertiseModel, string deviceTypeCodeParent, string deviceTypeCodeChild)
        {
            return expertiseModel.GetInheritsProperties(deviceTypeCodeParent, deviceTypeCodeChild).Any();
        }

        /// <summary>
        /// True when the parent's InheritsVisualState lists this child. Unlike
        /// GetInheritsProperties, it does not check whether the child code is blank.
        /// </summary>
        public static bool CanInheritsVisualState(this ExpertiseModel expertiseModel, string deviceTypeCodeParent, string deviceTypeCodeChild)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCodeParent);
            return expDeviceTypeCode?.InheritsVisualState != null 
                && expDeviceTypeCode.InheritsVisualState.Any(n => n.DevicetypeCodeChild == deviceTypeCodeChild);
        }

        /// <summary>
        /// Filters the device type's property codes by group flag and by the audit rule (no audit
        /// codes means all), then sorts by Ordre ascending. Example with isInSecondaryGroup false
        /// and auditType 5: X (Ordre 2, not secondary, no audits), Y (Ordre 1, not secondary, [5])
        /// and Z (Ordre 0, secondary) give ["Y","X"].
        /// </summary>
        public static List<string> GetDevicePropertyDefs(this ExpertiseModel expertiseModel, string deviceTypeCode, bool isInSecondaryGroup, int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            if (expDeviceTypeCode?.PropertyDefCodes != null)
            {
                return expDeviceTypeCode.PropertyDefCodes.Where(p => p.IsInSecondaryGroup == isInSecondaryGroup
                                                                  && (!p.AuditTypeCodes.Any() || p.AuditTypeCodes.Any(a => a == auditType)))
                                                         .OrderBy(f => f.Ordre)
                                                         .Select(b => b.Code)
                                                         .ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns the allowed values of the device type's property, or an empty sequence when that
        /// property is not found.
        /// </summary>
        public static IEnumerable<string> GetPossibleValues(this ExpertiseModel expertiseModel, string deviceTypeCode, string propertyDefCode)
        {
            var expertiseProperty = expertiseModel.GetExpertiseProperty(deviceTypeCode, propertyDefCode);
            return expertiseProperty?.Values ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Looks up the property in the device type's own PropertyDefCodes by Code, not in the
        /// model-wide PropertyDefs. It returns null for a blank property code or an unknown device
        /// type.
        /// </summary>
        public static ExpProperty GetExpertiseProperty(this ExpertiseModel expertiseModel, string deviceTypeCode,
            string propertyDefCode)
        {
            if (string.IsNullOrWhiteSpace(propertyDefCode))
            {
                return null;
            }

            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);

            return expDeviceTypeCode?.PropertyDefCodes?.FirstOrDefault(p => p.Code == propertyDefCode);
        }

        /// <summary>
        /// Returns the code of the first property definition whose integer type equals the enum
        /// value, or null when there is none.
        /// </summary>
        public static string GetPropertyDefCodeByType(this ExpertiseModel expertiseModel, ExpPropertyDefType type)
        {
            return expertiseModel?.PropertyDefs?.FirstOrDefault(p => p.ExpPropertyDefType.Equals((int)type))?.PropertyDefCode;
        }

        /// <summary>
        /// Collects the constats of the given record type across all device types. Distinct removes
        /// repeats under ExpConstat's default equality, so equal entries shared by several device
        /// types are kept once.
        /// </summary>
        public static IList<ExpConstat> GetExpConstatByExpFindingRecType(this ExpertiseModel expertiseModel,
            ExpConstatRecType constatRecType)
        {
            if (expertiseModel?.DeviceTypeCodes != null)
            {
                return expertiseModel.DeviceTypeCodes
                    .SelectMany(t => t.Constats)
                    .Where(u => u.ExpConstatRecType == (int) constatRecType)
                    .Distinct()
                    .ToList();
            }

            return new List<ExpConstat>();
        }

        /// <summary>
        /// Same collection as GetExpConstatByExpFindingRecType, but over obsolescence formulas and
        /// fixed to the Obsolescence record type.
        /// </summary>
        public static IList<ExpObsolescence> GetExpObso(this ExpertiseModel expertiseModel)
        {
            if (expertiseModel?.DeviceTypeCodes != null)
            {
                return expertiseModel.DeviceTypeCodes
                    .SelectMany(t => t.ObsolescenceFormulas)
                    .Where(u => u.ExpConstatRecType == (int)ExpConstatRecType.Obsolescence)
                    .Distinct()
                    .ToList();
            }

            return new List<ExpObsolescence>();
        }

        /// <summary>
        /// True when the device type resolves and any obsolescence formula passes the same audit
        /// rule used for findings. It is false for an unknown device type.
        /// </summary>
        public static bool HasObsolescence(this ExpertiseModel expertiseModel, string deviceTypeCode, int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.ObsolescenceFormulas.Any(o => HasAvailableFinding(o, auditType)) ?? false;
        }

        /// <summary>
        /// Lists, in model order, the codes of device types that have at least one constat of the
        /// given record type.
        /// </summary>
        public static IList<string> GetDeviceTypeCodeByFindingRecType(this ExpertiseModel expertiseModel,
            ExpConstatRecType findingRecType)
        {
            var deviceTypeCodes = new List<string>();

            if (expertiseModel?.DeviceTypeCodes == null)
            {
                return deviceTypeCodes;
            }

            foreach (var expDeviceTypeCode in expertiseModel.DeviceTypeCodes)
            {
                if (expDeviceTypeCode.Constats.Any(e => e.ExpConstatRecType == (int) findingRecType))
                {
                    deviceTypeCodes.Add(expDeviceTypeCode.DeviceTypeCode);
                }
            }

            return deviceTypeCodes;
        }

        /// <summary>
        /// Searches the constats attached to the device type's maintenances, not the device type's
        /// own Constats. It returns the first match's color, or an empty string when any step finds
        /// nothing.
        /// </summary>
        public static string GetFindingColor(this ExpertiseModel expertiseModel, string deviceTypeCode, string findingCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.Maintenances?
                       .SelectMany(e => e.Constats)
                       .FirstOrDefault(e => findingCode == e.Code)?.ColorHexaCode ?? string.Empty;
        }

        /// <summary>
        /// Returns the color of the first obsolescence formula with this code, or an empty string
        /// when the device type or the formula is missing.
        /// </summary>
        public static string GetObsoColor(this ExpertiseModel expertiseModel, string deviceTypeCode, string obsoCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.ObsolescenceFormulas?
                       .FirstOrDefault(e => obsoCode == e.Code)?.ColorHexaCode ?? string.Empty;
        }

        /// <summary>
        /// Filters the device type's own Constats by record type and audit type. It returns an
        /// empty list when the device type or its Constats are missing.
        /// </summary>
        public static List<ExpConstat> GetFindings(this ExpertiseModel expertiseModel, string deviceTypeCode, int type,
            int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.Constats?.Where(FindingByTypeQuery(type, auditType)).ToList() ?? new List<ExpConstat>();
        }

        /// <summary>
        /// Applies the same predicate as GetFindings, so it is true exactly when GetFindings would
        /// return a non-empty list.
        /// </summary>
        public static bool HasFindings(this ExpertiseModel expertiseModel, string deviceTypeCode, int type,
            int auditType)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.Constats?.Any(FindingByTypeQuery(type, auditType)) ?? false;
        }

        /// <summary>
        /// Shared predicate builder, so GetFindings and HasFindings always apply identical
        /// criteria.
        /// </summary>
        private static Func<ExpConstat, bool> FindingByTypeQuery(int type, int auditType)
        {
            return e => e.ExpConstatRecType == type && HasAvailableFinding(e, auditType);
        }

        /// <summary>
        /// Same rule as HasAvailableMaintenance: no audit codes means the finding applies to every
        /// audit type.
        /// </summary>
        private static bool HasAvailableFinding(ExpConstat finding, int auditType)
        {
            return !finding.AuditTypeCodes.Any() || finding.AuditTypeCodes.Any(a => a == auditType);
        }

        /// <summary>
        /// Defaults to true when AuditTypes is null or has no entry for this audit type. Otherwise
        /// the configured ShowFindings decides.
        /// </summary>
        public static bool CanShowFindings(this ExpertiseModel expertiseModel, int auditType)
        {
            return expertiseModel.AuditTypes?.FirstOrDefault(a => a.AuditTypeCode == auditType)?.ShowFindings ?? true;
        }

        /// <summary>
        /// Returns the allowed direct child codes of the device type, or an empty list when it is
        /// unknown or has none.
        /// </summary>
        public static List<string> GetAvailableChildren(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            return expertiseModel.GetDeviceTypeCode(deviceTypeCode)?.DeviceTypeCodeChilds ?? new List<string>();
        }

        /// <summary>
        /// Returns the composite child codes sorted by Ordre ascending, or an empty list when none
        /// are defined.
        /// </summary>
        public static List<string> GetCompositeChilds(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.CompositeDeviceTypeCodes?.OrderBy(r => r.Ordre).Select(r => r.DeviceTypeCode)
                   .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Returns the device type's next-maintenance-date rules, or an empty list when the device
        /// type is unknown or has no rules.
        /// </summary>
        public static IList<ExpNextMaintenanceDateRule> GetDeviceTypeNrmdRules(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode?.NextMaintenanceDateRules ?? new List<ExpNextMaintenanceDateRule>();
        }

        /// <summary>
        /// Returns the first result with this code, or null when none matches.
        /// </summary>
        public static ExpNextMaintenanceDateResult GetNextMaintenanceDateResult(this ExpertiseModel expertiseModel, string resultCode)
        {
            return expertiseModel.NextMaintenanceDateResults.FirstOrDefault(y => y.ResultCode == resultCode);
        }

        /// <summary>
        /// Returns the first result flagged IsDefault, or null when none is flagged.
        /// </summary>
        public static ExpNextMaintenanceDateResult GetDefaultNextMaintenanceDateResult(this ExpertiseModel expertiseModel)
        {
            return expertiseModel.NextMaintenanceDateResults.FirstOrDefault(y => y.IsDefault);
        }

        /// <summary>
        /// Returns the first result flagged IsDefaultWithoutMaintenance, or null when none is
        /// flagged.
        /// </summary>
        public static ExpNextMaintenanceDateResult GetDefaultNextMaintenanceDateResultWithoutMaintenance(this ExpertiseModel expertiseModel)
        {
            return expertiseModel.NextMaintenanceDateResults.FirstOrDefault(y => y.IsDefaultWithoutMaintenance);
        }

        /// <summary>
        /// Lists, in model order, the codes of device types flagged CheckNextMaintenanceDate.
        /// </summary>
        public static IList<string> GetAvailableDeviceTypeForNextMaintenanceDate(this ExpertiseModel expertiseModel)
        {
            return expertiseModel?.DeviceTypeCodes.Where(y => y.CheckNextMaintenanceDate).Select(d => d.DeviceTypeCode).ToList() ?? new List<string>();
        }

        /// <summary>
        /// False for an unknown device type. Otherwise the device type's CheckNextMaintenanceDate
        /// flag decides.
        /// </summary>
        public static bool MustCheckNextMaintenanceDate(this ExpertiseModel expertiseModel, string deviceTypeCode)
        {
            var expDeviceTypeCode = expertiseModel.GetDeviceTypeCode(deviceTypeCode);
            return expDeviceTypeCode != null && expDeviceTypeCode.CheckNextMaintenanceDate;
        }

        /// <summary>
        /// Returns the codes listed in the device type's InheritsNextMaintenanceDate, or an empty
        /// list when there are none.
        /// </summary>
        public static IList<string> GetInheritedDeviceTypeForNextMaintenanceDate(
            this ExpertiseModel expertiseModel, 
            string deviceTypeCode)
        {
            return expertiseModel.GetDeviceTypeCode(deviceTypeCode)?.InheritsNextMaintenanceDate ?? new List<string>();
        }

        /// <summary>
        /// The worst result is the one with the lowest Rank. For example, ranks 3, 1 and 2 give the
        /// result with rank 1. It returns null when no results exist.
        /// </summary>
        public static ExpNextMaintenanceDateResult GetWorstNextMaintenanceDateResult(this ExpertiseModel expertiseModel)
        {
            return expertiseModel?.NextMaintenanceDateResults?.OrderBy(n => n.Rank).FirstOrDefault();
        }

        /// <summary>
        /// Compares the given rank with the worst result's rank. When no worst result exists, the
        /// null rank never equals an int, so the method returns false.
        /// </summary>
        public static bool IsWorstNextMaintenanceDateResult(this ExpertiseModel expertiseModel, int nrmdResultRank)
        {
            var worstNrmd = expertiseModel.GetWorstNextMaintenanceDateResult();

            return worstNrmd?.Rank == nrmdResultRank;
        }

        /// <summary>
        /// When the model defines audit types, templates are filtered by audit type only and the
        /// access flags are ignored. Otherwise the flags decide: &amp; binds tighter than ||, so
        /// diagnostic templates need accessDiagnosticReport and the others need
        /// accessInstalledBaseReport. A null JsonTemplates gives an empty sequence.
        /// </summary>
        public static IEnumerable<ExpJsonTemplate> GetReportTemplates(
            this ExpertiseModel expertiseModel,
            int auditType,
            bool accessDiagnosticReport,
            bool accessInstalledBaseReport)
        {
            var templates = Enumerable.Empty<ExpJsonTemplate>();

            if (expertiseModel.JsonTemplates != null)
            {
                if (expertiseModel.AuditTypes.Any())
                {
                    // This branch returns a deferred query, while the fallback branch materializes
                    // its result with ToList.
                    templates = expertiseModel.JsonTemplates.Where(e => e.AuditTypeCode == auditType);
                }
                else
                {
                    //Fallback to get all available templates
                    templates = expertiseModel.JsonTemplates
                        .Where(t => t.IsDiagnostic & accessDiagnosticReport || !t.IsDiagnostic & accessInstalledBaseReport)
                        .ToList();
                }
            }

            return templates;
        }
        
    }
}
