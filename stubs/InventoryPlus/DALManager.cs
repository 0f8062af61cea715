// Stand-in for the Inventory Plus host's data layer (InventoryPlus.DALManager). It runs the SQL it is
// given on an SQLite file through Mono.Data.Sqlite and maps rows onto the entities by column name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Business.Data;
using Mono.Data.Sqlite;

namespace InventoryPlus
{
    public class DALManager
    {
        /// <summary>
        /// The host sets this once it has opened its database.
        /// </summary>
        public static DALManager Instance { get; set; }

        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Heads (Id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, gstin TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Items (Id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, barcode TEXT, unit_id INTEGER NOT NULL DEFAULT 0,
    purchase_rate REAL NOT NULL DEFAULT 0, sale_rate REAL NOT NULL DEFAULT 0, mrp REAL NOT NULL DEFAULT 0, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Purchase_header (Id INTEGER PRIMARY KEY AUTOINCREMENT, head_id INTEGER NOT NULL DEFAULT 0, ref_no TEXT, bill_no TEXT,
    is_deleted INTEGER NOT NULL DEFAULT 0);";

        private readonly string _connectionString;

        public DALManager(string connectionString)
        {
            _connectionString = connectionString;
            using (var conn = Open())
            using (var cmd = new SqliteCommand(Schema, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public Task<List<Heads>> GetHeadsAsync(string sql) => Task.FromResult(Query<Heads>(sql));

        public Task<List<Items>> GetItemsAsync(string sql) => Task.FromResult(Query<Items>(sql));

        public Task<object> ExecuteScalarAsync(string sql)
        {
            using (var conn = Open())
            using (var cmd = new SqliteCommand(sql, conn))
            {
                return Task.FromResult(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Inserts the item and returns its new Id.
        /// </summary>
        public Task<long> SaveItemsAsync(bool isEdit, string userName, Items item, string remarks)
        {
            using (var conn = Open())
            using (var cmd = new SqliteCommand("INSERT INTO Items (name, barcode, unit_id, purchase_rate, sale_rate, mrp) VALUES (@name, @barcode, @unit_id, @purchase_rate, @sale_rate, @mrp); SELECT last_insert_rowid();", conn))
            {
                cmd.Parameters.AddWithValue("@name", item.name);
                cmd.Parameters.AddWithValue("@barcode", item.barcode);
                cmd.Parameters.AddWithValue("@unit_id", item.unit_id);
                cmd.Parameters.AddWithValue("@purchase_rate", item.purchase_rate);
                cmd.Parameters.AddWithValue("@sale_rate", item.sale_rate);
                cmd.Parameters.AddWithValue("@mrp", item.mrp);
                item.Id = Convert.ToInt64(cmd.ExecuteScalar());
                return Task.FromResult(item.Id);
            }
        }

        private SqliteConnection Open()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        private List<T> Query<T>(string sql) where T : new()
        {
            var list = new List<T>();
            using (var conn = Open())
            using (var cmd = new SqliteCommand(sql, conn))
            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var prop = typeof(T).GetProperty(reader.GetName(i));
                        if (prop != null && !reader.IsDBNull(i))
                        {
                            prop.SetValue(row, Convert.ChangeType(reader.GetValue(i), prop.PropertyType));
                        }
                    }
                    list.Add(row);
                }
            }
            return list;
        }
    }
}
