// Stand-in for MvvmCross's IoC provider interface (MvvmCross.IoC.IMvxIoCProvider): the calls the project and its host make.
using System;

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        bool CanResolve<T>() where T : class;

        bool CanResolve(Type type);

        T Resolve<T>() where T : class;

        object Resolve(Type type);

        bool TryResolve<T>(out T resolved) where T : class;

        T IoCConstruct<T>() where T : class;

        object IoCConstruct(Type type);

        void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class;

        void RegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class;

        void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;

        void RegisterType(Type tFrom, Type tTo);

        void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;

        void LazyConstructAndRegisterSingleton(Type tInterface, Type tType);
    }

    public class MvxIoCResolveException : Exception
    {
        public MvxIoCResolveException(string message) : base(message)
        {
        }
    }
}
