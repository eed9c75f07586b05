using AngelDB;
using AngelDBTools;
using Newtonsoft.Json.Linq;
using Xunit;

public class DatabaseTests
{
    private static DB OpenDatabase(string folder)
    {
        var db = new DB();
        foreach (var command in new[] { $"DB USER db PASSWORD db DATA DIRECTORY {folder}/data", "CREATE ACCOUNT acc SUPERUSER su PASSWORD pw", "USE ACCOUNT acc", "CREATE DATABASE main", "USE DATABASE main" })
            Assert.Equal("Ok.", db.Prompt(command, true));
        return db;
    }

    [Fact]
    public void Login_MakesTheFirstPairTheMaster_RefusesAWrongOne_AndChangeMasterReplacesIt()
    {
        string folder = TestFolder.Create() + "/data";
        Assert.Equal("Ok.", new DB().Prompt($"DB USER db PASSWORD db DATA DIRECTORY {folder}"));

        var db = new DB();
        Assert.StartsWith("Error:", db.Prompt($"DB USER db PASSWORD wrong DATA DIRECTORY {folder}"));
        Assert.StartsWith("Error:", db.Prompt("CREATE ACCOUNT a SUPERUSER s PASSWORD p"));
        Assert.Equal("Ok.", db.Prompt($"DB USER db PASSWORD db DATA DIRECTORY {folder}"));
        Assert.Equal("Ok.", db.Prompt("CHANGE MASTER TO USER server PASSWORD s3cret", true));

        Assert.StartsWith("Error:", new DB().Prompt($"DB USER db PASSWORD db DATA DIRECTORY {folder}"));
        Assert.Equal("Ok.", new DB().Prompt($"DB USER server PASSWORD s3cret DATA DIRECTORY {folder}"));
    }

    [Fact]
    public void Tables_CreateUpsertSelectAndDelete()
    {
        var db = OpenDatabase(TestFolder.Create());
        Assert.Equal("Ok.", db.Prompt("CREATE TABLE items FIELD LIST name, price"));
        Assert.Equal("Ok.", db.Prompt("CREATE TABLE items FIELD LIST name, price"));
        Assert.Equal("[]", db.Prompt("SELECT * FROM items"));

        Assert.Equal("Ok.", db.UpsertInto("items", new[] { new { Id = "A1", Name = "pen", Price = 2 }, new { Id = "b2", Name = "ink", Price = 5 } }));
        Assert.Equal("Ok.", db.UpsertInto("items", new { name = "cap" }));
        var rows = JArray.Parse(db.Prompt("SELECT * FROM items WHERE LOWER(id) = LOWER('a1') OR LOWER(name) = LOWER('INK') ORDER BY timestamp DESC LIMIT 100"));
        Assert.Equal(new[] { "b2", "A1" }, rows.Select(r => (string)r["id"]!));
        Assert.True((long)rows[0]["timestamp"]! > (long)rows[1]["timestamp"]!);
        Assert.Equal(5, (long)rows[0]["price"]!);
        Assert.Single(JArray.Parse(db.Prompt("SELECT * FROM items WHERE price = 2")));

        Assert.Equal("Ok.", db.Prompt("DELETE FROM items PARTITION KEY main WHERE id = 'A1'", true));
        Assert.Equal(2, JArray.Parse(db.Prompt("SELECT * FROM items")).Count);
        Assert.StartsWith("Error:", db.Prompt("SELECT * FROM missing_table"));
        Assert.StartsWith("Error:", db.Prompt("DROP TABLE items"));
    }

    [Fact]
    public void UpsertInto_UpdateKeepsTheOtherColumnsAndAddsNewOnes()
    {
        var db = OpenDatabase(TestFolder.Create());
        db.UpsertInto("people", new { id = "p1", name = "Ana", city = "Lima" });
        long first = (long)JArray.Parse(db.Prompt("SELECT * FROM people"))[0]["timestamp"]!;

        Assert.Equal("Ok.", db.UpsertInto("people", new { ID = "p1", age = 30, secret = "x" }, "null", "secret"));

        var row = (JObject)JArray.Parse(db.Prompt("SELECT * FROM people")).Single();
        Assert.Equal("Lima", (string)row["city"]!);
        Assert.Equal(30, (long)row["age"]!);
        Assert.Null(row["secret"]);
        Assert.True((long)row["timestamp"]! > first);
    }

    [Fact]
    public void Var_SetsAndReadsAVariable()
    {
        var db = new DB();
        Assert.Equal("Ok.", db.Prompt("VAR APP_VERSION = '1.0.1'"));
        Assert.Equal("1.0.1", db.Prompt("VAR APP_VERSION"));
        Assert.StartsWith("Error:", db.Prompt("VAR NOT_SET"));
    }

    [Fact]
    public void ScriptFile_RunsWithDbAndMessage_AndReportsErrors()
    {
        string folder = TestFolder.Create();
        var db = OpenDatabase(folder);
        File.WriteAllText(folder + "/ok.csx", "db.Prompt(\"VAR seen = '\" + message + \"'\"); return message.Length;");
        File.WriteAllText(folder + "/bad.csx", "return undefinedName;");
        File.WriteAllText(folder + "/throws.csx", "throw new InvalidOperationException(\"boom\");");

        Assert.Equal("8", db.Prompt($"SCRIPT FILE {folder}/ok.csx MESSAGE '''{{\"a\": 1}}'''"));
        Assert.Equal("{\"a\": 1}", db.Prompt("VAR seen"));
        Assert.Equal("0", db.Prompt($"SCRIPT FILE {folder}/ok.csx"));
        Assert.StartsWith("Error:", db.Prompt($"SCRIPT FILE {folder}/bad.csx"));
        Assert.Contains("boom", db.Prompt($"SCRIPT FILE {folder}/throws.csx"));
        Assert.StartsWith("Error:", db.Prompt($"SCRIPT FILE {folder}/missing.csx"));
    }

    [Fact]
    public void Query_TakesValuesAsParameters()
    {
        var db = OpenDatabase(TestFolder.Create());
        db.UpsertInto("notes", new[] { new { id = "1", text = "it's" }, new { id = "2", text = "b" } });

        Assert.Equal("2", (string)JArray.Parse(db.Query("SELECT * FROM notes WHERE text = @t OR id = @id ORDER BY id", new { t = "it's", id = "2" }))[1]["id"]!);
        Assert.Equal("Ok.", db.Query("DELETE FROM notes WHERE text = @t", new { t = "it's" }));
        Assert.Equal("[]", db.Query("SELECT * FROM notes WHERE text = @t", new { t = "it's" }));
    }

    [Fact]
    public void ConsoleCapture_StoresEachWrittenLineInTheMemoryDb()
    {
        var mem = new MemoryDb { ConnectionString = "Data Source=memory;Cache=Shared;Version=3;Pooling=true;" };
        mem.SQLExec("CREATE TABLE IF NOT EXISTS messages (id TEXT PRIMARY KEY, timestamp, message)");
        var original = Console.Out;
        try
        {
            new ConsoleCapture(false, false, mem);
            AngelDB.Monitor.ShowLine("first line", ConsoleColor.Red);
            Console.WriteLine("second");
        }
        finally
        {
            Console.SetOut(original);
        }

        var table = mem.SQLTable("SELECT * FROM messages ORDER BY timestamp");
        Assert.Equal(new[] { "first line", "second" }, table.Rows.Cast<System.Data.DataRow>().Select(r => r["message"].ToString()));
    }

    [Fact]
    public void CryptoString_RoundTripsWithTheInstallationKeys()
    {
        string keyFolder = TestFolder.Create();
        string previous = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = keyFolder;
            string key2 = StringAssembly.GetKey2(), key3 = StringAssembly.GetKey3();
            Assert.Equal(key2, StringAssembly.GetKey2());
            Assert.True(File.Exists(keyFolder + "/webdb3.key"));

            string secret = CryptoString.Encrypt("{\"db_user\":\"server\"}", key2, key3);
            Assert.DoesNotContain("server", secret);
            Assert.Equal("{\"db_user\":\"server\"}", CryptoString.Decrypt(secret, key2, key3));
            Assert.ThrowsAny<Exception>(() => CryptoString.Decrypt(secret, key3, key2));
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }
}
