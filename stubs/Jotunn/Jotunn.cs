/*
 * Stand-in for Jotunn, the modding library: its plugin, the network compatibility attribute a
 * plugin declares, ModCompatibility.IsModuleOnServer (on the server, whether that plugin is
 * loaded; on a client, whether the server listed it when the world was joined, which the server
 * does on every new connection), and the attributes the configuration manager reads.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

/// <summary>Extra settings the configuration manager shows for an entry; admin-only entries are
/// kept in step with the server.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.26.1")]
    public class Main : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("com.jotunn.jotunn").Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                postfix: new HarmonyMethod(typeof(Utils.ModCompatibility), nameof(Utils.ModCompatibility.ExchangeModules)));
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class ModCompatibility
    {
        private const string ModulesRpc = "Jotunn.ServerModules";
        private static readonly HashSet<string> serverModules = new HashSet<string>();

        public static bool IsModuleOnServer(string guid) =>
            ZNet.instance && ZNet.instance.IsServer() ? Chainloader.PluginInfos.ContainsKey(guid) : serverModules.Contains(guid);

        /// <summary>A server tells each new connection the plugins it runs; a client keeps that list.</summary>
        internal static void ExchangeModules(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer())
            {
                serverModules.Clear();
                peer.m_rpc.Register<string>(ModulesRpc, (rpc, list) => serverModules.UnionWith(list.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)));
                return;
            }
            peer.m_rpc.Invoke(ModulesRpc, string.Join("\n", Chainloader.PluginInfos.Keys));
        }
    }
}
