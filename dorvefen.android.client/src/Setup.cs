/*
 * Configures MvvmCross startup for App on Android. It selects NLog as the logging backend and
 * supplies a custom view presenter. It registers app services as lazily built singletons and adds
 * three custom binding names for app controls. Before the base log provider is created, it builds
 * a global NLog configuration that writes to a rolling file, so every MvvmCross log goes through
 * that file target.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Print;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using dorvefen.android.client.CustomBindings;
using dorvefen.android.client.Services;
using dorvefen.android.client.Services.AssetInformationReader;
using dorvefen.client;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.viewmodels.Interfaces;
using Google.Android.Material.AppBar;
using Google.Android.Material.Snackbar;
using Google.Android.Material.TextField;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Plugin.Color.Platforms.Android;
using MvvmCross.Plugin.QrCode;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.IO;
using static MvvmCross.Binding.Bindings.Target.Construction.MvxTargetBindingFactoryRegistryExtensions;
using Exception = System.Exception;

namespace dorvefen.android.client
{
    public class Setup : MvxAndroidSetup<App>
    {
        /// <summary>
        /// NLog is chosen here so the provider created by the base call in CreateLogProvider uses
        /// the configuration set there.
        /// </summary>
        public override MvxLogProviderType GetDefaultLogProviderType() => MvxLogProviderType.NLog;

        /// <summary>
        /// The presenter gets the base setup's AndroidViewAssemblies list.
        /// </summary>
        protected override IMvxAndroidViewPresenter CreateViewPresenter() => new AppPresenter(AndroidViewAssemblies);

        protected override void RegisterDefaultSetupDependencies(IMvxIoCProvider iocProvider)
        {
            // The base defaults are registered first. These services are built lazily, on first
            // resolve, and then shared.
            base.RegisterDefaultSetupDependencies(iocProvider);
            // Resolving IAuthService, IRegexDatabaseInitializer or IMvxQrCode yields the Android
            // implementation named beside it.
            iocProvider.LazyConstructAndRegisterSingleton<IAuthService, AuthService>();
            iocProvider.LazyConstructAndRegisterSingleton<IRegexDatabaseInitializer, RegexDatabaseInitializer>();
            iocProvider.LazyConstructAndRegisterSingleton<IMvxQrCode, QrCodeService>();
        }

        /// <summary>
        /// A layout binds to one of these target names; FillTargetFactories pairs each name with
        /// exactly one control type and binding class.
        /// </summary>
        private const string ContentImageBinding = "ContentImage";
        private const string ClearBinding = "Clear";
        private const string ChooserStateBinding = "ChooserState";

        protected override void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
        {
            registry.RegisterCustomBindingFactory<Controls.EOImageView>(ContentImageBinding, v => new ImageViewBinding(v));
            registry.RegisterCustomBindingFactory<ImageSwitcher>(ChooserStateBinding, v => new ImageSwitcherBinding(v));
            registry.RegisterCustomBindingFactory<Controls.EOMvxAutoCompleteTextView>(ClearBinding, v => new EOMvxAutoCompleteTextViewBinding(v));
            // The framework's default target factories are added after the three custom ones.
            base.FillTargetFactories(registry);
        }

        protected override IMvxLogProvider CreateLogProvider()
        {
            var config = new NLog.Config.LoggingConfiguration();

            // For example, the log is written to Logs/IB2Diag-Log.log in the app's private files
            // directory. It is archived when it passes 6,000,000 bytes or when the day changes.
            // Rolling numbering makes IB2Diag-Log.0.log the newest archive, and at most 14
            // archives are kept.
            var logfile = new NLog.Targets.FileTarget("logfile")
            {
                FileName = Path.Combine(Android.App.Application.Context.FilesDir.Path, "Logs", "IB2Diag-Log.log"),
                ArchiveFileName = Path.Combine(Android.App.Application.Context.FilesDir.Path, "Logs", "IB2Diag-Log.{#}.log"),
                ArchiveAboveSize = 6000000,
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
                MaxArchiveFiles = 14,
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Rolling
            };

            // Each entry holds a year/month/day hour:minute:second timestamp, the level, the
            // message, the call stack, the exception, and the exception's stack trace. Slashes and
            // colons are escaped for NLog's date format.
            logfile.Layout = NLog.Layouts.Layout.FromString("${date:format=yyyy\\/MM\\/dd HH\\:mm\\:ss} - ${level} - ${message} - ${stacktrace} - ${exception} - ${exception:format=stacktrace}");

            // Only Info through Fatal are written; Debug and Trace entries are dropped.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile);

            // The configuration is set globally before the base call, so the provider the base
            // call creates logs through these rules.
            LogManager.Configuration = config;
            return base.CreateLogProvider();
        }
    }
}
