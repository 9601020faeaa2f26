/*
 * Binds a SiteRootChooserItemState to an ImageSwitcher. The refresh flag chooses fade or no-op
 * transition animations, and then the selection flag chooses either a fixed drawable or the image
 * file at the state's device-type path. Targets that are not ImageSwitchers and values that are
 * not states are ignored.
 */
namespace dorvefen.android.client.CustomBindings
{
    using Android.Net;
    using Android.Widget;
    using Java.IO;
    using MvvmCross.Platforms.Android.Binding.Target;
    using System;
    using crossplatform.viewmodels.Sites.SiteRootChooser;

    public class ImageSwitcherBinding : MvxAndroidTargetBinding
    {
        #region Constructor

        public ImageSwitcherBinding(object target) : base(target)
        {
        }

        #endregion Constructor

        #region Overrides of MvxPropertyInfoTargetBinding<CircleImageView>

        public override Type TargetType => typeof(SiteRootChooserItemState);

        protected override void SetValueImpl(object target, object value)
        {
            if (!(target is ImageSwitcher imageSwitcher))
                return;

            if (!(value is SiteRootChooserItemState state))
                return;

            // Animations are set before the image changes because the switcher plays its current
            // in/out pair on that swap. Without this step, a non-refreshing update would replay
            // whatever animations were set last.
            if (state.IsRefreshing)
            {
                imageSwitcher.SetInAnimation(imageSwitcher.Context, Resource.Animation.abc_fade_in);
                imageSwitcher.SetOutAnimation(imageSwitcher.Context, Resource.Animation.abc_fade_out);
            }
            else
            {
                imageSwitcher.SetInAnimation(imageSwitcher.Context, Resource.Animation.abc_none);
                imageSwitcher.SetOutAnimation(imageSwitcher.Context, Resource.Animation.abc_none);
            }

            if(state.IsSelected)
                imageSwitcher.SetImageResource(Resource.Drawable.ic_groundmining_true);
            else 
                imageSwitcher.SetImageURI(Android.Net.Uri.FromFile(new File(state.DeviceTypeCodeImagePath)));
        }  
        #endregion Overrides of MvxPropertyInfoTargetBinding<CircleImageView>
    }
}
