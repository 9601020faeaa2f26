// Stand-in for MvvmCross's MvxApplication: the app's registration step and its start view model.
using System;
using System.Collections.Generic;
using System.Reflection;
using MvvmCross.IoC;

namespace MvvmCross.ViewModels
{
    public abstract class MvxApplication
    {
        /// <summary>
        /// The view model RegisterAppStart named; the host shows it first.
        /// </summary>
        public Type AppStartViewModelType { get; private set; }

        public virtual void Initialize()
        {
        }

        protected IEnumerable<Type> CreatableTypes()
        {
            return CreatableTypes(GetType().Assembly);
        }

        protected IEnumerable<Type> CreatableTypes(Assembly assembly)
        {
            return assembly.CreatableTypes();
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            AppStartViewModelType = typeof(TViewModel);
        }
    }
}
