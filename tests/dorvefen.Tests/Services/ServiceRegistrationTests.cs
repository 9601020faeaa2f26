using System.Linq;
using System.Reflection;
using Cheesebaron.MvxPlugins.Settings;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.services.Synchronization;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Xunit;

namespace dorvefen.Tests.Services
{
    [Collection("Global")]
    public class ServiceRegistrationTests : System.IDisposable
    {
        private readonly TempStore temp = new TempStore();

        public void Dispose()
        {
            temp.Dispose();
        }

        /// <summary>
        /// Registers what the host registers and what App's scan of the services assembly finds.
        /// </summary>
        [Fact]
        public void EveryServiceOfTheAssemblyIsBuiltByTheIoC()
        {
            var previous = Mvx.IoCProvider;
            var container = new MvxIoCContainer();
            Mvx.IoCProvider = container;
            try
            {
                container.RegisterSingleton<IMvxFileStore>(temp.Store);
                container.RegisterSingleton<IMvxLog>(new MvxConsoleLog());
                container.RegisterSingleton<ISettings>(new FileSettings(temp.SettingsFile));
                container.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxInlineMainThreadDispatcher());
                var assembly = typeof(QueueItemService<>).Assembly;
                assembly.CreatableTypes().Inherits(typeof(IService)).AsInterfaces().RegisterAsLazySingleton();
                container.LazyConstructAndRegisterSingleton<IQueueItemService<PhotoQueueItem>, QueueItemService<PhotoQueueItem>>();

                var services = assembly.CreatableTypes().Where(t => typeof(IService).IsAssignableFrom(t)).ToList();
                Assert.NotEmpty(services);
                foreach (var type in services)
                {
                    Assert.IsType(type, container.IoCConstruct(type));
                    foreach (var serviceInterface in type.GetInterfaces())
                    {
                        Assert.IsAssignableFrom(serviceInterface, container.Resolve(serviceInterface));
                    }
                }
            }
            finally
            {
                Mvx.IoCProvider = previous;
            }
        }
    }
}
