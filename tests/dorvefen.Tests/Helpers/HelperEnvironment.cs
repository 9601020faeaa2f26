/*
 * Builds a throwaway app environment for one test. It sets up the host on a fresh temporary folder
 * with silent dialogs and output, runs App.Initialize so services resolve from the IoC container,
 * and signs in a user of CountryId. It then writes an expertise, its images and a labels SQLite
 * database under the country's resource folder, and has the labels service open that database. The
 * constructor's order matters: the store and settings are only resolvable after Initialize, and
 * LoadConnection needs the labels file to exist. Dispose undoes the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Acr.UserDialogs;
using dorvefen.client;
using dorvefen.host;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;
using MvvmCross;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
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
        /// <summary>
        /// A random name per instance keeps each environment's files apart; the folder itself is
        /// only created by the constructor.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "helpers-" + Path.GetRandomFileName());
        public readonly MvxFileStore Store;

        /// <summary>
        /// configure runs after the default definitions are added and before serialization, so its
        /// changes reach the written file; rights becomes the user's Rights list, empty when none
        /// are passed.
        /// </summary>
        public HelperEnvironment(Action<ExpertiseModel> configure = null, params string[] rights)
        {
            Directory.CreateDirectory(Root);
            HostSetup.Setup(Root, new ScriptedUserDialogs(TextWriter.Null), TextWriter.Null);
            new App().Initialize();
            // The cast requires the concrete MvxFileStore, whose NativePath is used below; it
            // throws InvalidCastException if another implementation is registered.
            Store = (MvxFileStore)Get<IMvxFileStore>();

            var settings = Get<ISettingsService>();
            // Both users share the login and CountryId, and the app user's country list holds that
            // id, so the signed-in country is one the user has.
            settings.SetLoguedUser(new LoguedUserSettings { Login = "tech", FirstName = "Ann", LastName = "Lee", CountryId = CountryId, Culture = "en", Rights = rights.ToList() });
            settings.SetAppUser(new AppUserModel { Login = "tech", Countries = new List<Country> { new Country { Id = CountryId, Code = "FR" } } });

            var expertise = new ExpertiseModel { MandatoryRules = new List<ExpMandatoryRule>() };
            expertise.PropertyDefs.AddRange(new[] { Def("MARQUE", ExpPropertyDefType.BRAND), Def("REF", ExpPropertyDefType.REFERENCE), Def("SN", ExpPropertyDefType.SerialNumber) });
            // The CB code is the one with TXR settings: its TXR properties name the REF and SN
            // codes defined just above.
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
            // Paths are relative to the store and become native paths in Write, e.g.
            // RessourcesExpertises-7/expertise.js.
            Write($"RessourcesExpertises-{CountryId}/expertise.js", JsonConvert.SerializeObject(expertise));
            // One file per DeviceTypeImageName above, so each device type's image is found.
            foreach (var image in new[] { "site", "poste", "cb" })
                Write($"RessourcesExpertises-{CountryId}/images/{image}.png", "png");

            // The using block closes this connection before LoadConnection opens the same file.
            using (var labels = new SQLiteConnection(Store.NativePath($"RessourcesExpertises-{CountryId}/expertiseLabels.sql")))
            {
                labels.CreateTable<ExpertiseLabelModel>();
                labels.Insert(new ExpertiseLabelModel { LabelCode = "Report.Title", CultureCode = "en", Traduction = "Pre-report" });
            }
            Get<IExpertiseLabelsService>().LoadConnection();
        }

        public T Get<T>() where T : class => Mvx.IoCProvider.Resolve<T>();

        public void Write(string path, string content)
        {
            // File.WriteAllText does not create folders, so the parent directory is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(Store.NativePath(path)));
            File.WriteAllText(Store.NativePath(path), content);
        }

        public void Dispose()
        {
            // Closing pooled async connections first keeps the database files under Root from
            // being held open; an IOException on delete is swallowed, leaving the folder in temp
            // without failing the test.
            SQLiteAsyncConnection.ResetPool();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static ExpPropertyDef Def(string code, ExpPropertyDefType type) => new ExpPropertyDef { PropertyDefCode = code, ExpPropertyDefType = (int)type };
    }
}
