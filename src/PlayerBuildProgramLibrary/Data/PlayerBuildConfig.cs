/*
 * Plain build settings read from the input data: locations, product identity, flags, crash
 * reporting and the plugins to copy. Services and Plugins start non-null, as an empty instance and
 * an empty array.
 */
using NiceIO;

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public NPath DestinationPath;
        public NPath StagingArea;
        public NPath PlayerPackage;
        public string ProductName;
        public string ApplicationIdentifier;
        public bool Development;
        public bool InstallIntoBuildsFolder;
        public bool UseNewInputSystem;
        public ServicesConfig Services = new ServicesConfig();
        public Plugin[] Plugins = new Plugin[0];

        public class ServicesConfig
        {
            public bool EnableCrashReporting;
        }
    }

    public class Plugin
    {
        /// <summary>
        /// Relative asset path. SetupPlayerBuild appends all of it under the player plugins folder.
        /// </summary>
        public NPath AssetPath;
        public string CompileFlags;
        public bool AddToEmbeddedBinaries;
    }
}
