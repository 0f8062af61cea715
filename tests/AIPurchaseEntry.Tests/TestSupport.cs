using System;
using System.IO;
using AIPurchaseEntry.Config;
using InventoryPlus;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Xunit;

// The plug-in's services are singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIPurchaseEntry.Tests
{
    /// <summary>
    /// A host database on a temporary SQLite file, set as DALManager.Instance for one test.
    /// </summary>
    internal sealed class HostDatabase : IDisposable
    {
        private readonly DALManager _previous = DALManager.Instance;
        private readonly string _file = Path.Combine(Path.GetTempPath(), "host_" + Guid.NewGuid().ToString("N") + ".db");

        public HostDatabase()
        {
            DALManager.Instance = new DALManager(ConnectionString);
        }

        public string ConnectionString => "Data Source=" + _file + ";Version=3";

        /// <summary>
        /// Runs SQL whose values are passed as @p0, @p1, ...
        /// </summary>
        public void Run(string sql, params object[] values)
        {
            using (var conn = new SqliteConnection(ConnectionString))
            using (var cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            DALManager.Instance = _previous;
            File.Delete(_file);
        }
    }

    /// <summary>
    /// Puts back every setting of AIPurchaseSettings.Instance that a test changed.
    /// </summary>
    internal sealed class SettingsScope : IDisposable
    {
        private readonly string _saved = JsonConvert.SerializeObject(AIPurchaseSettings.Instance);

        public AIPurchaseSettings Settings => AIPurchaseSettings.Instance;

        public void Dispose()
        {
            JsonConvert.PopulateObject(_saved, AIPurchaseSettings.Instance, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }
}
