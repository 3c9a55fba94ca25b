/*
 * Job 13: automatic cannons at the helm of an upgraded galleon.
 */
using System.Collections.Generic;
using System.Linq;
using Artisan_Mastery;
using JalneTix.Cannons;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test puts the local player at the helm of a galleon at (0, 30, 80) with the cannon upgrade
/// flag set. Cannon shots are Projectile objects, so counting projectiles in the scene counts balls
/// in flight.
/// </summary>
public class TurretTests : WorldTest
{
    private static Player Me => Player.m_localPlayer;

    private static GameObject Item(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>The local player takes the helm of an upgraded galleon with stone balls in the pack.</summary>
    private static Ship AtHelm(int stones = 5, long owner = 0L)
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 80f));
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        zdo.Set("upgrade_cannons", true);
        // With owner 0 the galleon keeps the ownership it was created with; any other uid makes
        // the local helmsman a non-owner, who then has to ask that peer to fire.
        if (owner != 0L) zdo.SetOwner(owner);
        if (stones > 0) Me.GetInventory().AddItem(Item("CannonballStone_DO"), stones);
        // One metre behind the helm puts the player in reach, and one frame runs before Interact
        // so the move takes effect.
        Me.transform.position = ship.m_shipControlls.transform.position - Vector3.forward;
        Host.Run(1);
        Assert.True(Me.Interact(ship.m_shipControlls.gameObject, false, false));
        return ship;
    }

    private static Character Creature(string prefab, Vector3 at) => World.Spawn(prefab, at).GetComponent<Character>();

    /// <summary>
    /// This counts only projectiles alive now, not every shot fired, because balls that land are
    /// gone.
    /// </summary>
    private static int Shots => Object.FindObjectsOfType<Projectile>().Length;

    /// <summary>Runs frames until the first shot is in the air, or at most a second.</summary>
    private static void FirstShot()
    {
        // The loop stops on the first frame with a projectile; 50 frames stand for a second here.
        for (int frame = 0; frame < 50 && Shots == 0; frame++) Host.Run(1);
    }

    /// <summary>
    /// The hold is the inventory of the chest child named piece_chest.
    /// </summary>
    private static Inventory Hold(Ship ship) => ship.transform.Find("piece_chest").GetComponent<Container>().GetInventory();

    [Fact]
    public void HelmsmanFiresAtAnArmedHostile()
    {
        Ship ship = AtHelm();
        Host.Run(2);
        // The hover text ends with the H + LeftShift shortcut and the "on (at the helm)" state;
        // the HUD line starts with the same state in green.
        Assert.EndsWith("\n[<color=yellow><b>H + LeftShift</b></color>] Автотурелі: увімкнено (за стерном)", ship.m_shipControlls.GetHoverText());
        TextMeshProUGUI hud = Hud.instance.m_shipControlsRoot.GetComponentInChildren<TextMeshProUGUI>();
        Assert.StartsWith("Автотурелі: <color=#7CFC7C>увімкнено</color>", hud.text);

        // The greydwarf stands 33 m to the side of the hull and 3 m aft.
        Character greydwarf = Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        FirstShot();

        Assert.Equal(1, Shots);
        // One of the five stone balls left the helmsman's pack, which the default order reads
        // before the hold.
        Assert.Equal(4, Me.GetInventory().CountItems("CannonballStone_DO"));
        // ReloadingUntil maps barrels to times, and an entry in the future marks the barrel that
        // just fired.
        Assert.Contains(ship.GetComponent<CannonFireRoot>().ReloadingUntil, reload => reload.Value > Time.time);
        Host.Run(50);
        // Unity's bool conversion is false for a destroyed object, so this passes if the greydwarf
        // died or was hurt below 40 health.
        Assert.True(!greydwarf || greydwarf.GetHealth() < 40f);
    }

    [Fact]
    public void RemovedCannonsLeaveTheOthersFiring()
    {
        Ship ship = AtHelm();
        Host.Run(2);
        // Object.Destroy takes effect at the end of the frame, so both barrels are gone by the
        // time FirstShot runs frames.
        Object.Destroy(ship.transform.Find("Cannons/Cannon_L1").gameObject);
        Object.Destroy(ship.transform.Find("Cannons/Cannon_R1").gameObject);
        Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        FirstShot();
        Assert.Equal(1, Shots);
    }

    [Fact]
    public void ShortcutTogglesOutsideTextBoxesAndChat()
    {
        Ship ship = AtHelm();
        // Both keys are held for exactly one frame and then released, so each call toggles once.
        void Press()
        {
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.H, true);
            Host.Run(1);
            Input.SetKey(KeyCode.H, false);
            Input.SetKey(KeyCode.LeftShift, false);
        }

        Press();
        // Cannons start on, so the first press turns them off.
        Assert.Equal("Автотурелі вимкнено", World.LastMessage);
        Assert.Contains("Автотурелі: вимкнено", ship.m_shipControlls.GetHoverText());
        // While chat has focus, the press is ignored and the state stays off.
        Chat.instance.m_focused = true;
        Press();
        Chat.instance.m_focused = false;
        Assert.Contains("Автотурелі: вимкнено", ship.m_shipControlls.GetHoverText());
        Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        Host.Run(30);
        // With the cannons off, an enemy at the usual spot draws no shot in 30 frames.
        Assert.Equal(0, Shots);
        Press();
        Assert.Equal("Автотурелі увімкнено", World.LastMessage);
    }

    [Fact]
    public void NoShotWhereNoneIsSafeOrPossible()
    {
        AtHelm();
        // The serpent stands where a greydwarf draws fire in other tests.
        Creature("Serpent", new Vector3(33f, 30f, 77f));
        Creature("Greydwarf", new Vector3(-33f, 30f, 77f)).SetTamed(true);
        Creature("Greydwarf", new Vector3(60f, 30f, 77f));
        Creature("Greydwarf", new Vector3(0f, 30f, 125f));
        Creature("Greydwarf", new Vector3(-33f, 30f, 83f));
        // The player stands on the line from the hull to the greydwarf at x = -33.
        World.Spawn("Player", new Vector3(-18f, 30f, 83f));
        Creature("Greydwarf", new Vector3(33f, 30f, 88f));
        // The tame boar is about 2.2 m from the greydwarf at (33, 30, 88): √(1² + 2²).
        Creature("Boar", new Vector3(34f, 30f, 90f)).SetTamed(true);
        Host.Run(60);
        Assert.Equal(0, Shots);
    }

    [Fact]
    public void AmmoComesFromWhereTheSettingsSay()
    {
        Host.Run(300);
        Ship ship = AtHelm(stones: 0);
        Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        Host.Run(15);
        // With no balls in the pack or the hold, the helmsman gets a notice instead of a shot.
        Assert.Equal("Автотурелі: немає ядер ні в інвентарі, ні в трюмі", World.LastMessage);

        // Settings are static and shared by all tests, so the default order is restored in
        // finally.
        AutoCannonSettings.Sources.Value = AmmoSourceOrder.HoldOnly;
        try
        {
            Me.GetInventory().AddItem(Item("CannonballStone_DO"), 3);
            Hold(ship).AddItem(Item("CannonballStone_DO"), 3);
            FirstShot();
            // Under HoldOnly the shot comes from the hold (3 → 2) while the pack keeps its 3.
            Assert.Equal((3, 2), (Me.GetInventory().CountItems("CannonballStone_DO"), Hold(ship).CountItems("CannonballStone_DO")));
        }
        finally { AutoCannonSettings.Sources.Value = AmmoSourceOrder.HelmsmanThenHold; }
    }

    [Fact]
    public void OwnerRefusesAndRequesterBacksOff()
    {
        Host.Run(300);
        ZNetPeer owner = PeerSocket.Join(777L);
        var socket = (PeerSocket)owner.m_socket;
        Ship ship = AtHelm(owner: 777L);
        ZDOID id = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        // With peer 777 owning the hull, the helmsman does not fire but routes a GR_AutoCannonFire
        // request to the owner; the loop waits up to 50 frames for it.
        for (int frame = 0; frame < 50 && socket.Routed("GR_AutoCannonFire").Count == 0; frame++) Host.Run(1);
        ZPackage request = Assert.Single(socket.Routed("GR_AutoCannonFire")).ReadPackage();
        string cannon = request.ReadString();

        // The owner answers that the hold is busy: a notice, and that barrel rests for 2 s, longer
        // than a request waits for its answer.
        var reply = new ZPackage();
        reply.Write(cannon);
        // Result byte 3 is the code this test pairs with the "hold open or unavailable" notice
        // checked below.
        reply.Write((byte)3);
        reply.Write(true);
        reply.Write(0);
        PeerSocket.CallRouted(owner, 777L, ZDOMan.GetSessionID(), id, "GR_AutoCannonResult", reply);
        Assert.Equal("Автотурелі: трюм відкритий або недоступний", World.LastMessage);
        Host.Run(90);
        // Skip(1) passes over the answered request; no later request may name that barrel within
        // these 90 frames.
        Assert.DoesNotContain(socket.Routed("GR_AutoCannonFire").Skip(1), call => call.ReadPackage().ReadString() == cannon);

        // Here the owner: a request from a peer that is not at the helm is refused.
        ship.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID());
        var foreign = new ZPackage();
        foreign.Write("Cannon_R1");
        foreign.Write(0);
        foreign.Write(0f);
        foreign.Write(5f);
        foreign.Write(2f);
        foreign.Write(false);
        // A player id one above the helmsman's belongs to no one at the helm.
        foreign.Write(Me.GetPlayerID() + 1);
        PeerSocket.CallRouted(owner, 777L, ZDOMan.GetSessionID(), id, "GR_AutoCannonFire", foreign);
        ZPackage refusal = socket.Routed("GR_AutoCannonResult").Last().ReadPackage();
        refusal.ReadString();
        // The refusal echoes the barrel name first, then result byte 4.
        Assert.Equal(4, refusal.ReadByte());
    }

    [Fact]
    public void AimRules()
    {
        Ship ship = AtHelm();
        CannonFireRoot root = ship.GetComponent<CannonFireRoot>();
        Transform barrel = root.FindCannonTransform("Cannon_R1");
        // Profile index 0 is stone in the natural order that the priority test below shows.
        ArtisanGalleon.Profile(root, 0, out AmmoProfile profile);
        Character target = Creature("Greydwarf", new Vector3(33f, 30f, 77f));
        var near = new List<Character> { target, Me };
        // checks is a budget passed by ref, and one successful plan spends one, so 6 becomes 5.
        int checks = 6;

        Assert.True(AutoAim.Plan(root, barrel, "Cannon_R1", 0, profile, Me, target, near, ref checks, out AutoAim.Solution shot));
        Assert.Equal(5, checks);
        Assert.InRange(shot.Angles.x, -3f, 3f);
        // The pitch angle is the shot's elevation, asin of Direction.y in degrees, minus the
        // profile's own pitch offset.
        Assert.Equal(Mathf.Asin(shot.Direction.y) * Mathf.Rad2Deg - profile.PitchDegrees, shot.Angles.y, 2);
        // The ball's arc passes the target's centre.
        Vector3 aim = target.GetCenterPoint() - shot.Position;
        // Flight time is horizontal distance over horizontal speed. The drop is then vy·t −
        // ½·9.81·t², with 4.905 being half of 9.81, and it must match the height difference to the
        // nearest metre.
        float flat = new Vector3(aim.x, 0f, aim.z).magnitude, t = flat / (profile.Speed * new Vector3(shot.Direction.x, 0f, shot.Direction.z).magnitude);
        Assert.Equal(aim.y, shot.Direction.y * profile.Speed * t - 4.905f * t * t, 0);

        // The boar at x = 18 stands between the barrel and the target at x = 33.
        Character tame = Creature("Boar", new Vector3(18f, 31f, 77f));
        tame.SetTamed(true);
        near.Add(tame);
        Assert.False(AutoAim.Plan(root, barrel, "Cannon_R1", 0, profile, Me, target, near, ref checks, out _));
        Assert.Equal("a player or tame is on the flight path", AutoAim.Reason);
        // Moved to about 2.2 m from the target, the boar is no longer in the way but would be
        // caught in the blast.
        tame.transform.position = new Vector3(34f, 30f, 79f);
        Assert.False(AutoAim.Plan(root, barrel, "Cannon_R1", 0, profile, Me, target, near, ref checks, out _));
        Assert.EndsWith("would be inside the blast", AutoAim.Reason);
        // The tame is removed first, so only the second galleon can be the reason for the refusal
        // that follows.
        near.Remove(tame);
        World.Galleon(new Vector3(15.8f, 30f, 69f));
        Assert.False(AutoAim.Plan(root, barrel, "Cannon_R1", 0, profile, Me, target, near, ref checks, out _));
        Assert.StartsWith("a ship or structure is in the way", AutoAim.Reason);
    }

    [Fact]
    public void AmmoMasksAndPriority()
    {
        var pack = new Inventory("pack", 8, 4);
        pack.AddItem(Item("CannonballStone_DO"), 2);
        pack.AddItem(Item("CannonballIron_DO"), 1);
        // 0b101 sets bits 0 and 2, that is stone and iron; a null inventory gives 0.
        Assert.Equal(0b101, ArtisanGalleon.Available(pack));
        Assert.Equal(0, ArtisanGalleon.Available(null));

        try
        {
            AutoCannonSettings.AmmoPriority.Value = "iron, Bomb,iron,foo";
            // Duplicates and unknown names are dropped: iron gives 2 and bomb gives 4, then the
            // rest follow in ascending order: 0, 1, 3.
            Assert.Equal(new[] { 2, 4, 0, 1, 3 }, AutoCannonSettings.Priority);
            AutoCannonSettings.AmmoPriority.Value = "";
            // An empty setting gives the natural order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, AutoCannonSettings.Priority);
        }
        finally { AutoCannonSettings.AmmoPriority.Value = "stone,grausten,iron,blackmetal,bomb"; }
    }
}
