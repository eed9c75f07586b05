// Stand-in for the maker's AngelDB library (not served by any registry): a small working
// replacement that keeps its data in SQLite files (Microsoft.Data.Sqlite) and runs C# scripts with
// Roslyn scripting. Only the members that AngelSQLServer calls are here.
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AngelDB
{
    /// <summary>The globals a script run by SCRIPT FILE sees.</summary>
    public class ScriptGlobals
    {
        public DB db;
        public string message = "";
    }

    /// <summary>The answer of the four-argument Prompt: its text, and the rows when it is a JSON array.</summary>
    public class PromptResult
    {
        public string Text = "";
        public List<dynamic> Rows = new();
        public override string ToString() => Text;
    }

    public class DB
    {
        private static readonly ConcurrentDictionary<string, ScriptRunner<object>> _scripts = new();
        private static readonly ScriptOptions _scriptOptions = ScriptOptions.Default
            .AddReferences(typeof(DB).Assembly, typeof(JsonConvert).Assembly)
            .AddImports("System", "System.IO", "System.Linq", "System.Collections.Generic", "Newtonsoft.Json", "AngelDB");
        private static long _lastTimestamp;

        private readonly object _gate = new();
        private readonly ConcurrentDictionary<string, string> _vars = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DB> _cluster = new(StringComparer.OrdinalIgnoreCase);
        private string? _dataDirectory;
        private string? _account;
        private SqliteConnection? _connection;
        private Promts? _promts;

        public string Directory = "";
        public string Name = "";
        public bool Active;
        public string key = "";

        public DB() { }

        public DB(Promts promts)
        {
            SetPromts(promts);
            Directory = promts.Directory ?? "";
        }

        public void SetPromts(Promts promts) => _promts = promts;

        public void SetDBCluster(string name, DB db)
        {
            lock (_cluster) _cluster[name] = db;
        }

        /// <summary>Runs one command of the text language. The flag is accepted for the callers and changes nothing.</summary>
        public string Prompt(string command, bool queryMode = false)
        {
            try
            {
                return Execute((command ?? "").Trim());
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        public PromptResult Prompt(string command, bool queryMode, Promts? promts, object? data)
        {
            var result = new PromptResult { Text = Prompt(command, queryMode) };
            if (result.Text.StartsWith("[")) result.Rows = JArray.Parse(result.Text).Cast<dynamic>().ToList();
            return result;
        }

        private string Execute(string command)
        {
            const RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            Match m;
            if ((m = Regex.Match(command, @"^DB\s+USER\s+(\S+)\s+PASSWORD\s+(\S+)\s+DATA\s+DIRECTORY\s+(.+)$", o)).Success)
                return Login(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value.Trim());
            if ((m = Regex.Match(command, @"^VAR\s+(\w+)\s*=\s*(.*)$", o)).Success)
            {
                _vars[m.Groups[1].Value] = m.Groups[2].Value.Trim().Trim('\'');
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^VAR\s+(\w+)$", o)).Success)
                return _vars.TryGetValue(m.Groups[1].Value, out var value) ? value : $"Error: The variable {m.Groups[1].Value} does not exist.";
            if ((m = Regex.Match(command, @"^SCRIPT\s+FILE\s+(.+?)(?:\s+MESSAGE\s+(.*))?$", o)).Success)
                return RunScript(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim());

            if (_dataDirectory == null) return "Error: No user is logged in. Use DB USER ... PASSWORD ... DATA DIRECTORY ... first.";

            if ((m = Regex.Match(command, @"^CHANGE\s+MASTER\s+TO\s+USER\s+(\S+)\s+PASSWORD\s+(\S+)$", o)).Success)
            {
                WriteMaster(_dataDirectory, m.Groups[1].Value, m.Groups[2].Value);
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^CREATE\s+ACCOUNT\s+(\w+)\s+SUPERUSER\s+(\S+)\s+PASSWORD\s+(\S+)$", o)).Success)
            {
                System.IO.Directory.CreateDirectory(Path.Combine(_dataDirectory, m.Groups[1].Value.ToLowerInvariant()));
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^USE\s+ACCOUNT\s+(\w+)$", o)).Success)
            {
                var account = m.Groups[1].Value.ToLowerInvariant();
                if (!System.IO.Directory.Exists(Path.Combine(_dataDirectory, account))) return $"Error: The account {account} does not exist.";
                _account = account;
                return "Ok.";
            }

            if (_account == null) return "Error: No account selected. Use USE ACCOUNT first.";

            if ((m = Regex.Match(command, @"^CREATE\s+DATABASE\s+(\w+)$", o)).Success)
            {
                using var connection = new SqliteConnection($"Data Source={DatabaseFile(m.Groups[1].Value)};Pooling=False");
                connection.Open();
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^USE\s+DATABASE\s+(\w+)$", o)).Success)
            {
                var file = DatabaseFile(m.Groups[1].Value);
                if (!File.Exists(file)) return $"Error: The database {m.Groups[1].Value} does not exist.";
                lock (_gate)
                {
                    _connection?.Dispose();
                    _connection = new SqliteConnection($"Data Source={file};Pooling=False;Default Timeout=30");
                    _connection.Open();
                }
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^CREATE\s+TABLE\s+(\w+)\s+FIELD\s+LIST\s+(.+)$", o)).Success)
            {
                lock (_gate)
                {
                    var table = m.Groups[1].Value;
                    var fields = m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    EnsureTable(table, fields.Select(f => f.ToLowerInvariant()));
                }
                return "Ok.";
            }
            if ((m = Regex.Match(command, @"^DELETE\s+FROM\s+(\w+)\s+PARTITION\s+KEY\s+\S+\s+(WHERE\s.+)$", o)).Success)
                return Query($"DELETE FROM {m.Groups[1].Value} {m.Groups[2].Value}");
            if (Regex.IsMatch(command, @"^SELECT\s", o))
                return Query(command);

            return $"Error: Unknown command: {command}";
        }

        private string Login(string user, string password, string directory)
        {
            directory = directory.Replace("\\", "/").TrimEnd('/');
            System.IO.Directory.CreateDirectory(directory);
            var masterFile = Path.Combine(directory, "master.json");
            if (!File.Exists(masterFile)) WriteMaster(directory, user, password);
            var master = JObject.Parse(File.ReadAllText(masterFile));
            if (master["user"]?.ToString() != user || master["hash"]?.ToString() != Hash(master["salt"]!.ToString(), password))
                return "Error: Invalid user or password.";
            lock (_gate)
            {
                _connection?.Dispose();
                _connection = null;
                _account = null;
                _dataDirectory = directory;
                Directory = directory;
            }
            return "Ok.";
        }

        private static void WriteMaster(string directory, string user, string password)
        {
            var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            File.WriteAllText(Path.Combine(directory, "master.json"), new JObject { ["user"] = user, ["salt"] = salt, ["hash"] = Hash(salt, password) }.ToString());
        }

        private static string Hash(string salt, string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + password)));

        private string DatabaseFile(string database) => Path.Combine(_dataDirectory!, _account!, database.ToLowerInvariant() + ".db");

        private string RunScript(string path, string message)
        {
            if (message.StartsWith("'''") && message.EndsWith("'''") && message.Length >= 6) message = message[3..^3];
            if (!File.Exists(path)) return $"Error: The script file {path} does not exist.";
            try
            {
                var code = File.ReadAllText(path);
                var runner = _scripts.GetOrAdd(code, c => CSharpScript.Create<object>(c, _scriptOptions, typeof(ScriptGlobals)).CreateDelegate());
                var value = runner(new ScriptGlobals { db = this, message = message }).GetAwaiter().GetResult();
                return value?.ToString() ?? "";
            }
            catch (CompilationErrorException ex)
            {
                return $"Error: {path}: {string.Join(" ", ex.Diagnostics)}";
            }
            catch (Exception ex)
            {
                return $"Error: {path}: {ex.Message}";
            }
        }

        /// <summary>Runs SQL with named parameters (the properties of <paramref name="parameters"/> as @name); rows come back as a JSON array, anything else as "Ok.".</summary>
        public string Query(string sql, object? parameters = null)
        {
            try
            {
                var args = parameters == null ? new JObject() : JObject.FromObject(parameters);
                lock (_gate)
                {
                    using var command = Connection().CreateCommand();
                    command.CommandText = sql;
                    foreach (var p in args.Properties()) command.Parameters.AddWithValue("@" + p.Name, ToDbValue(p.Value));
                    using var reader = command.ExecuteReader();
                    if (reader.FieldCount == 0) return "Ok.";
                    var rows = new List<Dictionary<string, object?>>();
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object?>();
                        for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(row);
                    }
                    return JsonConvert.SerializeObject(rows);
                }
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        public string UpsertInto(string table, object values, string partitionKey = "null", string excludeColumns = "null")
        {
            try
            {
                var token = values as JToken ?? JToken.FromObject(values);
                var rows = token is JArray array ? array.Children<JObject>().ToList() : new List<JObject> { (JObject)token };
                var excluded = (excludeColumns ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(c => c.ToLowerInvariant()).ToHashSet();
                lock (_gate)
                {
                    foreach (var row in rows)
                    {
                        var fields = new Dictionary<string, object?>();
                        foreach (var p in row.Properties())
                            if (!excluded.Contains(p.Name.ToLowerInvariant())) fields[p.Name.ToLowerInvariant()] = ToDbValue(p.Value);
                        fields["id"] = fields.TryGetValue("id", out var id) && !string.IsNullOrEmpty(id?.ToString()) ? id.ToString() : Guid.NewGuid().ToString();
                        fields["timestamp"] = _lastTimestamp = Math.Max(DateTime.UtcNow.Ticks, _lastTimestamp + 1);
                        EnsureTable(table, fields.Keys);
                        var columns = fields.Keys.ToList();
                        using var command = Connection().CreateCommand();
                        command.CommandText = $"INSERT INTO {table} ({string.Join(", ", columns.Select(c => $"\"{c}\""))}) " +
                            $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))}) " +
                            $"ON CONFLICT(id) DO UPDATE SET {string.Join(", ", columns.Where(c => c != "id").Select(c => $"\"{c}\" = excluded.\"{c}\""))}";
                        for (int i = 0; i < columns.Count; i++) command.Parameters.AddWithValue("@p" + i, fields[columns[i]] ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
                return "Ok.";
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        private void EnsureTable(string table, IEnumerable<string> fields)
        {
            if (!Regex.IsMatch(table, @"^\w+$")) throw new ArgumentException($"Invalid table name {table}");
            var connection = Connection();
            using (var create = connection.CreateCommand())
            {
                create.CommandText = $"CREATE TABLE IF NOT EXISTS {table} (id TEXT PRIMARY KEY, timestamp INTEGER)";
                create.ExecuteNonQuery();
            }
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var info = connection.CreateCommand())
            {
                info.CommandText = $"PRAGMA table_info({table})";
                using var reader = info.ExecuteReader();
                while (reader.Read()) existing.Add(reader.GetString(1));
            }
            foreach (var field in fields.Where(f => !existing.Contains(f)))
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN \"{field.Replace("\"", "")}\"";
                alter.ExecuteNonQuery();
            }
        }

        private SqliteConnection Connection() => _connection ?? throw new InvalidOperationException("No database selected. Use USE DATABASE first.");

        private static object? ToDbValue(JToken token) => token switch
        {
            JValue { Value: null } => DBNull.Value,
            JValue { Type: JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean } v => v.Value,
            JValue v => v.ToString(),
            _ => token.ToString(Formatting.None)
        };

        public string CreateMessageTable() => Prompt("CREATE TABLE AngelSQLdBMessages FIELD LIST message, message_date");

        public string GetJson(object value) => JsonConvert.SerializeObject(value);

        public T jSonDeserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json)!;

        public DataTable GetDataTable(string json) => JsonConvert.DeserializeObject<DataTable>(json) ?? new DataTable();
    }

    /// <summary>A SQLite database that lives in memory only, shared by every thread that uses it.</summary>
    public class MemoryDb
    {
        private readonly SqliteConnection _connection = new("Data Source=:memory:");

        /// <summary>Kept for the callers; the database stays in memory whatever it names.</summary>
        public string ConnectionString { get; set; } = "";

        public string SQLExec(string sql) => SQLExec(sql, new Dictionary<string, object>());

        internal string SQLExec(string sql, Dictionary<string, object> parameters)
        {
            lock (_connection)
            {
                try
                {
                    using var command = Open().CreateCommand();
                    command.CommandText = sql;
                    foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value);
                    command.ExecuteNonQuery();
                    return "Ok.";
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
            }
        }

        public DataTable SQLTable(string sql)
        {
            lock (_connection)
            {
                using var command = Open().CreateCommand();
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        private SqliteConnection Open()
        {
            if (_connection.State != ConnectionState.Open) _connection.Open();
            return _connection;
        }
    }

    /// <summary>
    /// From its creation on, every line written to the console is also stored as a row (id,
    /// timestamp, message) of the messages table of the MemoryDb; echo says whether the line still
    /// reaches the real console.
    /// </summary>
    public class ConsoleCapture : TextWriter
    {
        private readonly TextWriter _console = Console.Out;
        private readonly bool _echo;
        private readonly MemoryDb _memory;
        private readonly StringBuilder _line = new();

        public ConsoleCapture(bool mockData, bool echo, MemoryDb memory)
        {
            _echo = echo;
            _memory = memory;
            Console.SetOut(this);
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            lock (_line)
            {
                if (_echo) _console.Write(value);
                foreach (var c in value)
                {
                    if (c != '\n') { _line.Append(c); continue; }
                    var text = _line.ToString().TrimEnd('\r');
                    _line.Clear();
                    _memory.SQLExec("INSERT INTO messages (id, timestamp, message) VALUES (@id, @timestamp, @message)",
                        new() { ["@id"] = Guid.NewGuid().ToString(), ["@timestamp"] = DateTime.UtcNow.Ticks, ["@message"] = text });
                }
            }
        }

        /// <summary>Nothing is to be prepared for the console prompt in this stand-in.</summary>
        public void SetMockData() { }
    }

    public static class Monitor
    {
        private static readonly object _lock = new();

        public static void ShowLine(string text, ConsoleColor color = ConsoleColor.Gray, bool newLine = true, int indent = 0)
        {
            lock (_lock)
            {
                var previous = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.Out.Write(new string(' ', indent) + text + (newLine ? Environment.NewLine : ""));
                Console.ForegroundColor = previous;
            }
        }

        /// <summary>Shows the text and returns the line typed; once input has ended it waits for good.</summary>
        public static string Prompt(string text)
        {
            Console.Write(text);
            var line = Console.ReadLine();
            if (line == null) Thread.Sleep(Timeout.Infinite);
            return line!;
        }

        public static void StartMonitor() { }

        public static void ClearBuffer() { }
    }

    public static class PasswordGenerator
    {
        public static string GenerateSecurePassword(int length) =>
            RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);
    }
}
