/*
 * Checks the server half of the spawner and the settings reader that both halves carry: a Desync
 * event stopping the resource, an update event rewriting a stored row and spawning its model, the
 * permission answer under each setting, and how iniconfig reads a file. Extern aliases load the
 * client and server assemblies side by side, so the same ini checks run against each.
 */
extern alias client;
extern alias server;
using System.Linq;
using CitizenFX.Core;
using Xunit;
using static Resource;

public class ServerTests
{
    [Fact]
    public void DesyncStopsTheResource()
    {
        var host = Spawner();
        host.ServerEvent(host.LocalPlayer, Name + ":Desync");
        host.RunFrames(1);
        // Desync makes the server stop its own resource, which also unregisters the spawner
        // command.
        Assert.Contains("Stopping resource " + Name, host.Printed);
        host.Type("spawner");
        Assert.Contains("No such command spawner.", host.Printed);
    }

    [Fact]
    public void UpdateSpawnObjectSpawnsTheModelAndUpdatesItsRow()
    {
        // No CheckPermissions event is sent here, so the update works for a player holding the ace
        // without having been let in.
        var host = Start();
        host.Synchronize();
        host.LocalPlayer.Aces.Add("objectspawner.use");
        string group = Group("update");
        long id = Insert("prop_bench_01a", group);
        DecimalComma(() =>
        {
            host.ServerEvent(host.LocalPlayer, Name + ":UpdateSpawnObject_s", (int)id, "prop_roadcone02a", new Vector3(3.5f, 4, 0), new Vector3(0, 0, 45), false, group);
            host.Until(() => (string)Row("id", id)["model"] == "prop_roadcone02a");
        });

        var row = Row("id", id);
        // Under a decimal comma 3.5 would read 3,5 and break the comma-joined column, yet the row
        // holds 3.5,4,0, and isHard went from 1 to false.
        Assert.Equal(("3.5,4,0", "0,0,45", group, false), (row["coords"], row["rotation"], row["group"], row["isHard"]));
        var prop = host.Placed().Single();
        Assert.Equal((3.5f, 4f, 45f), (prop.Position.X, prop.Position.Y, prop.Rotation.Z));
    }

    [Theory]
    [InlineData("useAcePermissions=true", "objectspawner.use", null, false, true)]
    [InlineData("useAcePermissions=true", "other.ace", null, false, false)]
    [InlineData("useAcePermissions=false\nuseBadgerPermissions=true", null, "456", true, true)]
    [InlineData("useAcePermissions=false\nuseBadgerPermissions=true", null, "789", true, false)]
    [InlineData("useAcePermissions=false\nuseBadgerPermissions=false", null, null, false, true)]
    [InlineData("useAcePermissions=false\nuseBadgerPermissions=true", null, "789", false, true)]
    public void CheckPermissionsAnswersSetPermissions(string settings, string ace, string role, bool rolesRunning, bool allowed)
    {
        // Every case lists objectspawner.use and role 456, and a player counts as let in when
        // Object Spawner Started is printed; with both checks off anyone passes, and with role
        // checks on but BadgerDiscordApi not started even role 789 passes.
        var host = Start(Folder("[settings]\npermissions=objectspawner.use,456\n" + settings));
        if (ace != null) host.LocalPlayer.Aces.Add(ace);
        if (role != null) host.LocalPlayer.DiscordRoles.Add(role);
        if (rolesRunning) BadgerDiscordApi.Start(host);
        host.Synchronize();

        host.ServerEvent(host.LocalPlayer, Name + ":CheckPermissions");
        host.RunFrames(2);
        Assert.Equal(allowed, host.Printed.Contains("Object Spawner Started"));
    }

    [Fact]
    public void IniconfigOfEachPartReadsSectionsCommentsCaseAndFallbacks()
    {
        var host = new Host();
        host.Start(Name, Folder("top=1\n[Settings]\n; commented=yes\nKey = first\nkey = second\neq = a=b\nnum = 4\nbad = x\nflag = TRUE\none = 1\nhalf = 0.5\n[other]\nkey = other\n"));
        // dynamic lets one loop call both iniconfig types from the two aliased assemblies.
        foreach (dynamic config in new object[] { new client::Config.Reader.iniconfig(Name, "settings.ini"), new server::Config.Reader.iniconfig(Name, "settings.ini") })
        {
            // Keys before any section use the empty section, names ignore case, spaces around =
            // are trimmed, the first duplicate key wins, lines starting with ; are skipped and a
            // value keeps any later =.
            Assert.Equal("1", (string)config.GetStringValue("", "top", "-"));
            Assert.Equal("first", (string)config.GetStringValue("settings", "KEY", "-"));
            Assert.Equal("other", (string)config.GetStringValue("OTHER", "key", "-"));
            Assert.Equal("-", (string)config.GetStringValue("settings", "commented", "-"));
            Assert.Equal("a=b", (string)config.GetStringValue("settings", "eq", "-"));
            // Unparsable numbers fall back to the default, 0.5 parses alike under a decimal comma,
            // and only TRUE, not 1, counts as true.
            Assert.Equal(4, (int)config.GetIntValue("settings", "num", 0));
            Assert.Equal(4.0, (double)config.GetDoubleValue("settings", "num", 0));
            Assert.Equal(7, (int)config.GetIntValue("settings", "bad", 7));
            Assert.Equal(1.5f, (float)config.GetFloatValue("settings", "missing", 1.5f));
            DecimalComma(() => Assert.Equal((0.5, 0.5f), ((double)config.GetDoubleValue("settings", "half", 0), (float)config.GetFloatValue("settings", "half", 0))));
            Assert.True((bool)config.GetBoolValue("settings", "flag", false));
            Assert.False((bool)config.GetBoolValue("settings", "one", false));
        }
        // A missing file gives the fallback.
        Assert.Equal("-", new server::Config.Reader.iniconfig(Name, "missing.ini").GetStringValue("settings", "key", "-"));
    }
}
