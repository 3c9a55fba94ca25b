/*
 * The host's part, done once per test run: the plugins are loaded through the BepInEx stand-in
 * into a fresh game folder and a host world is started on the game stand-in. Tests run one at a
 * time, since the game's statics and the Harmony patches belong to the whole process. A check
 * that needs another start runs the example as a child process on a game folder of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Artisan_Mastery;
using BepInEx.Logging;
using PassiveTree;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition(nameof(World))]
public sealed class WorldCollection : ICollectionFixture<World> { }

/// <summary>A test in the shared world; what it leaves in the world is removed after it.</summary>
[Collection(nameof(World))]
public abstract class WorldTest : IDisposable
{
    public void Dispose()
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) ZNet.instance.Disconnect(peer);
        foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            if (view.gameObject != Player.m_localPlayer.gameObject) ZNetScene.instance.Destroy(view.gameObject);
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, 0f);
        Localization.instance.SetupLanguage("English");
        TextInput.instance.Hide();
        Player.m_localPlayer.GetInventory().GetAllItems().Clear();
        Player.m_localPlayer.SetDoodadController(null);
        Game.m_worldLevel = 0;
        Game.m_playerDamageRate = 1f;
        Host.Run(1);
    }
}

public sealed class World : IDisposable
{
    public readonly string Root = NewFolder();
    public readonly List<string> Log = new List<string>();

    public World()
    {
        // The user turned on the network diagnostics.
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "calvetro.jalnetix.cfg"), "[Network - Diagnostics]\nEnable Diagnostics = true\n");
        BepInEx.Logging.Logger.Listeners.Add(new Listener(Log));
        Host.Load(Root, new[] { typeof(Jotunn.Main).Assembly, typeof(Artisan_MasteryPlugin).Assembly, typeof(PathOfValheimanPlugin).Assembly, typeof(JalneTix.Plugin).Assembly });
        GameScene.Start();
        Host.Run(5);
    }

    public void Dispose()
    {
        GameScene.Stop();
        Directory.Delete(Root, true);
    }

    public static string LastMessage => MessageHud.instance.m_shown.Count == 0 ? null : MessageHud.instance.m_shown[^1].Text;

    public static GameObject Spawn(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>A galleon with Artisan Mastery's mark and, when given, a name.</summary>
    public static Ship Galleon(Vector3 at, string name = null)
    {
        GameObject galleon = Spawn("ShipGalleon_DO", at);
        ZDO zdo = galleon.GetComponent<ZNetView>().GetZDO();
        zdo.Set("upgrade_mark", true);
        if (name != null) zdo.Set("gr.ship.name", name);
        Host.Run(1);
        return galleon.GetComponent<Ship>();
    }

    /// <summary>Each ZDOData package sent to a peer: its size and the ids in it, in order, with their owners.</summary>
    public static List<(int Size, List<ZDOID> Ids, List<long> Owners)> Received(ZNetPeer peer)
    {
        var found = new List<(int, List<ZDOID>, List<long>)>();
        foreach (ZPackage package in ((PeerSocket)peer.m_socket).Sent)
        {
            package.SetPos(0);
            if (package.ReadInt() != "ZDOData".GetStableHashCode()) continue;
            ZPackage data = package.ReadPackage();
            var ids = new List<ZDOID>();
            var owners = new List<long>();
            for (int invalid = data.ReadInt(); invalid > 0; invalid--) data.ReadZDOID();
            for (ZDOID id = data.ReadZDOID(); !id.IsNone(); id = data.ReadZDOID())
            {
                ids.Add(id);
                data.ReadUShort(); data.ReadUInt();
                owners.Add(data.ReadLong());
                data.ReadVector3(); data.ReadByteArray();
            }
            found.Add((data.Size(), ids, owners));
        }
        return found;
    }

    /// <summary>True when a ZDOData package sent to the peer held the ZDO with that owner.</summary>
    public static bool Holds(ZNetPeer peer, ZDOID id, long owner) => Received(peer).Any(package => package.Ids.Zip(package.Owners).Contains((id, owner)));

    /// <summary>Leaves the host world for a world of another role; disposing goes back to a host world.</summary>
    public static IDisposable Load(bool server, bool dedicated = false)
    {
        GameScene.Stop();
        GameScene.Start(server, dedicated);
        Host.Run(2);
        return new Back();
    }

    private sealed class Back : IDisposable
    {
        public void Dispose()
        {
            GameScene.Stop();
            GameScene.Start();
            Host.Run(2);
        }
    }

    /// <summary>Starts the example on a new game folder holding its plugins, after prepare has
    /// added its input; returns what the run printed.</summary>
    public static string StartChild(Action<string> prepare)
    {
        string tests = AppContext.BaseDirectory, root = NewFolder();
        string example = Path.GetFullPath(Path.Combine(tests, "../../../../example/bin", new DirectoryInfo(tests).Parent.Name, "net10.0"));
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        foreach (string plugin in Directory.GetFiles(Path.Combine(example, "BepInEx", "plugins")))
            File.Copy(plugin, Path.Combine(plugins, Path.GetFileName(plugin)));
        prepare(root);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(example, "Example.dll"));
        start.ArgumentList.Add(root);
        using Process child = Process.Start(start);
        string output = child.StandardOutput.ReadToEnd() + child.StandardError.ReadToEnd();
        child.WaitForExit();
        return output;
    }

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalnetix-" + Guid.NewGuid().ToString("N"))).FullName;

    private sealed class Listener : ILogListener
    {
        private readonly List<string> lines;
        public Listener(List<string> lines) { this.lines = lines; }
        public void LogEvent(object sender, LogEventArgs eventArgs) => lines.Add(eventArgs.Level + " " + eventArgs.Data);
        public void Dispose() { }
    }
}
