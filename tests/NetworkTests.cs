/*
 * Drives the plug-in's networking through FishNet messages. A remote client's buy and deploy
 * commands travel as JSON DeviceCommands in CommandMessages; the host carries them out and sends
 * ReplyMessages to that connection only. Repeated or older sequence numbers, oversized or
 * malformed JSON, and commands from connections without a player change nothing. On a client,
 * StateMessage snapshots are applied to local explosives, replies and the nuke flash are shown,
 * and purchases go to the server instead of being made locally. The host's device list is emptied
 * when the save changes or the server stops.
 */
using System.Linq;
using BoomGoesTheDynamite;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// The command is serialized with JsonUtility and broadcast from the given connection, just as
    /// a client sends it.
    /// </summary>
    static void Send(NetworkConnection connection, DeviceCommand command) => connection.Broadcast(new CommandMessage { json = JsonUtility.ToJson(command) });

    [Fact]
    public void ARemoteClientBuysAndDeploysAndOnlyItGetsTheReplies()
    {
        World world = World.Boot(true);
        NetworkConnection guest = world.Network.ServerManager.Connect();
        Player player = world.AddPlayer("Guest", new Vector3(1, 0, 0), guest);
        // Kind 2 is the Time Bomb at $150, so the starting $2000 drops to $1850.
        Send(guest, new DeviceCommand { sequence = 1, action = "buy", kind = 2 });
        Assert.Equal("Time Bomb purchased for $150.", guest.Received.OfType<ReplyMessage>().Last().text);
        Assert.Equal("Time Bomb", player.Inventory._items[0].GetName());
        Assert.Equal(1850, MoneyManager.Instance.Money);
        world.Do("wait 0.1");
        // The reply goes only to the guest, so the host's screen shows no purchase text.
        Assert.DoesNotContain("purchased", Play.Screen);

        int bomb = player.Inventory._items[0].GetComponent<NetworkObject>().ObjectId;
        // The deploy names the bought bomb by its network object ID and asks for a 7-second timer,
        // which the reply echoes.
        Send(guest, new DeviceCommand { sequence = 2, action = "deploy", objectId = bomb, position = new Vector3(1, 0, 3), normal = Vector3.up, timer = 7 });
        Assert.Equal("Time Bomb deployed; 7-second timer started.", guest.Received.OfType<ReplyMessage>().Last().text);
        world.Do("wait 0.4");
        // Within 0.4 seconds a state snapshot marking the device as deployed has reached the
        // guest.
        Assert.Contains(guest.Received.OfType<StateMessage>(), s => s.json.Contains("\"deployed\":true"));
    }

    [Fact]
    public void TheServerIgnoresStaleOversizedAndMalformedCommands()
    {
        World world = World.Boot(true);
        NetworkConnection guest = world.Network.ServerManager.Connect(), stranger = world.Network.ServerManager.Connect();
        Player player = world.AddPlayer("Guest", new Vector3(1, 0, 0), guest);
        // Only this first command counts. The repeated 2, the older 1, the stranger's commands,
        // the JSON padded past 2000 characters, the empty string and the cut-off JSON are all
        // dropped.
        Send(guest, new DeviceCommand { sequence = 2, action = "buy" });
        Send(guest, new DeviceCommand { sequence = 2, action = "buy" });
        Send(guest, new DeviceCommand { sequence = 1, action = "buy" });
        Send(stranger, new DeviceCommand { sequence = 0, action = "buy" });
        Send(stranger, new DeviceCommand { sequence = 1, action = "buy" });
        guest.Broadcast(new CommandMessage { json = "{\"sequence\":9,\"action\":\"buy\"" + new string(' ', 2000) + "}" });
        guest.Broadcast(new CommandMessage { json = "" });
        guest.Broadcast(new CommandMessage { json = "{\"sequence\":" });
        // The one accepted buy uses the default kind 0, Super Dynamite at $100, so the money goes
        // from 2000 to 1900.
        Assert.Single(player.Inventory._items);
        Assert.Equal(1900, MoneyManager.Instance.Money);
        // Running an empty command returns the log, which holds at least one rejection message.
        Assert.Contains("Rejected dynamite request", world.Run(""));

        // A command from a connection with no player does nothing, even with a fresh sequence.
        Send(stranger, new DeviceCommand { sequence = 3, action = "buy" });
        Assert.Empty(stranger.Received.OfType<ReplyMessage>());
        Assert.Equal(1900, MoneyManager.Instance.Money);

        // A client that joins under a departed client's ID starts its sequence afresh.
        guest.Disconnect(true);
        NetworkConnection next = world.Network.ServerManager.Connect();
        world.AddPlayer("Next", new Vector3(1, 0, 0), next);
        Send(next, new DeviceCommand { sequence = 1, action = "buy" });
        // Sequence 1 is accepted although the departed guest had already used 2. Kind 0 again buys
        // Super Dynamite at $100.
        Assert.Equal("Super Dynamite purchased for $100.", next.Received.OfType<ReplyMessage>().Single().text);
    }

    [Fact]
    public void AClientMirrorsSnapshotsAndShowsRepliesAndTheNukeFlash()
    {
        World world = World.Boot(false);
        // Booted as a client, the test spawns the explosive itself and lets the snapshot below
        // describe it.
        Explosive bomb = Object.Instantiate(Plugin.Prefabs[2], new Vector3(0, 0, 3), Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        world.Network.ServerManager.Spawn(bomb.gameObject);
        int id = bomb.GetComponent<NetworkObject>().ObjectId;
        var server = world.Network.ServerManager;
        server.Broadcast(new StateMessage { json = JsonUtility.ToJson(new DeviceSnapshot { devices = { new DeviceState { objectId = id, kind = 2, deployed = true, timer = 15 } } }) });
        Assert.Equal(id, Plugin.Instance.Devices.Single().objectId);
        // The snapshot's 15-second timer is copied onto the client's explosive as its forced
        // explosion delay.
        Assert.Equal(15f, bomb._forcedExplosionDelay);

        server.Broadcast(new ReplyMessage { text = "Hello from the server." });
        // Kind 1 is the nuke, whose detonation event brings up the full-screen 1920x1080 flash at
        // alpha 1.
        server.Broadcast(new NukeFlashMessage { json = JsonUtility.ToJson(new DetonationEvent { kind = 1 }) });
        world.Do("wait 0.3");
        Assert.Contains("box \"Hello from the server.\"", Play.Screen);
        Assert.Contains("texture 1920x1080 alpha 1.00", Play.Screen);

        // The client's own purchase goes to the server as one command, and nothing is bought here.
        world.Do("look 0 1.6 4", "hold f 1", "click BUY $100");
        var command = JsonUtility.FromJson<DeviceCommand>(world.Network.ClientManager.Sent.OfType<CommandMessage>().Single().json);
        // The $100 button is kind 0, and the client's first command carries sequence 1.
        Assert.Equal(("buy", 0, 1), (command.action, command.kind, command.sequence));
        // Money stays at $2000 and slot 0 stays empty because only the server buys.
        Assert.Equal(2000, MoneyManager.Instance.Money);
        Assert.Null(world.Slot(0));
    }

    [Fact]
    public void TheDeviceListIsClearedWhenTheSaveChangesOrTheServerStops()
    {
        World world = World.Boot(true);
        world.Buy("200", "200");
        world.Do("look 0 0 3", "hold e 1");
        Assert.Single(Plugin.Instance.Devices);
        // Assigning a new server save counts as a save change, and within 0.1 seconds the device
        // list is empty.
        SaveManager.CurServerSave = new ServerSave { Name = "Another save" };
        world.Do("wait 0.1");
        Assert.Empty(Plugin.Instance.Devices);

        // Slot 1 still holds the second mine, and deploying it refills the list before the server
        // is stopped.
        world.Do("slot 1", "hold e 1");
        Assert.Single(Plugin.Instance.Devices);
        world.Network.ServerManager.StopConnection(true);
        world.Do("wait 0.1");
        Assert.Empty(Plugin.Instance.Devices);
    }
}
