/*
 * Configures the MvvmCross application at startup. It registers every creatable type that inherits
 * IService from two named assemblies and from this one, registers a queue service for photo items,
 * and makes LoginViewModel the first screen.
 */
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Synchronization.Photo;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.ViewModels;
using System.Reflection;
using dorvefen.viewmodels.Identification;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.services.Synchronization;
using dorvefen.crossplatform.core.Synchronization;

namespace dorvefen.client
{
    public class App : MvxApplication
    {
        public App()
        {
        }

        public override void Initialize()
        {
            // Each matching type is registered under its interfaces as a lazy singleton, so one
            // instance is created on first resolution and then shared.
            CreatableTypes(Assembly.Load(new AssemblyName("dorvefen.crossplatform.services"))).Inherits(typeof(IService)).AsInterfaces().RegisterAsLazySingleton();
            CreatableTypes(Assembly.Load(new AssemblyName("dorvefen.crossplatform.helpers"))).Inherits(typeof(IService)).AsInterfaces().RegisterAsLazySingleton();
            CreatableTypes().Inherits(typeof(IService)).AsInterfaces().RegisterAsLazySingleton();

            // Only PhotoQueueItem gets an IQueueItemService here, so any other queue item type
            // needs its own call.
            RegisterQueueService<PhotoQueueItem>();

            RegisterAppStart<LoginViewModel>();
        }

        private void RegisterQueueService<QType>() where QType : BaseQueueItem, new()
        {
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IQueueItemService<QType>, QueueItemService<QType>>();
        }


    }
}
