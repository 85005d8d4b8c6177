using calbeTia;
using FtxApi;
using log4net;
using System.Reflection;

namespace ftxWorker.Tests
{
    /// <summary>
    /// A fresh world for a test: the Firestore seed and the exchange data copied to a temp folder,
    /// the stand-ins pointed at them, the worker's ids and Firestore opened as Program.Main does.
    /// </summary>
    public static class TestEnv
    {
        public const string WorkerId = "ftx.01";
        /// <summary>
        /// Root comes from the assembly's "Root" metadata attribute. Single throws if that key is
        /// missing or appears twice.
        /// </summary>
        public static readonly string Root = typeof(TestEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Root").Value;
        public static string FirestoreFile => Environment.GetEnvironmentVariable("FIRESTORE_DATA");

        /// <summary>
        /// Each call copies the seed files into a new temp folder, so earlier runs' writes never
        /// carry over. The environment variables are set before the exchange reset and Firestore
        /// init, so both read the new copies.
        /// </summary>
        public static void Fresh()
        {
            Global.Log ??= LogManager.GetLogger(typeof(TestEnv));
            var dir = Directory.CreateTempSubdirectory("ftxWorker").FullName;
            File.Copy(Path.Combine(Root, "stubs", "firestore-seed.json"), Path.Combine(dir, "firestore.json"));
            File.Copy(Path.Combine(Root, "stubs", "ftx-data.json"), Path.Combine(dir, "ftx.json"));
            Environment.SetEnvironmentVariable("FIRESTORE_DATA", Path.Combine(dir, "firestore.json"));
            Environment.SetEnvironmentVariable("FTX_DATA", Path.Combine(dir, "ftx.json"));
            ftx_RestApp.ResetExchange();
            Global.auth.SetIds(WorkerId, Global.projectId);
            Global.firestore.Initialize();
        }
    }
}
