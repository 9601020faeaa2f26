// Stand-in for MvvmCross's static Mvx entry point: holds the IoC provider the app resolves from.
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        private static IMvxIoCProvider ioCProvider;

        /// <summary>
        /// The host may set its own container; the first get without one creates an empty container.
        /// </summary>
        public static IMvxIoCProvider IoCProvider
        {
            get { return ioCProvider ?? (ioCProvider = new MvxIoCContainer()); }
            set { ioCProvider = value; }
        }
    }
}
