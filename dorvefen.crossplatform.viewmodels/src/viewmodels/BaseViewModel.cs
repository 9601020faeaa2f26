/*
 * Root view model: its constructor resolves the text service from the MvvmCross container, and
 * GetLabel passes codes straight to it. PageTitle raises change notification through SetProperty.
 * LastUserInteraction is static, so one timestamp is shared by every view model; ExtendViewModel
 * compares it with the session validity time.
 */
using System;
using dorvefen.crossplatform.core.Interfaces.Localization;
using MvvmCross;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Xamarin.Essentials;
using MvvmCross.Plugin.File;
using MvvmCross.Logging;
using dorvefen.crossplatform.viewmodels.Events;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.resources.labels;
using dorvefen.crossplatform.core.Api;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using Xamarin.Auth;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.extensions.Tracking;

namespace dorvefen.viewmodels
{
    public abstract class BaseViewModel : MvxViewModel
    {
        protected readonly ITextService textService;

        private string pageTitle;
        public string PageTitle
        {
            get { return pageTitle; }
            set { SetProperty(ref pageTitle, value); }
        }

        /// <summary>
        /// Static, so one value is shared across all view models. While it is null, no interaction
        /// is recorded and ExtendViewModel's session checks treat the session as valid.
        /// </summary>
        public static DateTime? LastUserInteraction { get; set; }

        protected BaseViewModel()
        {
            textService = Mvx.IoCProvider.Resolve<ITextService>();
            // The title is set through the property, so SetProperty raises change notification;
            // subclass constructors run later and can overwrite it.
            PageTitle = "IB2Diag";
        }

        /// <summary>
        /// Retrieve the translated value of a code, using the current language
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetLabel(string code)
        {
            return textService.GetString(code);
        }
        
    }
}
