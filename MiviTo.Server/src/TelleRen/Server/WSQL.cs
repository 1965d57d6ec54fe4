using System;
using System.Threading.Tasks;
using CitizenFX.Core.Native;
using MySqlConnector;

namespace TelleRen.Server
{
    /// <summary>
    /// The database layer: each call opens a connection from the mysql_connection_string convar,
    /// binds the parameters as given and runs the query. Errors reach the caller.
    /// </summary>
    public static class WSQL
    {
        public static Task<long> InsertAsync(string query, KeyValue parameters, Action<long> callback) =>
            Run(query, parameters, async command => { await command.ExecuteNonQueryAsync(); return command.LastInsertedId; }, callback);

        public static Task<int> ExecuteNonQueryAsync(string query, KeyValue parameters, Action<int> callback) =>
            Run(query, parameters, command => command.ExecuteNonQueryAsync(), callback);

        static async Task<T> Run<T>(string query, KeyValue parameters, Func<MySqlCommand, Task<T>> execute, Action<T> callback)
        {
            using (var connection = new MySqlConnection(API.GetConvar("mysql_connection_string", "")))
            using (var command = new MySqlCommand(query, connection))
            {
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                await connection.OpenAsync();
                var result = await execute(command);
                callback?.Invoke(result);
                return result;
            }
        }
    }
}
