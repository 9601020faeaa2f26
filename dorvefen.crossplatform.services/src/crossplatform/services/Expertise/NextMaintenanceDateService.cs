/*
 * Works out a device's next maintenance result from expertise rules, then turns that result's year
 * formula into a value, evaluating both kinds of formula as SQL through the supplied SQLite
 * connection. Compute checks its arguments and takes an early path when the device has no visual
 * state or no dated maintenance. Otherwise it walks the device type's rules, and either way the
 * result goes through CalculateNextDateFormula. Formulas name their inputs as #CODE# placeholders,
 * which are swapped for the current year, property values or the latest maintenance year before
 * the query runs. GetWorst then picks one result out of several computed ones.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.Tracking;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace dorvefen.crossplatform.services.Expertise
{
    public class NextMaintenanceDateService : IService
    {
        /// <summary>
        /// Supplies the rules, result definitions and default codes; the connection is used only to
        /// run formulas as scalar queries.
        /// </summary>
        private readonly ExpertiseModel expertise;
        private readonly SQLiteConnection connection;

        public NextMaintenanceDateService(ExpertiseModel expertise, SQLiteConnection connection)
        {
            this.expertise = expertise;
            this.connection = connection;
        }

        /// <summary>
        /// The result comes from the early path or from the rules, and CalculateNextDateFormula
        /// then fills its ResultValue; it is null when the device has no visual state code.
        /// </summary>
        public NextMaintenanceDateResult Compute(Device device, string deviceTypeCode,
            IList<DeviceMaintenance> maintenances, IList<DevicePropertyValue> properties)
        {
            CheckComputeParameters(device, deviceTypeCode);
            NextMaintenanceDateResult result;
            if (IsEscapeDoor(device, maintenances, out result))
            {
                return CalculateNextDateFormula(result, maintenances);
            }

            result = EvaluateRules(device, deviceTypeCode, maintenances, properties);
            return CalculateNextDateFormula(result, maintenances);
        }

        public NextMaintenanceDateResult Compute(Device device, IList<DeviceMaintenance> maintenances,
            IList<DevicePropertyValue> properties)
        {
            return Compute(device, device?.DeviceTypeCode, maintenances, properties);
        }

        /// <summary>
        /// Results are grouped by Rank, and the lowest Rank group is kept; only that group is
        /// searched if the expertise marks its rank as worst, otherwise every result is. The
        /// smallest integer ResultValue wins, and ties keep the first, so values 7, 3 and X give
        /// the 3. If no value parses, the first result of the lowest Rank group is returned.
        /// </summary>
        public NextMaintenanceDateResult GetWorst(IList<NextMaintenanceDateResult> results)
        {
            CheckGetWorstParameters(results);
            NextMaintenanceDateResult worstResult = null;
            int worstValue = int.MaxValue;
            IEnumerable<NextMaintenanceDateResult> resultsToEvaluate;
            // Every result must be an ExpNextMaintenanceDateResult, or the cast throws.
            var bestRankResults = results.GroupBy(r => ((ExpNextMaintenanceDateResult)r).Rank).OrderBy(r => r.Key).First();
            var worst = expertise.IsWorstNextMaintenanceDateResult(bestRankResults.Key);
            if (worst)
            {
                resultsToEvaluate = bestRankResults;
            }
            else
            {
                resultsToEvaluate = results;
            }

            foreach (var result in resultsToEvaluate)
            {
                if (!(int.TryParse(result.ResultValue, out var nextYear) && nextYear < worstValue)) continue;
                worstValue = nextYear;
                worstResult = result;
            }

            if (worstResult == null)
            {
                worstResult = bestRankResults.First();
            }

            return worstResult;
        }

        #region Compute private methods
        private static void CheckComputeParameters(Device device, string deviceTypeCode)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (string.IsNullOrWhiteSpace(deviceTypeCode)) throw new ArgumentNullException("deviceTypeCode");
        }

        /// <summary>
        /// Returning true skips rule evaluation. A blank visual state code gives a null result, and
        /// a missing, empty or fully undated maintenance list gives the default without-maintenance
        /// result with the default manufacturer maintenance code.
        /// </summary>
        private bool IsEscapeDoor(Device device, IList<DeviceMaintenance> maintenances,
            out NextMaintenanceDateResult result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(device.VisualStateCode))
            {
                return true;
            }

            if (maintenances == null || !maintenances.Any() || maintenances.All(m => string.IsNullOrWhiteSpace(m.Date)))
            {
                result = new NextMaintenanceDateResult(expertise.NextMaintenanceDateResults.FirstOrDefault(m => m.IsDefaultWithoutMaintenance))
                {
                    MaintenanceCode = expertise.DefaultManufacturerMaintenanceCode
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only reached with a visual state code and at least one dated maintenance, so
        /// maintenances is not null here. The first rule in order that yields a result decides; if
        /// none does, or no rule matches the visual state, the default result with the default
        /// manufacturer maintenance code is returned.
        /// </summary>
        private NextMaintenanceDateResult EvaluateRules(Device device, string deviceTypeCode,
            IList<DeviceMaintenance> maintenances, IList<DevicePropertyValue> properties)
        {
            // This is a deferred query, run again by each Any call and by the foreach below.
            var rules = (from rule in expertise.GetDeviceTypeNrmdRules(deviceTypeCode)
                where rule.VisualStatusCode == device.VisualStateCode
                select rule);
            NextMaintenanceDateResult result;
            if (rules.Any())
            {
                // Keeps the rules whose maintenance code matches a maintenance with the same
                // status code; a blank status on both sides also counts as a match.
                rules = rules.Where(rule =>
                    maintenances.Any(m => m.MaintenanceCode == rule.MaintenanceCode && (m.ConstatCode == rule.MaintenanceStatusCode || string.IsNullOrEmpty(m.ConstatCode) && string.IsNullOrEmpty(rule.MaintenanceStatusCode))));
                if (!rules.Any())
                {
                    result = new NextMaintenanceDateResult(expertise.GetDefaultNextMaintenanceDateResultWithoutMaintenance());
                    return result;
                }
            }
            foreach (var rule in rules)
            {
                // A matching maintenance with no date makes the device count as being without
                // maintenance.
                if (maintenances.Any(m =>
                        m.MaintenanceCode == rule.MaintenanceCode && string.IsNullOrWhiteSpace(m.Date)))
                {
                    result = new NextMaintenanceDateResult(expertise.GetDefaultNextMaintenanceDateResultWithoutMaintenance());
                    return result;
                }

                if (string.IsNullOrWhiteSpace(rule.Formula))
                {
                    result = new NextMaintenanceDateResult(expertise.GetNextMaintenanceDateResult(rule.ResultCode))
                    {
                        MaintenanceCode = rule.MaintenanceCode
                    };
                    return result;
                }

                // An empty code means the condition was false or its query failed, and the next
                // rule is tried.
                var resultCode = CalculateConditionFormula(rule, properties);
                if (!string.IsNullOrWhiteSpace(resultCode))
                {
                    result = new NextMaintenanceDateResult(expertise.GetNextMaintenanceDateResult(resultCode))
                    {
                        MaintenanceCode = rule.MaintenanceCode
                    };
                    return result;
                }
            }

            result = new NextMaintenanceDateResult(expertise.GetDefaultNextMaintenanceDateResult())
            {
                MaintenanceCode = expertise.DefaultManufacturerMaintenanceCode
            };
            return result;
        }

        /// <summary>
        /// Placeholders are replaced left to right: the current year is inlined, a missing or blank
        /// property becomes 0, and any other property becomes a ? bound to its converted value, so
        /// args follow the order of the ? marks. The rule's ResultCode is bound last, for THEN. For
        /// '#P# &gt; 10' with P = 12, the query is SELECT CASE WHEN ? &gt; 10 THEN ? ELSE '' END
        /// with 12 and the code, and it returns the code.
        /// </summary>
        private string CalculateConditionFormula(ExpNextMaintenanceDateRule rule, IList<DevicePropertyValue> properties)
        {
            var pattern = @"(?:#([\w\.]*)#)";
            var selectQuery = string.Empty;
            var formula = rule.Formula;
            try
            {
                var args = new List<object>();
                formula = Regex.Replace(formula, pattern, match =>
                {
                    if (match.Value == "#ANNEE_EN_COURS#") return DateTime.Now.Year.ToString();
                    var property = properties?.FirstOrDefault(e => ("#" + e.PropertyDefCode + "#") == match.Value);
                    if (property == null || string.IsNullOrWhiteSpace(property.Value)) return "0";
                    args.Add(ToSqlValue(property.Value.GetFormattedDate()));
                    return "?";
                });

                selectQuery = " WHEN " + formula + " THEN ?";
                args.Add(rule.ResultCode);
                return connection.ExecuteScalar<string>("SELECT CASE " + selectQuery + " ELSE '' END", args.ToArray());
            }
            catch (Exception e)
            {
                // Any failure, including invalid SQL coming from the formula, is tracked and
                // treated like a false condition.
                Error.Track(Error.Create(e));
            }

            return string.Empty;
        }

        /// <summary>
        /// Numbers are bound as numbers so that SQLite compares them numerically: '12' gives a
        /// long, '3.5' gives a double, and anything else stays a string, all parsed with the
        /// invariant culture.
        /// </summary>
        private static object ToSqlValue(string value)
        {
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue)) return longValue;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue)) return doubleValue;
            return value;
        }

        private NextMaintenanceDateResult CalculateNextDateFormula(NextMaintenanceDateResult result, IList<DeviceMaintenance> maintenances)
        {
            if (result == null) return null;

            // computedResult is the same object as result until a past year swaps in the worst
            // result, so ResultValue is set on the caller's result.
            var computedResult = result;
            if (string.IsNullOrWhiteSpace(result.NextYearFormula))
            {
                computedResult.ResultValue = result.ResultCode;
            }
            else
            {
                var pattern = @"(?:#([\w\.]*)#)";
                var formula = result.NextYearFormula;
                try
                {
                    // #ANNEE_EN_COURS# becomes the current year, and #LastMaintenanceDateProperty#
                    // becomes the latest year among dated maintenances with the result's
                    // MaintenanceCode; Replace swaps every occurrence at once. For example,
                    // '#LastMaintenanceDateProperty# + 5' with a latest year Y runs SELECT Y + 5.
                    var matches = Regex.Matches(formula, pattern);
                    foreach (Match match in matches)
                    {
                        if (match.Value == "#ANNEE_EN_COURS#")
                        {
                            formula = formula.Replace("#ANNEE_EN_COURS#", DateTime.Now.Year.ToString());
                            continue;
                        }

                        else if ("#LastMaintenanceDateProperty#" == match.Value && maintenances != null && maintenances.Any())
                        {
                            var maintenanceYears =
                                maintenances.Where(maint => maint.MaintenanceCode == result.MaintenanceCode && !string.IsNullOrWhiteSpace(maint.Date)).Select(maint => maint.Date.GetFormattedDate());
                            int latestYear = 0;
                            foreach (var maintenanceYear in maintenanceYears)
                            {
                                // A date that does not parse as an integer after GetFormattedDate
                                // is skipped, and latestYear stays 0 when none parse.
                                if (!int.TryParse(maintenanceYear, out int year) || year <= latestYear) continue;
                                latestYear = year;
                            }

                            if (latestYear != 0)
                            {
                                formula = formula.Replace(match.Value, latestYear.ToString());
                                continue;
                            }

                            computedResult.ResultValue = result.ResultCode;
                            continue;
                        }

                        computedResult.ResultValue = result.ResultCode;
                    }

                    // A placeholder left unreplaced makes this query fail, and the catch below
                    // falls back to ResultCode.
                    computedResult.ResultValue = connection.ExecuteScalar<string>("SELECT " + formula);
                    // A computed integer year earlier than the current year is replaced by the
                    // worst result, whose code becomes the value; non-integer values are kept as
                    // returned.
                    if (int.TryParse(computedResult.ResultValue, out int nextMaintenanceYear) && nextMaintenanceYear < DateTime.Now.Year)
                    {
                        computedResult = new NextMaintenanceDateResult(expertise.GetWorstNextMaintenanceDateResult());
                        computedResult.ResultValue = computedResult.ResultCode;
                    }
                }
                catch (Exception e)
                {
                    Error.Track(Error.Create(e));
                    computedResult.ResultValue = result.ResultCode;
                }
            }

            return computedResult;
        }

        #endregion

        /// <summary>
        /// Also throws ArgumentNullException for an empty list or when every ResultValue is blank.
        /// </summary>
        private static void CheckGetWorstParameters(IList<NextMaintenanceDateResult> results)
        {
            if (results == null || !results.Any() || results.All(r => string.IsNullOrWhiteSpace(r.ResultValue))) throw new ArgumentNullException("results");
        }
    }
}
