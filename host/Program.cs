using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace dorvefen.host
{
    /// <summary>
    /// Starts the app as Android does: the app's files go to the folder named by DORVEFEN_DATA_DIR
    /// (default: a "data" folder beside the current directory), the server is the one named by
    /// DORVEFEN_SERVER_URL, and the dialogs are shown on the console.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var dataFolder = Environment.GetEnvironmentVariable("DORVEFEN_DATA_DIR") ?? Path.GetFullPath("data");
            Directory.CreateDirectory(dataFolder);
            var navigation = await HostSetup.Start(dataFolder, new ScriptedUserDialogs(), Console.Out);
            Console.WriteLine("Current screen: " + navigation.CurrentViewModel?.GetType().Name);
        }
    }
}
