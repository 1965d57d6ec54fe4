/*
 * Drives the object spawner's client through the Resource helpers. Each test starts a host, either
 * still behind the licence gate or past it with the player holding the ace, then types commands,
 * presses or holds frontend controls for some frames, and checks console lines, world entities
 * and, for placements, the newest bd_objectspawner row. The preview being edited is the one object
 * with network id 0, while placed props carry a nonzero one. Each placement gets a group with a
 * random suffix, so Row finds this run's row in a shared database.
 */
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Xunit;
using static Resource;

public class ClientTests
{
    [Fact]
    public void LicenceGateHoldsWithoutAppsync()
    {
        var host = Start();
        host.Type("spawner");
        // Behind the gate the spawner command is not registered, so the host answers with its
        // unknown-command line.
        Assert.Contains("No such command spawner.", host.Printed);

        // A StartScript event carrying a value other than the one expected prints Not started and
        // leaves the gate shut.
        host.ClientEvent(host.LocalPlayer, Name + ":StartScript", "not the handle");
        host.Until(() => host.Printed.Contains("Not started"));
        // A leading slash gives the same unknown-command line, hence the count of two.
        host.Type("/spawner");
        Assert.Equal(2, host.Printed.Count(l => l == "No such command spawner."));
    }

    [Fact]
    public void MenuPickPutsThePreviewInFrontOfThePlayer()
    {
        var host = Spawner();
        host.Type("spawner");
        // The menu opens with the cursor on its first item and lists the four models in this
        // order; SkipWhile drops whatever was printed before the menu title.
        Assert.Equal(new[] { "[Object Spawner] Choose an Object to Spawn", "> Bench", "  Road Barrier", "  Traffic Cone", "  Work Light" },
            host.Printed.SkipWhile(l => !l.StartsWith("[Object Spawner]")).Take(5));

        // In the stub menu 173 moves the cursor down to Road Barrier and 201 selects it; one frame
        // later the barrier preview stands at (0, 2, 0).
        host.Press(173);
        host.Press(201);
        host.RunFrames(1);
        var preview = host.Preview();
        Assert.Equal((uint)API.GetHashKey("prop_barrier_work05"), preview.Model);
        Assert.Equal((0f, 2f, 0f), (preview.Position.X, preview.Position.Y, preview.Position.Z));
        // After the pick no open menu reacts, so a further 173 prints no cursor line.
        int printed = host.Printed.Count;
        host.Press(173);
        Assert.Equal(printed, host.Printed.Count);
    }

    [Fact]
    public void EditingMovesRotatesSnapsAndCancelsThePreview()
    {
        var host = Spawner();
        host.Type("spawner w prop_bench_01a");
        host.RunFrames(2);
        var preview = host.Preview();
        // Ten frames of 111 raise the preview by 0.1, 0.01 per frame; with 21 held over the next
        // ten frames the same press adds 1.0, 0.1 per frame.
        host.Press(111, 10);
        Assert.Equal(0.1f, preview.Position.Z, 3);
        host.Hold(21, 10);
        host.Press(111, 10);
        Assert.Equal(1.1f, preview.Position.Z, 3);
        // Five frames each of 172 and 174 shift Y by +0.05 and X by -0.05, the slow 0.01 step
        // again.
        host.Press(172, 5);
        host.Press(174, 5);
        Near(preview.Position, -0.05f, 2.05f, 1.1f);
        host.Press(118);
        host.Hold(19, 1);
        host.Press(125);
        Near(preview.Rotation, 0, 0.1f, 1);

        // 207 clears the 0.1 tilt and drops the preview back to Z 0 while keeping the Z rotation
        // of 1; 178 then removes it without placing anything.
        host.Press(207);
        Near(preview.Rotation, 0, 0, 1);
        Assert.Equal(0, preview.Position.Z);
        host.Press(178);
        Assert.DoesNotContain(host.Entities, e => e.Kind == EntityKind.Object);
    }

    [Theory]
    [InlineData(201, true)]
    [InlineData(203, false)]
    public void PlacingHardFreezesAndSoftDoesNotThenDuplicates(int control, bool hard)
    {
        var host = Spawner();
        string group = Group("place");
        var prop = host.Place("prop_bench_01a", group, control);

        // Control 201 leaves the prop frozen and 203 does not; either way its spawner state holds
        // the local ped handle as text.
        Assert.Equal(hard, prop.Frozen);
        Assert.Equal(host.LocalPlayer.Character.Handle.ToString(), prop.State.Get("spawner"));
        Assert.Equal((0f, 2f, 0f), (prop.Position.X, prop.Position.Y, prop.Position.Z));
        // Placing leaves a fresh preview offset by 1 in X and Y from the placed prop, at (1, 3).
        var duplicate = host.Preview();
        Assert.Equal((1f, 3f), (duplicate.Position.X, duplicate.Position.Y));
        host.Until(() => Row("group", group) != null);
        var row = Row("group", group);
        // Coordinates and rotation are stored as comma-joined text and isHard as the chosen mode.
        Assert.Equal(("prop_bench_01a", "0,2,0", "0,0,0", "x", hard), (row["model"], row["coords"], row["rotation"], row["discord"], row["isHard"]));
        Assert.StartsWith("license:", (string)row["identifier"]);
    }

    [Fact]
    public void SpawnerVNeedsAVehicleAndAttachesToItsRoof()
    {
        var host = Spawner();
        var car = host.Entities.Single(e => e.Kind == EntityKind.Vehicle);
        // At (30, 30) the car is out of reach, so after 300 ms the command prints no vehicle found
        // and creates nothing; at (0, 4) it is found, which puts the reach between those two
        // distances.
        car.Position = new Vector3(30, 30, 0);
        host.Type("spawner v prop_roadcone02a");
        host.Wait(300);
        Assert.Contains("no vehicle found", host.Printed);
        Assert.DoesNotContain(host.Entities, e => e.Kind == EntityKind.Object);

        car.Position = new Vector3(0, 4, 0);
        host.Type("spawner v prop_roadcone02a");
        host.RunFrames(2);
        Assert.Same(car, host.Preview().AttachedTo);
        Assert.Equal(API.GetEntityBoneIndexByName(car.Handle, "roof"), host.Preview().AttachBone);
    }

    [Fact]
    public void SpawnerMeHoldsThePreviewInTheRightHandUnarmed()
    {
        var host = Spawner();
        var ped = host.Get(host.LocalPlayer.Character.Handle);
        // The ped holds a pistol before the command; afterwards the preview sits on the right-hand
        // bone and IsPedArmed reports the ped unarmed.
        ped.Weapon = (uint)API.GetHashKey("WEAPON_PISTOL");
        host.Type("spawner me prop_roadcone02a");
        host.RunFrames(2);
        Assert.Same(ped, host.Preview().AttachedTo);
        Assert.Equal(API.GetEntityBoneIndexByName(ped.Handle, "SKEL_R_Hand"), host.Preview().AttachBone);
        Assert.False(API.IsPedArmed(ped.Handle, 7));
    }

    [Fact]
    public void DeleterRemovesOwnPropFromWorldAndServerList()
    {
        var host = Spawner();
        host.Type("deleter");
        host.Wait(200);
        Assert.Contains("Did not find a spawnable object near you to delete.", host.Printed);

        host.Place("prop_bench_01a", Group("deleter"));
        host.Type("deleter");
        Assert.Empty(host.Placed());
        // The next placement syncs the server's list: only that one is left to export.
        host.Wait(1000);
        // 201 places the copy preview that the first placement left behind.
        host.Press(201);
        host.Until(() => host.Placed().Length == 1);
        host.Wait(600);
        host.Type("exporter");
        Assert.Single(host.Printed, l => l.StartsWith("{ \"Type\": \"Prop\""));
    }

    [Fact]
    public void ClearerRemovesAPropAnotherPlayerSpawned()
    {
        var host = Spawner();
        var other = host.Connect("123456789", client: false);
        string group = Group("clearer");
        // Without the ace the server ignores the other player's SpawnObject_s, so nothing is
        // placed a second later.
        host.ServerEvent(other, Name + ":SpawnObject_s", "prop_bench_01a", new Vector3(1, 1, 0), new Vector3(), true, -1, group);
        host.Wait(1000);
        Assert.Empty(host.Placed());
        other.Aces.Add("objectspawner.use");
        host.ServerEvent(other, Name + ":SpawnObject_s", "prop_bench_01a", new Vector3(1, 1, 0), new Vector3(), true, -1, group);
        host.Until(() => host.Placed().Any(p => p.State.Get("spawner") != null) && Row("group", group) != null);
        // The row records the other player's 123456789 in discord, yet clearer removes the prop
        // locally within one frame.
        Assert.Equal("123456789", Row("group", group)["discord"]);
        host.Type("clearer");
        host.RunFrames(1);
        Assert.Empty(host.Placed());
    }

    [Fact]
    public void ExporterPrintsALinePerPlacement()
    {
        var host = Spawner();
        var prop = host.Place("prop_bench_01a", Group("exporter"));
        host.Type("exporter");
        // Position components are written as quoted strings, and Hash carries the prop's model
        // number.
        Assert.Contains(host.Printed, l => l.StartsWith($"{{ \"Type\": \"Prop\", \"Position\": {{ \"X\": \"0\", \"Y\": \"2\", \"Z\": \"0\" }}")
            && l.Contains($"\"Hash\": \"{prop.Model}\""));
    }

    [Fact]
    public void SpawnObjectEventStartsAPreviewWhereItSays()
    {
        var host = Spawner();
        // The event puts the preview at the position it carries, here (5, 6).
        host.ClientEvent(host.LocalPlayer, Name + ":SpawnObject_c", "prop_bench_01a", new Vector3(5, 6, 0), new Vector3(), "event");
        host.RunFrames(2);
        var preview = host.Preview();
        Assert.Equal((uint)API.GetHashKey("prop_bench_01a"), preview.Model);
        Assert.Equal((5f, 6f), (preview.Position.X, preview.Position.Y));
    }

    [Fact]
    public void DesyncStopsTheSpawner()
    {
        var host = Spawner();
        host.ClientEvent(host.LocalPlayer, Name + ":Desync");
        host.RunFrames(1);
        host.Type("spawner w prop_bench_01a");
        host.RunFrames(2);
        Assert.DoesNotContain(host.Entities, e => e.Kind == EntityKind.Object);
    }
}
