/*
 * Lets a view model bind an IMvxCommand to EOMvxAutoCompleteTextView's ClearCommand, which the
 * view runs when its clear area is tapped.
 */
using Android.Graphics.Drawables;
using MvvmCross.Platforms.Android.Binding.Target;
using System;

namespace dorvefen.android.client.CustomBindings
{
    using Android.Views;
    using MvvmCross.Commands; 
    using MvvmCross.Exceptions;
    using Controls;

    public class EOMvxAutoCompleteTextViewBinding : MvxAndroidTargetBinding
    { 
        public override MvvmCross.Binding.MvxBindingMode DefaultMode => MvvmCross.Binding.MvxBindingMode.TwoWay;

        public override Type TargetType => typeof(IMvxCommand);

        public EOMvxAutoCompleteTextViewBinding(EOMvxAutoCompleteTextView target) : base(target) { }

        protected override void SetValueImpl(object target, object value)
        {
            if (!(target is EOMvxAutoCompleteTextView control))
                return;
            // Null and non-command values are ignored, so an earlier command stays assigned rather
            // than being cleared.
            var command = value as IMvxCommand;
            if(command != null)
                control.ClearCommand = command;
        }
          
    }
}
