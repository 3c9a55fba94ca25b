/*
 * Jobs 1 and 2: the plugin's start in its host, a start with a companion at another version or
 * with the legacy network plugin, and the migration of older settings files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using JalneTix.Beacon;
using JalneTix.Cannons;
using JalneTix.Network;
using JalneTix.Sync;
using JalneTix.Wrecks;
using PassiveTree;
using Xunit;

/// <summary>
/// Every test in the collection named after World gets the same World instance, so the log and root
/// folder checked here come from one shared start, and xunit runs these tests one after another.
/// </summary>
[Collection(nameof(World))]
public class StartTests
{
    private readonly World world;

    public StartTests(World world) { this.world = world; }

    [Fact]
    public void StartTurnsOnEveryModuleAndAppliesItsPatches()
    {
        // These three notices come from features tied to companion plugins; the version test below
        // shows the first two disappear when Artisan Mastery is at another version.
        Assert.Contains(world.Log, line => line.EndsWith("Artisan Mastery's map tracking was replaced by fleet pins and named ship destinations for unpaired portals."));
        Assert.Contains(world.Log, line => line.EndsWith("A Galleon packed by the Open Shipyard keeps its upgrades and the cargo of every chest on board."));
        Assert.Contains(world.Log, line => line.EndsWith("Path of Valheiman's automatic doors leave the Galleon's anchor lever alone."));
        Assert.Contains(world.Log, line => line.StartsWith("Info Enabled: adaptive ZDO=True"));
        // The leading space in " disabled" catches both the "X disabled: requires ..." lines and
        // the "Network module disabled because ..." line that the other starts log.
        Assert.DoesNotContain(world.Log, line => line.StartsWith("Error") || line.Contains(" disabled"));
        Assert.True(BeaconModule.Enabled && CannonModule.Enabled && WreckModule.Supported && NetworkModule.Active);
        Assert.True(SyncModule.RecognizePovAnchor && SyncModule.RecognizeArtisanAnchor && Authority.ReceiverReady);

        // Every transpiled method held its sites, and each module's hooks are on their targets.
        foreach ((Type type, string method) in new[]
        {
            (typeof(Character), "ApplyDamage"), (typeof(Character), "RPC_Damage"), (typeof(Projectile), "DoAOE"), (typeof(Aoe), "OnHit"),
            (typeof(TeleportWorld), "UpdatePortal"), (typeof(TeleportWorld), "GetHoverText"), (typeof(Player), "UpdateTeleport"),
            (typeof(ZDOMan), "SendZDOs"), (typeof(ZDOMan), "CreateSyncList"), (typeof(ZDOMan), "ServerSortSendZDOS"), (typeof(ZDOMan), "RPC_ZDOData"),
            (typeof(Minimap), "UpdatePlayerPins"), (typeof(ZNet), "Awake"), (typeof(ZSteamSocket), "RegisterGlobalCallbacks"),
            (typeof(CharacterDrop), "GenerateDropList"), (typeof(Ship), "Awake"), (typeof(Conveniences.OpenShipyard), "Pack"),
            (typeof(Conveniences.OpenShipyard), "Build"), (typeof(Conveniences.Player_Update_Doors), "Bridge"),
        })
            Assert.Contains("calvetro.jalnetix", Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, method)).Owners);

        // One settings file holds every module's sections.
        string config = Path.Combine(world.Root, "BepInEx", "config");
        // Directory.GetFiles returns full paths, so they are reduced to names; exactly one file
        // means no module writes a settings file of its own.
        Assert.Equal(new[] { "calvetro.jalnetix.cfg" }, Directory.GetFiles(config).Select(Path.GetFileName));
        string text = File.ReadAllText(Path.Combine(config, "calvetro.jalnetix.cfg"));
        // Each module's sections carry its name and " - " as a prefix, as in "[Cannons - Damage
        // percentages]" in the migration file.
        foreach (string module in new[] { "Cannons", "Sync", "Wrecks", "Network" }) Assert.Contains("[" + module + " - ", text);
    }

    [Fact]
    public void CompanionAtAnotherVersionTurnsItsModulesOff()
    {
        // The copy overwrites, so it replaces any ArtisanMastery.dll already in the child's
        // plugins folder with the 1.1.3 build.
        string output = World.StartChild(root => File.Copy(Path.Combine(AppContext.BaseDirectory, "artisan-1.1.3", "ArtisanMastery.dll"),
            Path.Combine(root, "BepInEx", "plugins", "ArtisanMastery.dll"), true));

        // Each feature tied to the companion logs its own refusal, naming the version it needs and
        // the version it found.
        foreach (string feature in new[] { "Beacon", "Crate", "Cannons", "Wreck encounters and draught drops", "Sync Artisan Mastery anchor recognition" })
            Assert.Contains(feature + " disabled: requires Dreanegade.Artisan_Mastery 1.1.2, found 1.1.3.", output);
        Assert.DoesNotContain("map tracking was replaced", output);
        Assert.DoesNotContain("A Galleon packed by the Open Shipyard", output);
        // The network module does not depend on the companion, so it still reports its settings.
        Assert.Contains("Enabled: adaptive ZDO=", output);
    }

    [Fact]
    public void LegacyNetworkPluginMakesTheNetworkModuleStandDown()
    {
        // Without the overwrite flag, File.Copy throws if the plugins folder already holds a file
        // of this name.
        string output = World.StartChild(root => File.Copy(Path.Combine(AppContext.BaseDirectory, "legacy-network", "LegacyNetwork.dll"),
            Path.Combine(root, "BepInEx", "plugins", "LegacyNetwork.dll")));

        Assert.Contains("Network module disabled because org.bepinex.plugins.network is loaded.", output);
        Assert.DoesNotContain("Enabled: adaptive ZDO=", output);
        // Only the network module stands down; features tied to the companion still start.
        Assert.Contains("A Galleon packed by the Open Shipyard", output);
    }
}

/// <summary>One start on a game folder holding older plugins' settings files and a partly filled new one.</summary>
public sealed class MigrationRun
{
    /// <summary>
    /// Output is everything the child start printed; Config is the text of the new settings file
    /// after that start.
    /// </summary>
    public readonly string Output, Config;

    public MigrationRun()
    {
        // This is assigned inside the setup callback, so reading the file below depends on
        // StartChild running the callback before it returns.
        string settings = null;
        Output = World.StartChild(root =>
        {
            settings = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")).FullName;
            // "Stone = lots" is not a number, and the bad-value test relies on it.
            File.WriteAllText(Path.Combine(settings, "calvetro.talverixcannons.cfg"),
                "[Damage percentages]\nIron = 42\nGrausten = 27\nStone = lots\n[Controls]\nToggle automatic cannons = J + LeftControl\n");
            // The Off here is expected to land as false under [Network - Send Priority] Ship
            // passengers first.
            File.WriteAllText(Path.Combine(settings, "calvetro.shipsserversynchronization.cfg"),
                "[Client]\nSmooth remote hulls = false\n[Server]\nShip delivery priority = Off\n");
            // The Send Buffer Size here differs from the one in the new file, so the tests can
            // show which one wins; Enable Diagnostics = true is expected not to carry over.
            File.WriteAllText(Path.Combine(settings, "org.bepinex.plugins.network.cfg"),
                "[1 - General]\nReport Patch Conflicts = off\n[2 - ZDO Sending]\nSend Interval = 0.1\n[4 - Steam]\nSend Buffer Size = 2097152\n[6 - Diagnostics]\nEnable Diagnostics = true\n");
            // The new file is partly filled: Grausten 30 competes with the old 27, and the buffer
            // size competes with the legacy value.
            File.WriteAllText(Path.Combine(settings, "calvetro.jalnetix.cfg"),
                "[Cannons - Damage percentages]\nGrausten = 30\n[Network - Steam]\nSend Buffer Size = 1048576\n");
        });
        Config = File.ReadAllText(Path.Combine(settings, "calvetro.jalnetix.cfg"));
    }

    /// <summary>
    /// The pattern matches the exact section header and then lazily crosses characters other than
    /// '[' up to a line starting with the key and " = ", so it cannot run into the next section. It
    /// captures the rest of that line. For example, "[Cannons - Damage percentages]\nIron = 42"
    /// gives "42". If nothing matches, the result is the empty string.
    /// </summary>
    public string Value(string section, string key) =>
        Regex.Match(Config, @"\[" + Regex.Escape(section) + @"\][^\[]*?\n" + Regex.Escape(key) + " = ([^\n]*)").Groups[1].Value;
}

/// <summary>
/// The class fixture builds one MigrationRun for all these tests, so the child start and the
/// migration run only once.
/// </summary>
public class MigrationTests : IClassFixture<MigrationRun>
{
    private readonly MigrationRun run;

    public MigrationTests(MigrationRun run) { this.run = run; }

    [Fact]
    public void OldValuesLandInTheNewSections()
    {
        Assert.Equal("42", run.Value("Cannons - Damage percentages", "Iron"));
        Assert.Equal("J + LeftControl", run.Value("Cannons - Controls", "Toggle automatic cannons"));
        Assert.Equal("false", run.Value("Sync - Client", "Smooth remote hulls"));
        Assert.Equal("0.1", run.Value("Network - ZDO Sending", "Send Interval"));
        // Imports from the old cannons file are logged per key, naming the old section and key,
        // the new ones, and the value.
        Assert.Contains("Imported calvetro.talverixcannons.cfg [Damage percentages] Iron -> [Cannons - Damage percentages] Iron = 42.", run.Output);
        // The legacy network file is logged in its own format, naming the new section and key
        // before the source file.
        Assert.Contains("Migrated Network - ZDO Sending / Send Interval = 0.1 from org.bepinex.plugins.network.cfg.", run.Output);
    }

    [Fact]
    public void ValuesAlreadyInTheNewFileWin()
    {
        Assert.Equal("30", run.Value("Cannons - Damage percentages", "Grausten"));
        Assert.Equal("1048576", run.Value("Network - Steam", "Send Buffer Size"));
        // No import line for Grausten shows the old 27 was skipped, not written and then
        // overwritten.
        Assert.DoesNotContain("[Damage percentages] Grausten", run.Output);
    }

    [Fact]
    public void BadValueWarnsAndKeepsTheDefault()
    {
        Assert.Contains("Invalid legacy value for [Damage percentages] Stone", run.Output);
        // The unparsable old value leaves the key at its default of 20.
        Assert.Equal("20", run.Value("Cannons - Damage percentages", "Stone"));
    }

    [Fact]
    public void OnAndOffReadAsBooleans()
    {
        Assert.Equal("false", run.Value("Network - Send Priority", "Ship passengers first"));
        // The legacy "off" reads as false, just as "Off" does in the sync file.
        Assert.Equal("false", run.Value("Network - General", "Report Patch Conflicts"));
        Assert.Contains("from calvetro.shipsserversynchronization.cfg.", run.Output);
    }

    [Fact]
    public void SectionWithoutAnOldCounterpartKeepsItsDefault() =>
        Assert.Equal("false", run.Value("Network - Diagnostics", "Enable Diagnostics"));
}
