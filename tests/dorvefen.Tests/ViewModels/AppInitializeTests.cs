using System.IO;
using System.Linq;
using System.Reflection;
using Acr.UserDialogs;
using dorvefen.client;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.host;
using MvvmCross;
using MvvmCross.IoC;
using Xunit;

namespace dorvefen.Tests.ViewModels
{
    [Collection("Global")]
    public class AppInitializeTests
    {
        [Fact]
        public void InitializeRegistersEveryServiceOfTheHelpersServicesAndViewModels()
        {
            HostSetup.Setup(Directory.CreateTempSubdirectory().FullName, new ScriptedUserDialogs(TextWriter.Null), TextWriter.Null);

            new App().Initialize();

            var services = new[] { "dorvefen.crossplatform.helpers", "dorvefen.crossplatform.services", "dorvefen.crossplatform.viewmodels" }
                .SelectMany(name => Assembly.Load(name).CreatableTypes().Inherits(typeof(IService))).ToList();
            Assert.Contains(services, t => t.Name == "ImageHelper");
            foreach (var service in services)
            {
                var own = service.GetInterfaces().Where(i => i != typeof(IService) && typeof(IService).IsAssignableFrom(i)
                    && services.Count(s => i.IsAssignableFrom(s)) == 1).ToList();
                Assert.True(own.Count > 0, service.FullName + " has no interface of its own");
                Assert.All(own, i => Assert.IsType(service, Mvx.IoCProvider.Resolve(i)));
            }
        }
    }
}
