// Stand-in for the parts of the maker's AngelDB and AngelDBTools libraries (not served by any
// registry) that only the standalone entry point (Program.StandaloneMain.cs) and the credential file use:
// plain holders and small working helpers, with only the members that AngelSQLServer calls.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace AngelDB
{
    public class Promts
    {
        public string Name { get; set; } = "";
        public string Database { get; set; } = "";
        public string Port { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public bool Serverprod { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public string Directory { get; set; } = "";
        public string PORT_HTTPS { get; set; } = "";
        public string PORT_HTTP { get; set; } = "";
        public string CONNECTIONS { get; set; } = "";
        public string LIMIT_HTTP { get; set; } = "";
        public string WORK_DIR { get; set; } = "";
        public string DUMMY_IP { get; set; } = "";
        public string ServerProd { get; set; } = "";
        public int ServerProdPort { get; set; }
        public string DEBUG_MODE { get; set; } = "";
        public bool RoundRobinApps { get; set; }

        /// <summary>Reads the limits of this app from {directory}/{Name}_limits.json when that file exists.</summary>
        public void ReadLimits(string directory)
        {
            var file = Path.Combine(directory, Name + "_limits.json");
            if (File.Exists(file)) JsonConvert.PopulateObject(File.ReadAllText(file), this);
        }
    }

    public static class CreateTablesSQL
    {
        public const string Tables = "CREATE TABLE clientconfig FIELD LIST domain, path";
    }

    public class RewriteRule
    {
        public string Pattern { get; set; } = "";
        public string Replacement { get; set; } = "";
    }

    public static class URL
    {
        /// <summary>One rule per line: a regular expression and its replacement, separated by blanks.</summary>
        public static RewriteRule[] Redirects(string rules) =>
            rules.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Select(line => line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries))
                 .Where(parts => parts.Length == 2)
                 .Select(parts => new RewriteRule { Pattern = parts[0], Replacement = parts[1] })
                 .ToArray();

        public static string? ApplyRedirects(string path, RewriteRule[] rules)
        {
            var rule = rules.FirstOrDefault(r => Regex.IsMatch(path, r.Pattern));
            return rule == null ? null : Regex.Replace(path, rule.Pattern, rule.Replacement);
        }
    }

    /// <summary>A PID file per name in the directory tells whether that app runs.</summary>
    public class LoggerService(string directory, string name, Promts promts, DB db, object? data = null)
    {
        private readonly string _file = Path.Combine(directory, name + ".pid");
        public int _PID;

        public bool IsActive()
        {
            if (!File.Exists(_file) || !int.TryParse(File.ReadAllText(_file).Trim(), out _PID)) return false;
            try
            {
                return !Process.GetProcessById(_PID).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public void Active()
        {
            _PID = Environment.ProcessId;
            File.WriteAllText(_file, _PID.ToString());
        }

        public void Dessactive()
        {
            if (IsActive()) Process.GetProcessById(_PID).Kill(true);
            File.Delete(_file);
        }
    }

    public class Credentials
    {
        public bool IsRoot() => Environment.IsPrivilegedProcess;
    }

    public class Permissions
    {
        public void Show() => Console.WriteLine($"User: {Environment.UserName} Privileged: {Environment.IsPrivilegedProcess}");
    }

    public class StringSecurity { }

    public static class SocketServer
    {
        public static int ModeDebugMonitorActive;
    }

    public class DBFile
    {
        public string LoadJsonFromFile(string file, DB? db) => File.ReadAllText(file);

        public string ReadAllText(string file, DB db) => File.ReadAllText(file);
    }
}

namespace AngelDBTools
{
    /// <summary>AES of the text under a key made from the two keys; a random IV leads the Base64 text.</summary>
    public static class CryptoString
    {
        public static string Encrypt(string text, string key, string key2)
        {
            using var aes = Aes.Create();
            aes.Key = Key(key, key2);
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
        }

        public static string Decrypt(string text, string key, string key2)
        {
            var data = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Key(key, key2);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], data[..16]));
        }

        private static byte[] Key(string key, string key2) => SHA256.HashData(Encoding.UTF8.GetBytes(key + "\n" + key2));
    }

    /// <summary>
    /// The keys that protect webdb3.webmi: made once per installation with a cryptographic
    /// generator and kept in webdb3.key beside it, in the working folder.
    /// </summary>
    public static class StringAssembly
    {
        public static string GetKey2() => Keys()[0];

        public static string GetKey3() => Keys()[1];

        private static string[] Keys()
        {
            var file = Path.Combine(Environment.CurrentDirectory, "webdb3.key");
            lock (typeof(StringAssembly))
            {
                if (!File.Exists(file))
                    File.WriteAllLines(file, [Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(RandomNumberGenerator.GetBytes(32))]);
                return File.ReadAllLines(file);
            }
        }
    }
}
