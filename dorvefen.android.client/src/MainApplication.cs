/*
 * Registers the Android application class, which starts MvvmCross with Setup and App; the handle
 * constructor lets the Android runtime create it.
 */
using System;

using Android.App;
using Android.Runtime;
using AndroidX.AppCompat.App;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Platforms.Android.Views;
using dorvefen.client;

namespace dorvefen.android.client
{
    [Application]
    public class MainApplication : MvxAndroidApplication<Setup, App>
    {
        public MainApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }
}
