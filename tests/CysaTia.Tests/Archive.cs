// Test helper: the program's DatabaseManager joined with its DatabaseMapper as App.OnStartup joins
// them, over the native stand-in, on a data folder in a temp dir. Tests run one at a time: the
// native library holds one open archive per process.
using System.Reflection;
using LibFunctions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaTia.Tests
{
    static class Archive
    {
        public const string Password = "Geheim-42";
        public static readonly string Root = Directory.CreateTempSubdirectory("vellaza-tests-").FullName;
        static readonly Type MapperType = typeof(DatabaseManager).Assembly.GetType("CysaTia.DatabaseMapper");

        static Archive()
        {
            // The mapper keeps its data under ApplicationData (XDG_CONFIG_HOME here) and its public
            // folder under Personal ($HOME/Documents); both are pointed into Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Directory.CreateDirectory(Path.Combine(Root, "Documents"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Root, true);
        }

        /// <summary>Folder of MainDB.dat and the page files (the mapper's AppPath "...\Vellaza").</summary>
        public static string DataDir => Path.Combine(Root, "Vellaza");

        /// <summary>
        /// A new DatabaseManager over a new, empty archive that is open with Password. The program
        /// makes the archive in DatabaseMapper.CreateDB, which also reads App.databaseManager (WPF);
        /// here the mapper's own libCreateDB declaration is called with the arguments CreateDB passes,
        /// and the setup's default device configuration is then written as CreateDB writes it.
        /// </summary>
        public static DatabaseManager Create()
        {
            var mapper = (IDatabaseMapper)Activator.CreateInstance(MapperType, "ComputerName");
            var dm = new DatabaseManager(mapper);
            string appPath = Field(mapper, "AppPath");
            Assert.True(Lib<bool>("libCreateDB", appPath, appPath, Utf8(Field(mapper, "Device")), Utf8(mapper.getUserAccount()),
                Utf8(Password), dm.deviceConfig.PasswordStore, Field(mapper, "PublicPath")));
            Assert.True(dm.ReadDeviceConfig(true));
            Assert.True(mapper.WriteDeviceConfig(ref dm.deviceConfig));
            return dm;
        }

        /// <summary>Reopens the archive with the program's libOpenDB declaration (after a refused open).</summary>
        public static bool Reopen(DatabaseManager dm, string password)
        {
            var mapper = dm.databaseMapper;
            string appPath = Field(mapper, "AppPath");
            return Lib<bool>("libOpenDB", appPath, appPath, Utf8(Field(mapper, "Device")), Utf8(mapper.getUserAccount()), Utf8(password), false,
                Field(mapper, "PublicPath"));
        }

        public static T Lib<T>(string name, params object[] args) => (T)MapperType.GetMethod(name).Invoke(null, args);

        static IntPtr Utf8(string s) => Lib<IntPtr>("NativeUtf8FromString", s);

        static string Field(object mapper, string name) =>
            (string)MapperType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(mapper);
    }
}
