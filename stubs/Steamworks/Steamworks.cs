/*
 * Stand-in for Steamworks.NET's networking utilities: the client and game-server interfaces each
 * keep the global Int32 settings they are given, read from the pointer as Steam does, and the
 * callback registration the game's socket makes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_Invalid = 0,
        k_ESteamNetworkingConfig_TimeoutInitial = 24,
        k_ESteamNetworkingConfig_TimeoutConnected = 25,
        k_ESteamNetworkingConfig_SendBufferSize = 9,
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11,
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1,
        k_ESteamNetworkingConfig_SocketsInterface = 2,
        k_ESteamNetworkingConfig_ListenSocket = 3,
        k_ESteamNetworkingConfig_Connection = 4,
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1,
        k_ESteamNetworkingConfig_Int64 = 2,
        k_ESteamNetworkingConfig_Float = 3,
        k_ESteamNetworkingConfig_String = 4,
        k_ESteamNetworkingConfig_Ptr = 5,
    }

    public struct SteamNetConnectionStatusChangedCallback_t { }

    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate dispatch;

        private Callback(DispatchDelegate dispatch) { this.dispatch = dispatch; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Dispatch(T param) => dispatch(param);
    }

    /// <summary>The global settings of one interface.</summary>
    internal sealed class ConfigStore
    {
        internal readonly Dictionary<ESteamNetworkingConfigValue, int> Values = new Dictionary<ESteamNetworkingConfigValue, int>();

        internal bool Set(ESteamNetworkingConfigValue value, ESteamNetworkingConfigScope scope, ESteamNetworkingConfigDataType type, IntPtr arg)
        {
            // Only global Int32 settings of a known value are taken, as these are all that is kept.
            if (scope != ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global || type != ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32 ||
                arg == IntPtr.Zero || !Enum.IsDefined(typeof(ESteamNetworkingConfigValue), value) || value == ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_Invalid)
                return false;
            Values[value] = Marshal.ReadInt32(arg);
            return true;
        }
    }

    public static class SteamNetworkingUtils
    {
        private static readonly ConfigStore Store = new ConfigStore();

        /// <summary>The global settings this interface was given.</summary>
        public static IReadOnlyDictionary<ESteamNetworkingConfigValue, int> Settings => Store.Values;

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => Store.Set(eValue, eScopeType, eDataType, pArg);
    }

    public static class SteamGameServerNetworkingUtils
    {
        private static readonly ConfigStore Store = new ConfigStore();

        /// <summary>The global settings this interface was given.</summary>
        public static IReadOnlyDictionary<ESteamNetworkingConfigValue, int> Settings => Store.Values;

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => Store.Set(eValue, eScopeType, eDataType, pArg);
    }
}
