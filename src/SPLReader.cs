/*
 * Opens a sample list database file from a shared directory through the Jet 4.0 OLE DB provider
 * and looks up the SAMPLE_LOCATION stored for given Index values in its ANALYSIS table. The static
 * SPLDirPath must be set before a reader is built, because each constructor resolves its file name
 * against it. If the file is missing or fails to open, the reader keeps a null connection, and
 * both the indexer and the async method then return an empty array instead of throwing. Query
 * failures are also written to the console and returned as empty results, so callers cannot tell
 * "no match" from "error".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MassLynxSampleMonitor
{
    public class SPLReader : IDisposable
    {
        /// <summary>
        /// Null when the file was absent or failed to open, and every query checks this first.
        /// Otherwise it is opened once in the constructor and stays open until Dispose.
        /// </summary>
        private readonly OleDbConnection _dbConnection;
        private bool _disposed = false;

        /// <summary>
        /// Shared by every reader and starts empty. While it is empty, relative file names resolve
        /// against the process's current directory.
        /// </summary>
        private static string _splDirPath = string.Empty;
        private static readonly object _splDirLock = new object();

        public static string SPLDirPath
        {
            get => _splDirPath;
            set
            {
                // The lock serializes writers only; the getter reads without it.
                lock (_splDirLock)
                {
                    // A blank or whitespace value is accepted and stored as given. Any other path
                    // must already exist; if it does not, the throw leaves the previous value in
                    // place.
                    if (!string.IsNullOrWhiteSpace(value) &&
                        !Directory.Exists(value))
                        throw new DirectoryNotFoundException($"SPL目录不存在：{value}");
                    _splDirPath = value;
                }
            }
        }

        public SPLReader(string filePath)
        {
            // If filePath is absolute, Path.Combine returns it unchanged and SPLDirPath is
            // ignored. GetFullPath then normalizes segments such as "..".
            string fullDbPath = Path.Combine(SPLDirPath, filePath);
            fullDbPath = Path.GetFullPath(fullDbPath);

            if (!File.Exists(fullDbPath))
            {
                _dbConnection = null;
                return;
            }

            try
            {
                var connBuilder = new OleDbConnectionStringBuilder
                {
                    Provider = "Microsoft.Jet.OLEDB.4.0",
                    DataSource = fullDbPath,
                };

                _dbConnection = new OleDbConnection(connBuilder.ConnectionString);
                // Open can throw. The catch blocks below then dispose the connection object and
                // null the field, so the reader falls back to empty results.
                _dbConnection.Open();
            }
            catch (OleDbException ex)
            {
                Console.WriteLine($"OLEDB连接异常（Jet 4.0）：{ex.Message} | 错误码：{ex.ErrorCode} | 文件路径：{fullDbPath}");
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
            catch (IOException ex)
            {
                Console.WriteLine($"文件IO异常：{ex.Message} | 文件路径：{fullDbPath}");
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化SPLReader异常（Jet 4.0）：{ex.Message}");
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
        }

        /// <summary>
        /// Lets callers write reader[3, 7] to query several Index values in one statement.
        /// </summary>
        public KeyValuePair<int, string>[] this[params int[] indexes]
            => GetSampleLocations(indexes);

        private KeyValuePair<int, string>[] GetSampleLocations(params int[] indexes)
        {
            if (_dbConnection == null || indexes == null || indexes.Length == 0)
                return Array.Empty<KeyValuePair<int, string>>();

            try
            {
                List<string> paramNames = new List<string>();
                List<OleDbParameter> parameters = new List<OleDbParameter>();
                for (int i = 0; i < indexes.Length; i++)
                {
                    // Adds one placeholder per value, so {3, 7} gives IN (@Index0,@Index1). OLE DB
                    // binds parameters by position, so the parameter list must stay in the same
                    // order as the placeholders.
                    string paramName = $"@Index{i}";
                    paramNames.Add(paramName);
                    parameters.Add(new OleDbParameter(paramName, OleDbType.Integer) { Value = indexes[i] });
                }
                string sql = $"SELECT [Index], SAMPLE_LOCATION FROM ANALYSIS WHERE [Index] IN ({string.Join(",", paramNames)})";
                using (var cmd = new OleDbCommand(sql, _dbConnection))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        // An Index with no matching row is simply absent from the result. A
                        // repeated Index in the table keeps the last row read, and the array
                        // follows dictionary order, not the order of the request.
                        Dictionary<int, string> result = new Dictionary<int, string>();
                        while (reader.Read())
                        {
                            int recordIndex = Convert.ToInt32(reader[0]);
                            // A NULL location becomes an empty string.
                            string sampleLoc = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            result[recordIndex] = sampleLoc;
                        }
                        return result.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"同步查询样本位置异常（Jet 4.0）：{ex.Message}");
                return Array.Empty<KeyValuePair<int, string>>();
            }
        }

        public async Task<KeyValuePair<int, string>[]> GetSampleLocationsAsync(params int[] indexes)
        {
            if (_dbConnection == null || indexes == null || indexes.Length == 0)
                return Array.Empty<KeyValuePair<int, string>>();
            try
            {
                List<string> paramNames = new List<string>();
                List<OleDbParameter> parameters = new List<OleDbParameter>();
                for (int i = 0; i < indexes.Length; i++)
                {
                    string paramName = $"@Index{i}";
                    paramNames.Add(paramName);
                    parameters.Add(new OleDbParameter(paramName, OleDbType.Integer) { Value = indexes[i] });
                }
                string sql = $"SELECT [Index], SAMPLE_LOCATION FROM ANALYSIS WHERE [Index] IN ({string.Join(",", paramNames)})";
                using (var cmd = new OleDbCommand(sql, _dbConnection))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (DbDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult))
                    {
                        Dictionary<int, string> result = new Dictionary<int, string>();
                        while (await reader.ReadAsync())
                        {
                            // GetInt32 expects the column to arrive as a 32-bit integer, whereas
                            // the synchronous path converts whatever numeric type it receives.
                            int recordIndex = reader.GetInt32(0);
                            string sampleLoc = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            result[recordIndex] = sampleLoc;
                        }
                        return result.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"异步查询样本位置异常（Jet 4.0）：{ex.Message}");
                return Array.Empty<KeyValuePair<int, string>>();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes a second call to Dispose do nothing.
            if (_disposed) return;

            // Only the explicit path touches the connection, because during finalization that
            // managed object may already have been finalized.
            if (disposing)
            {
                _dbConnection?.Close();
                _dbConnection?.Dispose();
            }

            _disposed = true;
        }

        ~SPLReader()
        {
            // Runs only when Dispose was never called, and releases nothing managed.
            Dispose(false);
        }
    }
}
