using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.core.Users;
using dorvefen.crossplatform.services.Synchronization;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using SolmeTec.Plugins.Pdf;
using SQLite;

namespace dorvefen.Tests.Helpers
{
    /// <summary>
    /// A temporary file store with the app's IoC registrations (App's IService scan of 005 and 006 plus
    /// what the host registers), a signed-in user of country 7 and a small expertise.
    /// </summary>
    public sealed class HelperEnvironment : IDisposable
    {
        public const int CountryId = 7;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "helpers-" + Path.GetRandomFileName());
        public readonly MvxFileStore Store;
        private readonly MvxIoCContainer ioc = new MvxIoCContainer();

        public HelperEnvironment(Action<ExpertiseModel> configure = null, params string[] rights)
        {
            Directory.CreateDirectory(Root);
            Store = new MvxFileStore(Root);
            ioc.RegisterSingleton<IMvxFileStore>(Store);
            ioc.RegisterSingleton<IMvxLog>(new MvxConsoleLog());
            ioc.RegisterSingleton<Cheesebaron.MvxPlugins.Settings.ISettings>(new Cheesebaron.MvxPlugins.Settings.FileSettings(Path.Combine(Root, "settings.json")));
            ioc.RegisterSingleton<IPdf>(new PdfGenerator());
            ioc.RegisterSingleton<IRegexDatabaseInitializer>(new ExistingRegexDatabase());
            ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxInlineMainThreadDispatcher());
            foreach (var name in new[] { "dorvefen.crossplatform.services", "dorvefen.crossplatform.helpers" })
                foreach (var pair in Assembly.Load(name).CreatableTypes().Inherits(typeof(IService)).AsInterfaces())
                    ioc.LazyConstructAndRegisterSingleton(pair.ServiceTypes, pair.ImplementationType);
            ioc.LazyConstructAndRegisterSingleton<IQueueItemService<PhotoQueueItem>, QueueItemService<PhotoQueueItem>>();

            var settings = Get<ISettingsService>();
            settings.SetLoguedUser(new LoguedUserSettings { Login = "tech", FirstName = "Ann", LastName = "Lee", CountryId = CountryId, Culture = "en", Rights = rights.ToList() });
            settings.SetAppUser(new AppUserModel { Login = "tech", Countries = new List<Country> { new Country { Id = CountryId, Code = "FR" } } });

            var expertise = new ExpertiseModel { MandatoryRules = new List<ExpMandatoryRule>() };
            expertise.PropertyDefs.AddRange(new[] { Def("MARQUE", ExpPropertyDefType.BRAND), Def("REF", ExpPropertyDefType.REFERENCE), Def("SN", ExpPropertyDefType.SerialNumber) });
            expertise.DeviceTypeCodes.AddRange(new[]
            {
                new ExpDeviceTypeCode { DeviceTypeCode = "SITE", DeviceType = (int)ExpDeviceType.Site, DeviceTypeImageName = "site" },
                new ExpDeviceTypeCode { DeviceTypeCode = "POSTE", DeviceType = (int)ExpDeviceType.Substation, DeviceTypeImageName = "poste" },
                new ExpDeviceTypeCode
                {
                    DeviceTypeCode = "CB", ReportFamilyCode = "Breakers", DeviceTypeImageName = "cb", TXRVisualStateMandatory = true,
                    TXRProperties = new List<string> { "REF", "SN" },
                    Constats = new List<ExpConstat> { new ExpConstat { Code = "VS_OK", ColorHexaCode = "#00FF00", ExpConstatRecType = (int)ExpConstatRecType.VisualAppreciation } }
                }
            });
            configure?.Invoke(expertise);
            Write($"RessourcesExpertises-{CountryId}/expertise.js", JsonConvert.SerializeObject(expertise));
            foreach (var image in new[] { "site", "poste", "cb" })
                Write($"RessourcesExpertises-{CountryId}/images/{image}.png", "png");

            using (var labels = new SQLiteConnection(Store.NativePath($"RessourcesExpertises-{CountryId}/expertiseLabels.sql")))
            {
                labels.CreateTable<ExpertiseLabelModel>();
                labels.Insert(new ExpertiseLabelModel { LabelCode = "Report.Title", CultureCode = "en", Traduction = "Pre-report" });
            }
            Get<IExpertiseLabelsService>().LoadConnection();
        }

        public T Get<T>() where T : class => ioc.Resolve<T>();

        public void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Store.NativePath(path)));
            File.WriteAllText(Store.NativePath(path), content);
        }

        public void Dispose()
        {
            SQLiteAsyncConnection.ResetPool();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static ExpPropertyDef Def(string code, ExpPropertyDefType type) => new ExpPropertyDef { PropertyDefCode = code, ExpPropertyDefType = (int)type };

        /// <summary>
        /// The regex database is written by the test before the helper opens it.
        /// </summary>
        private class ExistingRegexDatabase : IRegexDatabaseInitializer
        {
            public void InitializeDatabase(string databaseFolder, string databaseFileName)
            {
            }
        }
    }
}
