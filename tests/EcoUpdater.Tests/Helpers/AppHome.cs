[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EcoUpdater.Tests.Helpers
{
    /// <summary>
    /// Points HOME at a fresh temporary folder (user settings in .local/share and Documents live
    /// there; GetFolderPath gives "" for a folder that does not exist) and puts
    /// the example device list where LoadDevicesFromHexCrypt reads it:
    /// Documents/"EcoUpdater\1.0.0.0"/HexCryptDevConf.xml (one folder name on Linux).
    /// </summary>
    public static class AppHome
    {
        public static readonly string ExampleDeviceList = Path.Combine(RepositoryRoot(), "EcoUpdater", "HexCryptDevConf.xml");

        public static string Prepare()
        {
            var home = Directory.CreateTempSubdirectory("ecoupdater-home").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            var folder = Path.Combine(home, "Documents", "EcoUpdater\\1.0.0.0");
            Directory.CreateDirectory(folder);
            File.Copy(ExampleDeviceList, Path.Combine(folder, "HexCryptDevConf.xml"));
            return home;
        }

        /// <summary>
        /// A new start, as the program makes it: the Bootstrapper fills the container and IoC.
        /// </summary>
        public static void Start()
        {
            Prepare();
            new Bootstrapper();
        }

        private static string RepositoryRoot()
        {
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "EcoUpdater.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
