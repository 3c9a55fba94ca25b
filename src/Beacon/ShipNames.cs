/*
 * Lets players name marked galleons, with the server deciding every change. A player uses the
 * ship's mark button, types a name, and the request goes to the server. The server checks
 * distance, the mark, the length, control characters and clashes with stored or pending names,
 * then queues the change. Tick sends the name to whichever peer owns the ship until the ship data
 * shows it, then tells the requester the result. A rebuilt ship that carries a restore marker asks
 * the server, through the same path, to reapply that stored name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalneTix.Beacon;

static class ShipNames
{
    private const string RenameRpc = "GRShipBeacon.Rename";
    private const string ApplyRpc = "GRShipBeacon.ApplyName";
    private const string ResultRpc = "GRShipBeacon.NameResult";
    internal const string RestoreKey = "gr.ship.restore";
    /// <summary>
    /// One limit serves both the server check and the text box's maximum length.
    /// </summary>
    private const int NameLimit = 10;

    internal static readonly int NameKey = StringExtensionMethods.GetStableHashCode("gr.ship.name");
    private static readonly int MarkKey = StringExtensionMethods.GetStableHashCode("upgrade_mark");
    private static readonly int GalleonPrefab = StringExtensionMethods.GetStableHashCode("ShipGalleon_DO");
    /// <summary>
    /// Keyed by ship, so each ship has at most one pending change.
    /// </summary>
    private static readonly Dictionary<ZDOID, Rename> Renames = new();
    /// <summary>
    /// Finished entries are gathered here and removed after the loop, because a dictionary cannot
    /// change while it is being enumerated.
    /// </summary>
    private static readonly List<ZDOID> Finished = new();
    private static float nextTick;

    private sealed class Rename
    {
        internal string Name = "";
        internal Result Result = Result.Named;
        /// <summary>
        /// Peer that receives the result message.
        /// </summary>
        internal long Requester;
        /// <summary>
        /// Owner that was last sent ApplyRpc; the name is sent again only when ownership moves to
        /// another peer.
        /// </summary>
        internal long SentTo;
        internal double Expires;
    }

    /// <summary>
    /// Values travel as an int in ResultRpc, so server and client must agree on this order.
    /// </summary>
    private enum Result
    {
        Named,
        Cleared,
        Restored,
        Duplicate,
        Invalid,
        Gone,
        Busy,
        Unavailable
    }

    internal static bool IsGalleon(ZDO? zdo)
    {
        return zdo is not null && zdo.GetPrefab() == GalleonPrefab;
    }

    internal static bool HasMark(ZDO? zdo)
    {
        return IsGalleon(zdo) && zdo!.GetBool(MarkKey, false);
    }

    internal static string Name(ZDO ship) { return ship?.GetString(NameKey, "") ?? ""; }

    internal static List<ZDOID> NamedShips()
    {
        // These ids are only candidates; callers still check the prefab and the mark.
        return ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, NameKey);
    }

    /// <summary>
    /// The exclude argument keeps a ship from clashing with itself, so "Wolf" can be respelled
    /// "WOLF". Renames pass requireMark false, so a named galleon without a mark still holds its
    /// name.
    /// </summary>
    internal static ZDO? Find(string name, bool requireMark = true, ZDOID exclude = default)
    {
        foreach (ZDOID id in NamedShips())
        {
            if (id == exclude) continue;
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (!IsGalleon(zdo) || requireMark && !HasMark(zdo)) continue;
            if (string.Equals(Name(zdo!), name, StringComparison.OrdinalIgnoreCase)) return zdo;
        }
        return null;
    }

    internal static void Register(ZRoutedRpc rpc)
    {
        Renames.Clear(); Finished.Clear(); nextTick = 0f;
        rpc.Register<ZDOID, string, bool>(RenameRpc, ReceiveRename);
        rpc.Register<ZDOID, string, double>(ApplyRpc, ApplyName);
        rpc.Register<int>(ResultRpc, ReceiveResult);
    }

    private static void Request(ZDOID ship, string name, bool restoring)
    {
        long server = BeaconModule.ServerPeer();
        if (server != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(server, RenameRpc, ship, name, restoring);
        else Show(Result.Unavailable);
    }

    private static void ReceiveRename(long sender, ZDOID id, string input, bool restoring)
    {
        if (!ZNet.instance.IsServer()) return;
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        ZDO? player = BeaconModule.CharacterOf(sender);
        bool atShip = zdo is not null && player is not null &&
                      (zdo.GetPosition() - player.GetPosition()).sqrMagnitude <= 18f * 18f;
        // A restore may come from far away, but only from the peer that owns the ship.
        if (!HasMark(zdo) || (!atShip && (!restoring || zdo!.GetOwner() != sender)))
        {
            Reply(sender, Result.Gone); return;
        }
        // While a change is pending, a new rename is answered Busy and a restore is dropped
        // silently.
        if (Renames.ContainsKey(id)) { if (!restoring) Reply(sender, Result.Busy); return; }

        string name = (restoring ? zdo!.GetString(RestoreKey, "") : input).Trim();
        // An empty marker leaves nothing to restore, so no reply is sent.
        if (restoring && name.Length == 0) return;
        // Checks run in order: too long or control characters gives Invalid, then empty gives
        // Cleared, then a clash gives Duplicate. Input "   " trims to "" and becomes Cleared; an
        // 11-character name becomes Invalid.
        Result result = name.Length > NameLimit || HasControlCharacter(name)
            ? Result.Invalid
            : name.Length == 0 ? Result.Cleared
            : Find(name, false, id) is not null || IsReserved(name) ? Result.Duplicate
            : restoring ? Result.Restored : Result.Named;
        if (result is Result.Invalid or Result.Duplicate)
        {
            if (!restoring) { Reply(sender, result); return; }
            // The restore is still queued with the current name, so applying it only clears the
            // marker.
            name = Name(zdo!); // A migrated restore marker is only a request; never erase a changed name.
        }
        // Expires is 10 seconds after queuing; Tick and ApplyName both use it.
        Renames.Add(id, new Rename
        {
            Name = name,
            Result = result,
            Requester = sender,
            Expires = ZNet.instance.GetTimeSeconds() + 10d
        });
    }

    private static bool IsReserved(string name)
    {
        foreach (Rename pending in Renames.Values)
            if (string.Equals(name, pending.Name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool HasControlCharacter(string name)
    {
        foreach (char character in name)
            if (char.IsControl(character)) return true;
        return false;
    }

    internal static void Tick()
    {
        // Runs at most every 0.2 seconds, and only while changes are pending.
        if (Renames.Count == 0 || Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.2f;
        double now = ZNet.instance.GetTimeSeconds();
        long session = ZDOMan.GetSessionID();
        foreach (KeyValuePair<ZDOID, Rename> request in Renames)
        {
            ZDO? zdo = ZDOMan.instance.GetZDO(request.Key);
            Rename rename = request.Value;
            if (!HasMark(zdo)) { Reply(rename.Requester, Result.Gone); Finished.Add(request.Key); continue; }
            // Done only when the name matches and the restore marker is gone, so a restore to the
            // same name still waits for the marker to clear.
            if (Name(zdo!) == rename.Name && zdo!.GetString(RestoreKey, "").Length == 0)
            {
                Reply(rename.Requester, rename.Result); Finished.Add(request.Key); continue;
            }
            // After 5 seconds past expiry the owner no longer accepts the name, so the request
            // ends as Unavailable.
            if (now > rename.Expires + 5d) { Reply(rename.Requester, Result.Unavailable); Finished.Add(request.Key); continue; }

            long owner = zdo!.GetOwner();
            // An unowned ship is claimed by the server's own session, so the apply call goes to
            // the server itself.
            if (owner == 0L) { owner = session; zdo.SetOwner(owner); }
            // After Expires, nothing is sent again; the entry just waits for completion or the
            // grace period.
            if (owner != rename.SentTo && now <= rename.Expires)
            {
                rename.SentTo = owner;
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, ApplyRpc, request.Key, rename.Name, rename.Expires);
            }
        }
        foreach (ZDOID id in Finished) Renames.Remove(id);
        Finished.Clear();
    }

    private static void ApplyName(long sender, ZDOID id, string name, double expires)
    {
        // Late or foreign apply calls are ignored; the expiry check matches the server's Tick
        // window.
        if (!BeaconModule.FromServer(sender) || ZNet.instance.GetTimeSeconds() > expires) return;
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        // Only the owner writes, and ForceSendZDO then pushes the change out at once so Tick on
        // the server can see it.
        if (!HasMark(zdo) || !zdo!.IsOwner()) return;
        zdo.Set(NameKey, name);
        // Clearing the marker lets Tick finish the request and keeps RestoreFromCrate from asking
        // again.
        if (zdo.GetString(RestoreKey, "").Length != 0) zdo.Set(RestoreKey, "");
        ZDOMan.instance.ForceSendZDO(id);
    }

    private static void Reply(long peer, Result result)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, ResultRpc, (int)result);
    }

    private static void ReceiveResult(long sender, int result)
    {
        if (BeaconModule.FromServer(sender)) Show((Result)result);
    }

    private static void Show(Result result)
    {
        // The default arm covers Unavailable and any unrecognised number.
        string message = result switch
        {
            Result.Named => BeaconModule.Text("Назву корабля збережено.", "Название корабля сохранено.", "Ship name saved."),
            Result.Cleared => BeaconModule.Text("Назву корабля стерто.", "Название корабля удалено.", "Ship name cleared."),
            Result.Restored => BeaconModule.Text("Назву корабля відновлено з ящика.",
                                            "Название корабля восстановлено из ящика.",
                                            "Ship name restored from the crate."),
            Result.Duplicate => BeaconModule.Text("Інший корабель уже має таку назву.",
                                             "Другой корабль уже носит это название.",
                                             "Another ship already has that name."),
            Result.Invalid => BeaconModule.Text("Неприпустима назва корабля.", "Недопустимое название корабля.", "Invalid ship name."),
            Result.Gone => BeaconModule.Text("Мітка корабля більше недоступна.",
                                        "Метка корабля больше недоступна.",
                                        "The ship's navigation mark is no longer available."),
            Result.Busy => BeaconModule.Text("Назва вже змінюється. Спробуйте ще раз за мить.",
                                        "Название уже меняется. Попробуйте ещё раз через мгновение.",
                                        "The name is already being changed. Try again in a moment."),
            _ => BeaconModule.Text("Сервер не підтвердив зміну назви.", "Сервер не подтвердил изменение названия.", "The server did not confirm the name change.")
        };
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
    }

    private sealed class NameInput : TextReceiver
    {
        private readonly ZDOID ship;
        internal NameInput(ZDOID ship) { this.ship = ship; }
        public string GetText()
        {
            // Prefills the text box with the current name.
            return Name(ZDOMan.instance.GetZDO(ship)!);
        }
        /// <summary>
        /// The server trims again and runs every other check.
        /// </summary>
        public void SetText(string text) { Request(ship, text.Trim(), false); }
    }

    private sealed class MarkButton : MonoBehaviour, Hoverable, Interactable
    {
        internal ZNetView View = null!;

        public string GetHoverName()
        {
            return Localization.instance.Localize("$ship_galleon_mark_hover_name_DO");
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            ZDO? zdo = View.GetZDO();
            if (!HasMark(zdo)) return "";
            string name = Name(zdo!);
            string ship = BeaconModule.Text("Корабель: ", "Корабль: ", "Ship: ");
            string content = name.Length == 0
                ? BeaconModule.Text("без назви", "без названия", "unnamed")
                : name.RemoveRichTextTags();
            string use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]");
            return ship + content + "\n" + use + " " + BeaconModule.Text("Назвати корабель", "Назвать корабль", "Name ship");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZDO? zdo = View.GetZDO();
            // Held presses and other players' interactions do nothing here.
            if (hold || user != Player.m_localPlayer || !HasMark(zdo)) return false;
            TextInput.instance.RequestText(new NameInput(zdo!.m_uid),
                BeaconModule.Text("Назва корабля", "Название корабля", "Ship name"), NameLimit);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    [HarmonyLib.HarmonyPatch(typeof(Ship), "Awake")]
    private static class NewShip
    {
        private static bool Prepare() { return BeaconModule.Enabled; }
        /// <summary>
        /// Every galleon gets the restore component; it removes itself when it has nothing to do.
        /// </summary>
        private static void Postfix(Ship __instance, ZNetView ___m_nview)
        {
            if (!IsGalleon(___m_nview.GetZDO())) return;
            Transform? mark = __instance.transform.Find("Upgrades/Mark");
            if (mark)
            {
                Transform? button = mark.Find("Button");
                if (button) button.gameObject.AddComponent<MarkButton>().View = ___m_nview;
                Transform? indicator = mark.Find("Indicator");
                // The indicator under the mark is always hidden here.
                if (indicator) indicator.gameObject.SetActive(false);
            }
            __instance.gameObject.AddComponent<RestoreFromCrate>();
        }
    }

    private sealed class RestoreFromCrate : MonoBehaviour
    {
        private void Start()
        {
            ZDO? zdo = GetComponent<ZNetView>().GetZDO();
            // Only the owner of a marked ship with a stored restore name continues.
            if (!HasMark(zdo) || !zdo!.IsOwner() || zdo.GetString(RestoreKey, "").Length == 0)
            {
                Destroy(this); return;
            }
            // The ship data is pushed first, so the server's copy holds the restore marker that
            // ReceiveRename reads; the request follows a second later.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            Invoke(nameof(Restore), 1f);
        }

        private void Restore()
        {
            ZDO? zdo = GetComponent<ZNetView>().GetZDO();
            // Checked again after the delay because the marker may already have been cleared; the
            // text is empty because the server reads the name from the marker.
            if (HasMark(zdo) && zdo!.GetString(RestoreKey, "").Length != 0) Request(zdo.m_uid, "", true);
            Destroy(this);
        }
    }
}
