// Stand-in for MvvmCross's PreserveAttribute (a linker hint): MvvmCross is not served by any registry.
using System;

namespace MvvmCross
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }
}
