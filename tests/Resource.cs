extern alias server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CitizenFX.Core;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the resource on the CitizenFX stand-in and drives it as the host and a player would.
static class Resource
{
    public const string Name = "TelleRen-ObjectSpawner";
    static readonly string Db = Environment.GetEnvironmentVariable("MYSQL_CONNECTION_STRING") ?? "";
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "fxmanifest.lua")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    // The resource with its player connected and spawned, still behind the licence gate.
    public static Host Start(string folder = null)
    {
        var host = new Host();
        host.SetConvar("mysql_connection_string", Db);
        host.Start(Name, folder ?? Root);
        host.Connect();
        host.Wait(1500);
        return host;
    }

    // Past the gate: the server synchronized, and the player holding the ace that settings.ini
    // asks for, so CheckPermissions lets them in.
    public static Host Spawner()
    {
        var host = Start();
        host.Synchronize();
        host.LocalPlayer.Aces.Add("objectspawner.use");
        host.ServerEvent(host.LocalPlayer, Name + ":CheckPermissions");
        host.RunFrames(2);
        return host;
    }

    // The state the licence system leaves the server in.
    public static void Synchronize(this Host host) =>
        typeof(server::MiviTo.Server.ServerMain).GetField("synchronized", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(host.Scripts.OfType<server::MiviTo.Server.ServerMain>().Single(), true);

    // Runs the action where numbers are written with a decimal comma.
    public static void DecimalComma(Action action)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { action(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // A resource folder with its own settings.ini.
    public static string Folder(string settings)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Root, "fxmanifest.lua"), Path.Combine(folder, "fxmanifest.lua"));
        File.WriteAllText(Path.Combine(folder, "settings.ini"), settings);
        return folder;
    }

    public static void Press(this Host host, int control, int frames = 1)
    {
        host.Hold(control, frames);
        host.RunFrames(frames);
    }

    public static void Until(this Host host, Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++)
        {
            host.RunFrames(1);
            Thread.Sleep(1);
        }
        Assert.True(done());
    }

    public static void Near(Vector3 actual, float x, float y, float z)
    {
        Assert.Equal(x, actual.X, 3);
        Assert.Equal(y, actual.Y, 3);
        Assert.Equal(z, actual.Z, 3);
    }

    public static WorldEntity Preview(this Host host) => host.Entities.Single(e => e.Kind == EntityKind.Object && e.NetworkId == 0);

    public static WorldEntity[] Placed(this Host host) => host.Entities.Where(e => e.Kind == EntityKind.Object && e.NetworkId != 0).ToArray();

    // Places a custom model in the world with a control (201 hard, 203 soft) and waits until the
    // client has taken the server's prop over.
    public static WorldEntity Place(this Host host, string model, string group, int control = 201)
    {
        host.Type($"spawner w {model} {group}");
        host.RunFrames(2);
        host.Press(control);
        host.Until(() => host.Placed().Any(p => true.Equals(p.State.Get("spawner_c"))));
        return host.Placed().Single(p => true.Equals(p.State.Get("spawner_c")));
    }

    public static string Group(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

    public static Dictionary<string, object> Row(string column, object value)
    {
        using var connection = new MySqlConnection(Db);
        connection.Open();
        using var command = new MySqlCommand($"SELECT * FROM bd_objectspawner WHERE `{column}` = @value ORDER BY id DESC LIMIT 1", connection);
        command.Parameters.AddWithValue("@value", value);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue) : null;
    }

    public static long Insert(string model, string group)
    {
        using var connection = new MySqlConnection(Db);
        connection.Open();
        using var command = new MySqlCommand("INSERT INTO bd_objectspawner (model, coords, rotation, identifier, discord, `group`, isHard) VALUES (@model, '0,0,0', '0,0,0', 'license:test', 'x', @group, 1)", connection);
        command.Parameters.AddWithValue("@model", model);
        command.Parameters.AddWithValue("@group", group);
        command.ExecuteNonQuery();
        return command.LastInsertedId;
    }
}
