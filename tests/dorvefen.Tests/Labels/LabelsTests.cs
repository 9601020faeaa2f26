using System.Linq;
using System.Reflection;
using dorvefen.resources.labels;
using Xunit;

namespace dorvefen.Tests.Labels
{
    public class LabelsTests
    {
        [Fact]
        public void EveryLabelPropertyFindsItsText()
        {
            var missing = typeof(ViewModel).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrWhiteSpace((string)p.GetValue(null)))
                .Select(p => p.Name)
                .ToList();

            Assert.Empty(missing);
        }

        [Fact]
        public void RoleLabelIsFoundByItsDynamicKey()
        {
            // RoleViewModel reads "role_" + the role id with dots replaced by underscores.
            Assert.Equal(ViewModel.role_User_SeFSR, ViewModel.ResourceManager.GetString("role_" + "User.SeFSR".Replace('.', '_')));
        }
    }
}
