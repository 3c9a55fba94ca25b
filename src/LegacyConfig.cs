/*
 * Copies settings out of an older plugin's .cfg into entries bound on the current ConfigFile. The
 * constructor loads the old file once and keeps its raw strings keyed by old section and key. Each
 * Bind call binds under the section "module - oldSection" and imports the old string only when the
 * current file has no value of its own. The constructor must run before any Bind. If the old file
 * is missing or unreadable, Bind behaves as a plain config bind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace JalneTix;

/// Migrates settings out of a renamed GUID's .cfg file. A value that the new GUID
/// already holds wins, and the old file is only read, never written.
internal sealed class LegacyConfig
{
    /// <summary>
    /// Reads the OrphanedEntries property through a reflected delegate. These are values read from
    /// disk that no code has bound yet, as raw strings keyed by section and key.
    /// </summary>
    private static readonly Func<ConfigFile, Dictionary<ConfigDefinition, string>> Unbound =
        AccessTools.MethodDelegate<Func<ConfigFile, Dictionary<ConfigDefinition, string>>>(
            AccessTools.PropertyGetter(typeof(ConfigFile), "OrphanedEntries"));

    private readonly ConfigFile config;
    private readonly Dictionary<ConfigDefinition, string> legacy;
    private readonly string oldGuid;
    private readonly string module;

    internal LegacyConfig(ConfigFile config, string oldGuid, string module)
    {
        this.config = config;
        this.oldGuid = oldGuid;
        this.module = module;

        var path = Path.Combine(Paths.ConfigPath, oldGuid + ".cfg");
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            // Nothing is ever bound on this throwaway ConfigFile, so every value in the old file
            // lands in its orphaned entries. Passing false means loading it does not save it back.
            legacy = Unbound(new ConfigFile(path, false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Plugin.Log.LogWarning($"Could not read {oldGuid}.cfg for migration: {e.Message}");
        }
    }

    internal ConfigEntry<T> Bind<T>(string oldSection, string key, T value, string description) =>
        Bind(oldSection, key, value, new ConfigDescription(description));

    internal ConfigEntry<T> Bind<T>(string oldSection, string key, T value, ConfigDescription description)
    {
        var definition = new ConfigDefinition(module + " - " + oldSection, key);
        string raw = null;
        // The import is skipped when the new definition is already bound or already read from the
        // new .cfg but not yet bound. This keeps any existing value. The legacy lookup uses the
        // bare old section, without the module prefix.
        if (legacy != null && !config.ContainsKey(definition) && !Unbound(config).ContainsKey(definition))
        {
            legacy.TryGetValue(new ConfigDefinition(oldSection, key), out raw);
        }

        // The entry is bound first, so it starts with the default. The legacy value then
        // overwrites it. A string that fails to convert leaves the default in place.
        var entry = config.Bind(definition, value, description);
        if (raw != null)
        {
            try
            {
                entry.Value = TomlTypeConverter.ConvertToValue<T>(raw);
                Plugin.Log.LogInfo(
                    $"Imported {oldGuid}.cfg [{oldSection}] {key} -> [{definition.Section}] {key} = {entry.GetSerializedValue()}.");
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                Plugin.Log.LogWarning($"Invalid legacy value for [{oldSection}] {key}: {e.Message}");
            }
        }
        return entry;
    }
}
