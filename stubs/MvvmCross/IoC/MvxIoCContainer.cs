// Stand-in for MvvmCross's IoC container: singletons, lazy singletons, constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MvvmCross.IoC
{
    public class MvxIoCContainer : IMvxIoCProvider
    {
        private readonly Dictionary<Type, Func<object>> resolvers = new Dictionary<Type, Func<object>>();

        public bool CanResolve(Type type)
        {
            lock (resolvers)
            {
                return resolvers.ContainsKey(type);
            }
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            Func<object> resolver;
            lock (resolvers)
            {
                if (!resolvers.TryGetValue(type, out resolver))
                {
                    throw new MvxIoCResolveException($"Failed to resolve type {type.FullName}");
                }
            }

            return resolver();
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            resolved = CanResolve(typeof(T)) ? Resolve<T>() : null;
            return resolved != null;
        }

        public T IoCConstruct<T>() where T : class
        {
            return (T)IoCConstruct(typeof(T));
        }

        /// <summary>
        /// Builds the type with its greediest public constructor whose parameters can all be resolved
        /// (a parameter with a default value may be left to its default).
        /// </summary>
        public object IoCConstruct(Type type)
        {
            // This stub falls back to a less greedy constructor when the greediest has a parameter
            // it cannot resolve. MvvmCross takes only the greediest public constructor and throws
            // when one of its parameters cannot be resolved and has no default.
            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length);
            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                if (parameters.All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                {
                    var arguments = parameters.Select(p => CanResolve(p.ParameterType) ? Resolve(p.ParameterType) : p.DefaultValue).ToArray();
                    try
                    {
                        return constructor.Invoke(arguments);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                }
            }

            throw new MvxIoCResolveException($"Failed to construct {type.FullName}: no public constructor whose parameters can all be resolved");
        }

        public void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class
        {
            RegisterSingleton(typeof(TInterface), instance);
        }

        public void RegisterSingleton(Type tInterface, object instance)
        {
            Register(tInterface, () => instance);
        }

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
        {
            LazyConstructAndRegisterSingleton(typeof(TInterface), typeof(TType));
        }

        public void LazyConstructAndRegisterSingleton(Type tInterface, Type tType)
        {
            Register(tInterface, Lazy(() => IoCConstruct(tType)));
        }

        /// <summary>
        /// Registers one shared lazily built instance under several service types.
        /// </summary>
        public void LazyConstructAndRegisterSingleton(IEnumerable<Type> serviceTypes, Type tType)
        {
            var resolver = Lazy(() => IoCConstruct(tType));
            foreach (var serviceType in serviceTypes)
            {
                Register(serviceType, resolver);
            }
        }

        private void Register(Type type, Func<object> resolver)
        {
            lock (resolvers)
            {
                resolvers[type] = resolver;
            }
        }

        /// <summary>
        /// Builds once on first use; a failed build is retried on the next resolve, and a
        /// constructor that needs itself (a dependency cycle) fails instead of looping.
        /// </summary>
        private static Func<object> Lazy(Func<object> factory)
        {
            object instance = null;
            bool constructing = false;
            var gate = new object();
            return () =>
            {
                lock (gate)
                {
                    if (instance == null)
                    {
                        if (constructing)
                        {
                            throw new MvxIoCResolveException("Dependency cycle while constructing a lazy singleton");
                        }

                        constructing = true;
                        try
                        {
                            instance = factory();
                        }
                        finally
                        {
                            constructing = false;
                        }
                    }

                    return instance;
                }
            };
        }
    }
}
