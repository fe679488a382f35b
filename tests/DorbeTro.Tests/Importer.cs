/*
 * Builds a private copy of the built program for one test and drives it as a separate process. The
 * constructor copies the folder named by the test assembly's ProgramDir metadata into Root/app. It
 * then points DorbeTro.dll.config at Root/orders and Root/company.db, and creates the database
 * from the Schema file plus the seed rows. Tests write exports with Csv, start the program with
 * Run, and inspect results with Rows and Read. Dispose deletes Root, so every instance must be
 * disposed when its test ends.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace DorbeTro.Tests;

/// <summary>A copy of the built program in a temporary folder, with its own settings, company.db and orders folder.</summary>
sealed class Importer : IDisposable
{
    /// <summary>
    /// The tests' expected ids rest on these rows. CASH (1) has branch 1 and delivery address 7,
    /// while WALKIN (2) has neither. BOLT has 4 free and selling unit BOX (2), NUT has -2 free, and
    /// WASHER has 100 free with no unit. EAST holds no items, and ucSOSource is the only user
    /// field.
    /// </summary>
    const string Seed = @"
        INSERT INTO Branch (ID, Code) VALUES (1, 'JHB'), (2, 'CPT');
        INSERT INTO Customer (ID, Code, BranchID, Physical1, Physical2, PhysicalCode, Postal1, PostalCode)
            VALUES (1, 'CASH', 1, '1 Main Road', 'Sandton', '2196', 'PO Box 9', '2000');
        INSERT INTO Customer (ID, Code) VALUES (2, 'WALKIN');
        INSERT INTO DeliveryAddress (ID, CustomerID, Line1, PostalCode) VALUES (7, 1, 'Dock 7', '8001');
        INSERT INTO Unit (ID, Code) VALUES (1, 'EA'), (2, 'BOX');
        INSERT INTO InventoryItem (ID, Code, QtyFree, DefaultSellingUnitID) VALUES (1, 'BOLT', 4, 2), (2, 'NUT', -2, NULL), (3, 'WASHER', 100, NULL);
        INSERT INTO Warehouse (ID, Code) VALUES (1, 'MAIN'), (2, 'EAST');
        INSERT INTO WarehouseItem (WarehouseID, ItemID) VALUES (1, 1), (1, 2), (1, 3);
        INSERT INTO TaxRate (ID, Code) VALUES (1, '1');
        INSERT INTO Project (ID, Code) VALUES (1, 'P1');
        INSERT INTO SalesRepresentative (ID, Code) VALUES (1, 'REP1');
        INSERT INTO OrderStatus (ID, Code) VALUES (1, 'NEW');
        INSERT INTO GLAccount (ID, Code) VALUES (1, '4000');
        INSERT INTO UserField (Name) VALUES ('ucSOSource');";

    /// <summary>
    /// Reads an AssemblyMetadata value of the test assembly; Single throws unless exactly one
    /// attribute has the key.
    /// </summary>
    static string Setting(string name) => typeof(Importer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value;

    /// <summary>
    /// A new temporary folder for each instance, so tests share no files and no database.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("dorbetro").FullName;
    public string App => Path.Combine(Root, "app");
    /// <summary>
    /// Ends with a separator so callers can append a name or relative path directly, as in Orders +
    /// "Export1.csv".
    /// </summary>
    public string Orders => Path.Combine(Root, "orders") + Path.DirectorySeparatorChar;

    public Importer(string skipSetting = null)
    {
        var program = Setting("ProgramDir");
        // Copies every file under the program folder into App, keeping subfolders such as SDKs.
        foreach (var file in Directory.GetFiles(program, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(App, Path.GetRelativePath(program, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(Orders);
        // The program's own settings, with DirectoryLoc and ConnectionString pointed into this folder.
        var config = XDocument.Load(Path.Combine(App, "DorbeTro.dll.config"));
        // Single throws when the config has no add element for the key, or more than one.
        XElement Add(string key) => config.Descendants("add").Single(a => (string)a.Attribute("key") == key);
        Add("DirectoryLoc").SetAttributeValue("value", Orders);
        Add("ConnectionString").SetAttributeValue("value", "Data Source=" + Path.Combine(Root, "company.db"));
        // The whole add element is removed, so the program finds no entry for that key rather than
        // an empty value.
        if (skipSetting != null)
            Add(skipSetting).Remove();
        config.Save(Path.Combine(App, "DorbeTro.dll.config"));
        // Opening the first connection creates company.db; the schema and seed run as one
        // multi-statement command.
        Execute(File.ReadAllText(Setting("Schema")) + Seed);
    }

    /// <summary>Writes an export file: a header row and data rows, fields joined with commas.</summary>
    public void Csv(string name, params string[] rows) => File.WriteAllText(Orders + name, string.Join("\n", rows) + "\n");

    public (int ExitCode, string Output) Run()
    {
        var start = new ProcessStartInfo("dotnet", "DorbeTro.dll") { WorkingDirectory = App, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start);
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // can fill and block the child. The returned text is stdout followed by stderr.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public string Read(string relative) => File.ReadAllText(Orders + relative);

    public void Execute(string sql)
    {
        using var connection = Connect();
        new SqliteCommand(sql, connection).ExecuteNonQuery();
    }

    /// <summary>Every row of the query, its values joined with '|', rows joined with ';'.</summary>
    public string Rows(string sql)
    {
        using var connection = Connect();
        using var reader = new SqliteCommand(sql, connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
        return string.Join(";", rows);
    }

    SqliteConnection Connect()
    {
        // With pooling off, disposing the connection closes the database file, so no handle is
        // left open when Dispose deletes the folder.
        var connection = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(Root, "company.db"));
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Removes the program copy, the orders folder and company.db together.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
