// Stand-in for MvvmCross's bundle of string values passed along a navigation (IMvxBundle, MvxBundle).
using System.Collections.Generic;

namespace MvvmCross.ViewModels
{
    public interface IMvxBundle
    {
    }

    /// <summary>
    /// The navigation reads only that a bundle is given (a tab), not its values.
    /// </summary>
    public class MvxBundle : IMvxBundle
    {
        public MvxBundle(IDictionary<string, string> data)
        {
        }
    }
}
