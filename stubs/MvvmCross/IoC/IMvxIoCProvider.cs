// Stand-in for MvvmCross's IoC provider interface (MvvmCross.IoC.IMvxIoCProvider): the calls the project and its host make.
using System;

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        T Resolve<T>() where T : class;

        bool TryResolve<T>(out T resolved) where T : class;

        T IoCConstruct<T>() where T : class;

        object IoCConstruct(Type type);

        void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
    }

    public class MvxIoCResolveException : Exception
    {
        public MvxIoCResolveException(string message) : base(message)
        {
        }
    }
}
