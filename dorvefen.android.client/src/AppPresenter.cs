using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.ViewModels;

namespace dorvefen.android.client;

public class AppPresenter : MvxAndroidViewPresenter
{
	public AppPresenter(IEnumerable<Assembly> androidViewAssemblies)
		: base(androidViewAssemblies)
	{
	}

	//
	// problem: this method ignores all parameters passed to it exception FragmentType which basically sees a custom attribute
	// as the title of the tab, ignoring all the other potential parameters.
	// solution: prefill the title of the tab from the parameter set and merge to the attribute.
	//
	protected override Task<bool> ShowViewPagerFragment(Type view, 
		MvxViewPagerFragmentPresentationAttribute attribute,
		MvxViewModelRequest request)
	{
		// Every request shown as a pager fragment must carry a "title" presentation value, which
		// overwrites any title set on the attribute.
		attribute.Title = request.PresentationValues["title"];
		return base.ShowViewPagerFragment(view, attribute, request);
	}
}
