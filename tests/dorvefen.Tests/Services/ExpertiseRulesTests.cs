/*
 * Unit tests of three expertise services: the mandatory-property rules, the next-maintenance-date
 * computation, and the expertise labels. The first two are built straight on an ExpertiseModel
 * held in a field. Their catalogue and expertise dependencies come from Fake.Of delegates that
 * answer by method name, and the maintenance service gets an in-memory SQLite connection. xUnit
 * creates a new class instance per test, so each test starts with fresh fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extension.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.WorkModel.Nameplate;
using dorvefen.crossplatform.services.Expertise;
using dorvefen.services.Expertise;
using MvvmCross.Logging;
using SQLite;
using Xunit;

namespace dorvefen.Tests.Services
{
    public class MandatoryRulesTests
    {
        /// <summary>
        /// The first enum value that counts as a product identifier; First throws if there is none.
        /// </summary>
        private static readonly ExpPropertyDefType IdentifierType = Enum.GetValues<ExpPropertyDefType>().First(t => t.IsProductIdentifier());

        /// <summary>
        /// REF is the identifier, NP a nameplate property and DIAG a diagnostic one. MandatoryRules
        /// starts null.
        /// </summary>
        private readonly ExpertiseModel expertise = new ExpertiseModel
        {
            PropertyDefs = new List<ExpPropertyDef>
            {
                new ExpPropertyDef { PropertyDefCode = "REF", ExpPropertyDefType = (int)IdentifierType },
                new ExpPropertyDef { PropertyDefCode = "NP", ExpPropertyDefType = (int)ExpPropertyDefType.Nameplate },
                new ExpPropertyDef { PropertyDefCode = "DIAG", ExpPropertyDefType = (int)ExpPropertyDefType.Diagnostic },
            }
        };

        /// <summary>
        /// Answer given to PropertyValueExists, i.e. whether the reference is in the catalogue.
        /// </summary>
        private bool referenceInCatalog = true;
        /// <summary>
        /// Values every catalogue search returns; tests change them between calls.
        /// </summary>
        private readonly List<string> catalogValues = new List<string>();
        /// <summary>
        /// Search properties passed to each catalogue search, in call order.
        /// </summary>
        private readonly List<IList<SearchProperty>> catalogSearches = new List<IList<SearchProperty>>();

        private Task<IEnumerable<string>> Mandatory(params (string Code, string Value)[] values)
        {
            // Any call other than PropertyValueExists is taken as the search: its third argument
            // is recorded and catalogValues comes back as a task.
            var catalog = Fake.Of<ICatalogService>((method, args) =>
            {
                if (method.Name == nameof(ICatalogService.PropertyValueExists)) return referenceInCatalog;
                catalogSearches.Add((IList<SearchProperty>)args[2]);
                return Task.FromResult(catalogValues.Select(v => new CatalogProperty { Value = v }).ToList());
            });
            // Every call to the expertise service answers the same model, so rule edits in a test
            // are seen on the next call.
            var expertiseService = Fake.Of<IExpertiseService>((method, args) => expertise);
            var service = new ExpertiseMandatoryRulesService(catalog, new MvxConsoleLog(), expertiseService, null);
            // Every reading is tied to device type "DT".
            return service.GetMandatoryProperties(values.Select(v => new PropertyValue { Code = v.Code, Value = v.Value }).ToList(), "DT");
        }

        private static ExpMandatoryRule Rule(string property, MandatoryRuleSourceTypeFlag source, string condition = "C", params string[] accepted)
        {
            // Every rule built here uses the Equals operator, with "C" as the default condition
            // property.
            return new ExpMandatoryRule { PropertyDefCode = property, SourceType = source, ConditionPropertyCode = condition, Operator = MandatoryRuleOperatorFlag.Equals, PossibleValues = accepted };
        }

        [Fact]
        public async Task WithoutRulesTheOldExpertiseNameplateAndDiagnosticPropertiesAreMandatory()
        {
            // With MandatoryRules null, the nameplate and diagnostic properties are mandatory in
            // definition order, but the identifier is not. An empty rule list gives none, so null
            // and empty differ.
            Assert.Equal(new[] { "NP", "DIAG" }, await Mandatory());
            expertise.MandatoryRules = new List<ExpMandatoryRule>();
            Assert.Empty(await Mandatory());
        }

        [Fact]
        public async Task NameplateRulesNeedEveryReadingAccepted()
        {
            expertise.MandatoryRules = new List<ExpMandatoryRule>
            {
                Rule("ALWAYS", MandatoryRuleSourceTypeFlag.Arbitrary),
                Rule("P1", MandatoryRuleSourceTypeFlag.Nameplate, "C", "A", "B"),
                Rule("P2", MandatoryRuleSourceTypeFlag.Nameplate, "C", "Z"),
                Rule("P2", MandatoryRuleSourceTypeFlag.Nameplate, "D", "", "Y"),
                Rule("P3", MandatoryRuleSourceTypeFlag.Nameplate, "MISSING", "A"),
                new ExpMandatoryRule { PropertyDefCode = "P4", SourceType = MandatoryRuleSourceTypeFlag.Nameplate, ConditionPropertyCode = "C" },
            };

            // First call, with C=A and D=" ": ALWAYS needs no reading. P1 accepts A. P2 fails on C
            // (needs Z) but passes its D rule, where the blank reading matches the empty accepted
            // value, so one matching rule suffices. P3's condition MISSING has no reading, and P4
            // lists no accepted values. Second call: C is read as both A and Q; Q is not accepted,
            // so P1 drops out.
            Assert.Equal(new[] { "ALWAYS", "P1", "P2" }, await Mandatory(("C", "A"), ("D", " ")));
            Assert.Equal(new[] { "ALWAYS" }, await Mandatory(("C", "A"), ("C", "Q")));
        }

        [Fact]
        public async Task CatalogRulesSearchWithKnownIdentifiersAndNeedEveryValueAccepted()
        {
            expertise.MandatoryRules = new List<ExpMandatoryRule> { Rule("P1", MandatoryRuleSourceTypeFlag.Catalog, "RATING", "16", "32") };
            catalogValues.AddRange(new[] { "16", "32" });

            // NP is left out of the search, which only carries the known identifier REF. Both
            // returned values, 16 and 32, are accepted, so P1 is mandatory.
            Assert.Equal(new[] { "P1" }, await Mandatory(("REF", "X1"), ("NP", "n")));
            Assert.Equal("REF", Assert.Single(catalogSearches[0]).PropertyCode);

            catalogValues.Add("63");
            // 63 is not an accepted value, so P1 drops out even though 16 and 32 still are.
            Assert.Empty(await Mandatory(("REF", "X1")));

            referenceInCatalog = false;
            catalogValues.Clear();
            catalogValues.Add("16");
            // With the reference unknown, the search is made with an empty property list, and the
            // lone value 16 makes P1 mandatory.
            Assert.Equal(new[] { "P1" }, await Mandatory(("REF", "X1")));
            Assert.Empty(catalogSearches.Last());
        }
    }

    public class NextMaintenanceDateTests
    {
        /// <summary>
        /// Expected years are derived from the current year, so the tests do not depend on when
        /// they run.
        /// </summary>
        private static readonly int Year = DateTime.Now.Year;

        /// <summary>
        /// Rule results by rank: LATE 1, NONE 2 (the default when there is no usable maintenance),
        /// IN5 3 (a year formula on the last maintenance) and OK 4 (the plain default). MANUF is
        /// the maintenance code the defaults report.
        /// </summary>
        private readonly ExpertiseModel expertise = new ExpertiseModel
        {
            DefaultManufacturerMaintenanceCode = "MANUF",
            NextMaintenanceDateResults = new List<ExpNextMaintenanceDateResult>
            {
                new ExpNextMaintenanceDateResult { ResultCode = "LATE", Rank = 1 },
                new ExpNextMaintenanceDateResult { ResultCode = "NONE", Rank = 2, IsDefaultWithoutMaintenance = true },
                new ExpNextMaintenanceDateResult { ResultCode = "IN5", Rank = 3, NextYearFormula = "#LastMaintenanceDateProperty# + 5" },
                new ExpNextMaintenanceDateResult { ResultCode = "OK", Rank = 4, IsDefault = true },
            },
            DeviceTypeCodes = new List<ExpDeviceTypeCode>
            {
                new ExpDeviceTypeCode
                {
                    DeviceTypeCode = "DT",
                    NextMaintenanceDateRules = new List<ExpNextMaintenanceDateRule>
                    {
                        new ExpNextMaintenanceDateRule { VisualStatusCode = "GOOD", MaintenanceCode = "M1", ResultCode = "IN5" },
                        new ExpNextMaintenanceDateRule { VisualStatusCode = "WORN", MaintenanceCode = "M1", MaintenanceStatusCode = "C1", Formula = "#AGE# > 10", ResultCode = "LATE" },
                    }
                }
            }
        };

        /// <summary>
        /// A new service and a new in-memory database on every access.
        /// </summary>
        private NextMaintenanceDateService Service => new NextMaintenanceDateService(expertise, new SQLiteConnection(":memory:"));

        /// <summary>
        /// The device is always of type DT and carries a single AGE property.
        /// </summary>
        private NextMaintenanceDateResult Compute(string visualState, string age, params DeviceMaintenance[] maintenances)
        {
            var device = new Device { DeviceTypeCode = "DT", VisualStateCode = visualState };
            var properties = new List<DevicePropertyValue> { new DevicePropertyValue { PropertyDefCode = "AGE", Value = age } };
            return Service.Compute(device, maintenances.ToList(), properties);
        }

        private static DeviceMaintenance Maintenance(string date, string code = "M1", string finding = null)
        {
            return new DeviceMaintenance { MaintenanceCode = code, ConstatCode = finding, Date = date };
        }

        [Fact]
        public void DevicesWithoutVisualStateOrDatedMaintenanceEscapeTheRules()
        {
            // Without a visual state the result is null. A blank date gives NONE, with MANUF as
            // maintenance code and the code itself as value.
            Assert.Null(Compute(null, "1", Maintenance("01/01/2020")));
            var result = Compute("GOOD", "1", Maintenance(" "));
            Assert.Equal(("NONE", "MANUF", "NONE"), (result.ResultCode, result.MaintenanceCode, result.ResultValue));
            // Null properties throw instead of being read as an empty list.
            Assert.Throws<ArgumentNullException>(() => Service.Compute(new Device(), new List<DeviceMaintenance>(), null));
        }

        [Fact]
        public void AMatchingRuleGivesItsResultAndItsYearFromTheLastMaintenance()
        {
            // Worked case: the latest M1 date is in Year-1 (the Year-3 entry is older, and the
            // 1990 M2 entry has another code), and +5 gives Year+4.
            var result = Compute("GOOD", "1", Maintenance($"01/01/{Year - 3}"), Maintenance($"05/05/{Year - 1}"), Maintenance("01/01/1990", "M2"));
            Assert.Equal(("IN5", "M1", (Year + 4).ToString()), (result.ResultCode, result.MaintenanceCode, result.ResultValue));

            // 2000 + 5 is already past, so the result becomes LATE, with LATE as its value instead
            // of a year.
            var overdue = Compute("GOOD", "1", Maintenance("01/01/2000"));
            Assert.Equal(("LATE", "LATE"), (overdue.ResultCode, overdue.ResultValue));
        }

        [Fact]
        public void FormulaRulesUsePropertyValuesAndFallBackToTheDefaults()
        {
            // AGE 15 meets "#AGE# > 10" with M1 and finding C1, so the WORN rule gives LATE.
            Assert.Equal("LATE", Compute("WORN", "15", Maintenance("01/01/2020", "M1", "C1")).ResultCode);

            // A failed formula gives the default OK, reported under MANUF.
            var notMet = Compute("WORN", "5", Maintenance("01/01/2020", "M1", "C1"));
            Assert.Equal(("OK", "MANUF"), (notMet.ResultCode, notMet.MaintenanceCode));

            // With finding C2, or with only an M2 entry beside an undated one, the result is NONE.
            // A visual state that no rule names, such as BROKEN, gives OK.
            Assert.Equal("NONE", Compute("WORN", "15", Maintenance("01/01/2020", "M1", "C2")).ResultCode);
            Assert.Equal("NONE", Compute("GOOD", "1", Maintenance("01/01/2020", "M2"), Maintenance(null)).ResultCode);
            Assert.Equal("OK", Compute("BROKEN", "1", Maintenance("01/01/2020")).ResultCode);
        }

        [Fact]
        public void TheWorstResultIsTheEarliestYearOfTheWorstRank()
        {
            NextMaintenanceDateResult Result(int rank, string value) => new NextMaintenanceDateResult { Rank = rank, ResultValue = value };

            var late = Result(1, "LATE");
            Assert.Same(late, Service.GetWorst(new List<NextMaintenanceDateResult> { Result(3, "2030"), late }));
            var early = Result(4, "2027");
            Assert.Same(early, Service.GetWorst(new List<NextMaintenanceDateResult> { Result(3, "2030"), early, Result(3, "x") }));
            // A whitespace-only value makes GetWorst throw instead of returning a result.
            Assert.Throws<ArgumentNullException>(() => Service.GetWorst(new List<NextMaintenanceDateResult> { Result(3, " ") }));
        }
    }

    /// <summary>
    /// Its settings service shares the static settings cache with the app's runs, so it runs with them.
    /// </summary>
    [Collection("Global")]
    public class ExpertiseLabelsTests
    {
        [Fact]
        public void ACountryWithoutLabelsGetsAnEmptyTableAndTheCodesBack()
        {
            using (var temp = new TempStore())
            {
                // A fresh settings service in the temporary store, with a signed-in user of
                // country 5.
                var settings = temp.NewSettings();
                settings.SetLoguedUser(new LoguedUserSettings { Login = "tech", CountryId = 5, Culture = "en" });
                // The country's resource folder exists but is empty. After LoadConnection the
                // service reports itself unavailable, and GetString returns the key it was given.
                temp.Store.EnsureFolderExists("RessourcesExpertises-5");
                var labels = new ExpertiseLabelsService(settings, temp.Store);

                labels.LoadConnection();
                Assert.False(labels.IsAvailable());
                Assert.Equal("Report.Title", labels.GetString("Report.Title"));
            }
        }
    }
}
