// Stand-in for MvvmCross's type-scan registration calls (CreatableTypes, Inherits, AsInterfaces, RegisterAsLazySingleton).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MvvmCross.IoC
{
    public class MvxServiceTypesAndImplementation
    {
        public MvxServiceTypesAndImplementation(IEnumerable<Type> serviceTypes, Type implementationType)
        {
            ServiceTypes = serviceTypes.ToList();
            ImplementationType = implementationType;
        }

        public List<Type> ServiceTypes { get; }

        public Type ImplementationType { get; }
    }

    public static class MvxTypeExtensions
    {
        /// <summary>
        /// Non-abstract classes that can be built: not open generics, with a public instance constructor.
        /// </summary>
        public static IEnumerable<Type> CreatableTypes(this Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructors(BindingFlags.Public | BindingFlags.Instance).Any());
        }

        public static IEnumerable<Type> Inherits(this IEnumerable<Type> types, Type baseType)
        {
            return types.Where(t => baseType.IsAssignableFrom(t));
        }

        public static IEnumerable<MvxServiceTypesAndImplementation> AsInterfaces(this IEnumerable<Type> types)
        {
            return types.Select(t => new MvxServiceTypesAndImplementation(t.GetInterfaces(), t));
        }

        /// <summary>
        /// Each implementation is built once, on first resolve, and shared by all its interfaces.
        /// </summary>
        public static void RegisterAsLazySingleton(this IEnumerable<MvxServiceTypesAndImplementation> pairs)
        {
            foreach (var pair in pairs)
            {
                ((MvxIoCContainer)Mvx.IoCProvider).LazyConstructAndRegisterSingleton(pair.ServiceTypes, pair.ImplementationType);
            }
        }
    }
}
