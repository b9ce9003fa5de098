using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The hosts that stubs/run.sh starts: the sample database (reloaded before each test), the
/// stand-ins' outboxes and the bank stand-in's control, and the report layouts put where the
/// program looks for them (Application.StartupPath is the test host's folder here).
/// </summary>
public abstract class Hosts
{
    public const string HostsDir = "/tmp/elridor-hosts";
    private static readonly string root = Path.GetFullPath(Path.Combine(sourceFolder(), "../.."));
    private const string connection = "Host=localhost;Port=55432;Database=elridor;Username=elridor;Password=elridor";

    /// <summary>
    /// The seven instances are created before any test, as the service creates them at its start:
    /// under Mono, the SMS client's System.Web.Services swaps the configuration system, and an
    /// instance created after that finds no connection strings.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void CreateInstances()
    {
        foreach (string mode in new[] { "false", "true", "", "EOW", "Scheduled", "EOM", "EOD" })
        {
            elriDor.Global.getInstance(mode);
        }
    }

    protected Hosts()
    {
        Execute("drop schema public cascade; create schema public;"
            + File.ReadAllText(Path.Combine(root, "db/schema.sql")) + File.ReadAllText(Path.Combine(root, "db/sample-data.sql")));
        foreach (string layout in Directory.GetFiles(Path.Combine(root, "src"), "*.rdlc"))
        {
            File.Copy(layout, Path.Combine(Application.StartupPath, Path.GetFileName(layout)), true);
        }
    }

    private static string sourceFolder([System.Runtime.CompilerServices.CallerFilePath] string path = "")
    {
        return Path.GetDirectoryName(path);
    }

    public static int Execute(string sql)
    {
        using (NpgsqlConnection conn = new NpgsqlConnection(connection))
        {
            conn.Open();
            return new NpgsqlCommand(sql, conn).ExecuteNonQuery();
        }
    }

    public static object Scalar(string sql)
    {
        using (NpgsqlConnection conn = new NpgsqlConnection(connection))
        {
            conn.Open();
            return new NpgsqlCommand(sql, conn).ExecuteScalar();
        }
    }

    public static List<string> Mails()
    {
        string outbox = Path.Combine(HostsDir, "mail-outbox");
        return Directory.Exists(outbox) ? Directory.GetFiles(outbox).OrderBy(f => f).Select(File.ReadAllText).ToList() : new List<string>();
    }

    public static List<string> Sms()
    {
        string outbox = Path.Combine(HostsDir, "sms-outbox.jsonl");
        return File.Exists(outbox) ? File.ReadAllLines(outbox).ToList() : new List<string>();
    }

    public static void BankControl(string json)
    {
        using (WebClient client = new WebClient())
        {
            client.UploadString("http://localhost:58080/_control", json);
        }
    }

    /// <summary>
    /// An instance with its settings loaded from the database, as a tick loads them.
    /// </summary>
    internal static elriDor.Global Loaded(string isEOBD)
    {
        elriDor.Global g = elriDor.Global.getInstance(isEOBD);
        elriDor.SOExecService.loadSettings(g);
        g.APIToken = null;
        return g;
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
