/*
 * Applies global Steam networking limits once, right after the game first registers its Steam
 * socket callbacks. It uses the game-server interface on a dedicated server and the client
 * interface otherwise.
 */
using HarmonyLib;
using Steamworks;
using System;
using System.Runtime.InteropServices;

namespace JalneTix.Network
{
    [HarmonyPatch(typeof(ZSteamSocket), nameof(ZSteamSocket.RegisterGlobalCallbacks))]
    internal static class SteamTuning
    {
        private const int VanillaRate = 153600;
        private const int OpenRate = 50000000;

        private static bool Prepare() =>
            NetworkModule.Active && (NetworkModule.RemoveSteamLimit.Value || NetworkModule.ImprovedSteam.Value);

        private static void Prefix(Callback<SteamNetConnectionStatusChangedCallback_t> ___m_statusChanged, out bool __state)
        {
            // True only while the callback field is still null, which is the call that registers
            // the callbacks; later calls apply nothing.
            __state = ___m_statusChanged is null;
        }

        private static void Postfix(bool __state)
        {
            if (!__state) return;
            // Without a ZNet instance, the client interface is used.
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            bool improved = NetworkModule.ImprovedSteam.Value;
            bool remove = NetworkModule.RemoveSteamLimit.Value;
            // With both switches on, the floor is Send Rate Floor and the ceiling is at least
            // that; for example, 200000 and 150000 give 200000 for both. Removal alone opens
            // 153600 up to 50000000. Without removal, both stay at 153600 and are only logged.
            int floor = remove && improved ? NetworkModule.RateMin.Value : VanillaRate;
            int ceiling = !remove ? VanillaRate
                : improved ? Math.Max(floor, NetworkModule.RateMax.Value) : OpenRate;
            // The setting is a float, but Steam takes Int32 milliseconds, so the value is rounded.
            int timeout = (int)Math.Round(NetworkModule.SteamTimeout.Value);
            int buffer = NetworkModule.SendBuffer.Value;
            bool ok = true;
            if (improved)
            {
                ok &= Apply(dedicated, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutConnected, timeout);
                ok &= Apply(dedicated, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize, buffer);
            }
            if (remove)
            {
                ok &= Apply(dedicated, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, floor);
                ok &= Apply(dedicated, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, ceiling);
            }
            // The summary is logged only when every value was accepted, since each rejection was
            // already warned about.
            if (ok)
            {
                NetworkModule.Log.LogInfo("Steam " + (dedicated ? "game-server" : "client") +
                    " socket settings: rate=" + floor + "–" + ceiling + " B/s, timeout=" +
                    (improved ? timeout + " ms" : "vanilla") + ", sendBuffer=" +
                    (improved ? buffer + " B" : "vanilla") + ".");
            }
        }

        private static bool Apply(bool dedicated, ESteamNetworkingConfigValue setting, int value)
        {
            // SetConfigValue takes a pointer, so the int is boxed and pinned for the call and
            // freed in finally.
            GCHandle pin = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                IntPtr pointer = pin.AddrOfPinnedObject();
                bool accepted = dedicated
                    ? SteamGameServerNetworkingUtils.SetConfigValue(setting,
                        ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
                        ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pointer)
                    : SteamNetworkingUtils.SetConfigValue(setting,
                        ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
                        ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pointer);
                if (!accepted) NetworkModule.Log.LogWarning("Steam rejected " + setting + " = " + value + ".");
                return accepted;
            }
            finally { pin.Free(); }
        }
    }
}
