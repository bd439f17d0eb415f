using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterChests.Core;
using HarmonyLib;
using UnityEngine;

namespace BetterChests.Deposit;

internal static class AutoDeposit
{
    /// <summary>
    /// After the delay, an item that is still moving waits at most this many more seconds, so one
    /// that keeps rolling or sliding is still stored.
    /// </summary>
    private const float MaxSettleTime = 3f;
    /// <summary>
    /// Squared speed, compared with sqrMagnitude: 0.25 means below 0.5 m/s the item counts as
    /// settled.
    /// </summary>
    private const float SettledSpeedSqr = 0.25f;

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _radius = null!;
    private static ConfigEntry<float> _clusterGap = null!;
    private static ConfigEntry<float> _throwAngle = null!;
    private static ConfigEntry<float> _delay = null!;

    // Player who is dropping an item right now.
    private static Player? _dropper;

    public static void BindConfig(ConfigFile config)
    {
        _enabled = config.Bind("Auto Deposit", "Enabled", true,
            "Dropping an item near chests stores it in them instead of leaving it on the ground.");
        _radius = config.Bind("Auto Deposit", "Radius", 4f,
            new ConfigDescription("How close in metres a dropped item must land to a chest for it to be stored. (Synced with server)", new AcceptableValueRange<float>(1f, 12f), Synced()));
        _clusterGap = config.Bind("Auto Deposit", "Cluster Gap", 1f,
            new ConfigDescription("Chests at most this far apart in metres (edge to edge) count as one group: an item that lands near one of them can go into any of them. 0 groups only chests that touch. (Synced with server)", new AcceptableValueRange<float>(0f, 4f), Synced()));
        _throwAngle = config.Bind("Auto Deposit", "Throw Angle", 60f,
            new ConfigDescription("Only chests within this many degrees of the direction you face when dropping an item are used, so items thrown away from a chest stay on the ground. 180 uses chests in every direction.", new AcceptableValueRange<float>(10f, 180f)));
        _delay = config.Bind("Auto Deposit", "Delay", 3f,
            new ConfigDescription("Seconds a dropped item lies on the ground before it is stored, so other players can pick it up. (Synced with server)", new AcceptableValueRange<float>(0.5f, 10f), Synced()));
    }

    internal static float Radius => _radius.Value;
    internal static float ClusterGap => _clusterGap.Value;

    private static ConfigurationManagerAttributes Synced() => new ConfigurationManagerAttributes { IsAdminOnly = true };

    private static void TryDeposit(ItemDrop drop, Vector3 throwFrom, Vector3 throwDir)
    {
        // The world object can be gone or no longer synced by the time the delay ends, so this is
        // checked here rather than at drop time.
        var nview = drop.m_nview;
        if (!_enabled.Value || Player.m_localPlayer == null || nview == null || !nview.IsValid()) return;

        var item = drop.m_itemData;
        var itemName = item.m_shared.m_name;
        if (!nview.IsOwner())
        {
            Log(itemName, "another player now owns it");
            return;
        }

        // An empty stack has nothing to store.
        if (item.m_stack <= 0) return;

        var targets = GetTargets(drop.transform.position, throwFrom, throwDir, item);
        if (targets.Count == 0)
        {
            Log(itemName, "no usable chest within range in the direction it was thrown");
            return;
        }

        // The look, icon, position and rotation are taken now: the drop may be destroyed or shrunk
        // before the flying copy is spawned.
        var look = item.Clone();
        var icon = item.GetIcon();
        var position = drop.transform.position;
        var rotation = drop.transform.rotation;
        Next(new Deposit { Drop = drop, Targets = new Queue<Container>(targets), Look = look, Icon = icon, Position = position, Rotation = rotation, ItemName = itemName });
    }

    // Moves to the next chest in the queue, asking each chest in turn for access.
    private static void Next(Deposit deposit)
    {
        // Each chest's answer calls back in here, so ownership and the remaining stack are checked
        // again each time.
        if (!StillOurs(deposit)) return;
        while (deposit.Targets.Count > 0)
        {
            var container = deposit.Targets.Dequeue();
            // Only chests with room for part of what is left are asked; the stack shrinks after
            // each partial store, so the room is measured again for every chest.
            if (container != null && container.m_nview.IsValid() && CanDepositInto(container) && SpaceFor(container.GetInventory(), deposit.Drop.m_itemData, deposit.Drop.m_itemData.m_stack) > 0)
            {
                ChestRequests.Request(container, granted =>
                {
                    if (granted) DepositInto(container, deposit);
                    // This runs whether access was granted or refused, so a refused chest just
                    // moves on to the next.
                    Next(deposit);
                });
                // One request at a time: the rest of the queue is handled from the callback.
                return;
            }
        }
        // Stored counts across all chests, so this logs only when nothing at all went in.
        if (deposit.Stored <= 0) Log(deposit.ItemName, "the chests near it are full or in use");
    }

    // True while the dropped item is still one the local player can and may store.
    private static bool StillOurs(Deposit deposit)
    {
        var drop = deposit.Drop;
        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData.m_stack <= 0) return false;
        if (!drop.m_nview.IsOwner())
        {
            Log(deposit.ItemName, "another player now owns it");
            return false;
        }
        return true;
    }

    // Stores what fits of the dropped item waiting in the deposit: up to the free space in this chest. Whatever
    // does not fit goes to the next chest and any remainder stays on the ground.
    private static void DepositInto(Container container, Deposit deposit)
    {
        // Checked again: the chest or the item may have changed between the request and the
        // answer.
        if (!StillOurs(deposit) || !CanDepositInto(container)) return;

        var drop = deposit.Drop;
        var item = drop.m_itemData;
        var full = item.m_stack;
        var inventory = container.GetInventory();
        var take = SpaceFor(inventory, item, full);
        if (take <= 0) return;

        var toStore = item.Clone();
        toStore.m_stack = take;
        // On a false return, what is left in toStore counts as not stored. E.g. take 20 with 5
        // left gives 15 added.
        var added = inventory.AddItem(toStore) ? take : take - toStore.m_stack;
        if (added <= 0) return;
        deposit.Stored += added;

        // Taking the whole stack deletes the world object here and now, so it can never also be picked up and
        // duplicated on top of being stored. A partial stack keeps what does not fit on the ground.
        if (added >= full) drop.m_nview.Destroy();
        else drop.SetStack(full - added);

        // The visuals are cosmetic: do them now that the real item is stored, and announce it on arrival.
        var chestName = container.GetHoverName();
        var itemName = deposit.ItemName;
        var icon = deposit.Icon;
        DepositEffect.Spawn(
            deposit.Look, deposit.Position, deposit.Rotation, container,
            () => OnArrive(container, itemName, chestName, added, icon));
    }

    // Logs why a dropped item stayed on the ground.
    private static void Log(string itemName, string reason) =>
        BetterChestsPlugin._log.LogInfo($"Auto deposit: left {itemName} on the ground: {reason}");

    private static void OnArrive(Container container, string itemName, string chestName, int amount, Sprite icon)
    {
        if (container != null && InventoryGui.instance != null)
            InventoryGui.instance.m_moveItemEffects.Create(container.transform.position, Quaternion.identity);
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$betterchests_stored", Localization.instance.Localize(itemName), Localization.instance.Localize(chestName)),
                amount, icon);
    }

    // The chests near the drop: the group (by bounds) of the nearest chest in the direction of the throw,
    // restricted to those the player may actually put the item in, nearest first. Chests that already hold
    // the item come before the rest.
    private static List<Container> GetTargets(Vector3 position, Vector3 throwFrom, Vector3 throwDir, ItemDrop.ItemData item)
    {
        var all = ChestClusters.AllChests();
        // Squared to compare with squared distances: a radius of 4 gives 16.
        var limit = _radius.Value * _radius.Value;
        var anchor = -1;
        var best = float.MaxValue;
        for (var i = 0; i < all.Count; i++)
        {
            // Distance to the chest's bounds, not its centre. It is 0 for a point inside them.
            var distance = all[i].Bounds.SqrDistance(position);
            // Ties keep the chest found first.
            if (distance > limit || distance >= best) continue;
            if (IsThrownTowards(all[i].Bounds.center, throwFrom, throwDir))
            {
                anchor = i;
                best = distance;
            }
        }
        if (anchor < 0) return new List<Container>();

        var cluster = ChestClusters.TakeCluster(all, anchor);
        // Inaccessible chests are dropped only after grouping, so they still link their neighbours
        // into one group.
        cluster.RemoveAll(c => !CanDepositInto(c.Container));
        cluster.Sort((a, b) => a.Bounds.SqrDistance(position).CompareTo(b.Bounds.SqrDistance(position)));
        var withItem = new List<Container>();
        var without = new List<Container>();
        foreach (var chest in cluster)
            (chest.Container.GetInventory().ContainsItemByName(item.m_shared.m_name) ? withItem : without).Add(chest.Container);
        withItem.AddRange(without);
        return withItem;
    }

    // Whether pointing at the chest counts as throwing at it. The horizontal plane is used on both sides, so
    // the angle is how far to the side of the chest you were aiming. A chest straight above or below the
    // thrower always counts.
    private static bool IsThrownTowards(Vector3 target, Vector3 throwFrom, Vector3 throwDir)
    {
        var toChest = target - throwFrom;
        toChest.y = 0f;
        // Under 0.1 m apart horizontally the angle is meaningless, so the chest counts.
        // Vector3.Angle is at most 180, so 180 accepts every direction.
        return toChest.sqrMagnitude < 0.01f || Vector3.Angle(throwDir, toChest) <= _throwAngle.Value;
    }

    /// <summary>
    /// The chest the local player has open is usable even though it is in use. Otherwise both the
    /// local in-use state and the synced flag must show it free.
    /// </summary>
    private static bool CanDepositInto(Container container) =>
        ((InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container) || (!container.IsInUse() && container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 1))
        && ChestClusters.CanAccess(container);

    // How much of the stack can go in: all of it if there is a free slot, otherwise the room left in the
    // matching stacks the container already holds.
    private static int SpaceFor(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0) return 0;
        // A free slot is assumed to hold the whole amount.
        if (inventory.HaveEmptySlot()) return amount;
        // Non-stacking items never merge with the one already in the chest: the chest is full.
        if (item.m_shared.m_maxStackSize <= 1) return 0;
        var space = 0;
        foreach (var stack in inventory.GetAllItems())
            if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality && stack.m_worldLevel == item.m_worldLevel)
                space += Mathf.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack);
        // E.g. stacks of 45 and 30 with a maximum of 50 leave 5 + 20 = 25. With 10 to store, 10 is
        // returned.
        return Mathf.Min(space, amount);
    }

    // Remembers the local player as the dropper when they drop an item from their own inventory.
    internal static void BeforeDrop(Humanoid dropper, Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // Cleared first, so a drop that fails the checks never leaves an old dropper set.
        _dropper = null;
        // The config may not be bound yet when this first runs.
        if (_enabled == null || !_enabled.Value || dropper != Player.m_localPlayer || item == null || amount <= 0 || item.m_shared.m_questItem) return;
        var local = Player.m_localPlayer;
        // No inventory given means the player's own.
        inventory ??= local.GetInventory();
        if (inventory == local.GetInventory() && inventory.ContainsItem(item)) _dropper = local;
    }

    /// <summary>
    /// Cleared after every drop, so an item spawned by anything else is never watched.
    /// </summary>
    internal static void AfterDrop() => _dropper = null;

    internal static void OnItemDropped(ItemDrop dropped)
    {
        if (_dropper != null && dropped != null)
        {
            // Watches the item the game just spawned for the drop until it may be stored.
            PendingDeposit.Watch(dropped, _dropper);
            // Cleared so only the first item spawned during one drop is watched.
            _dropper = null;
        }
    }

    // One dropped item and its chests, asked in turn.
    private sealed class Deposit
    {
        public ItemDrop Drop = null!;
        public Queue<Container> Targets = null!;
        public ItemDrop.ItemData Look = null!;
        public Sprite? Icon;
        public Vector3 Position;
        public Quaternion Rotation;
        public string ItemName = null!;
        /// <summary>
        /// Total stored across every chest asked.
        /// </summary>
        public int Stored;
    }

    private sealed class PendingDeposit : MonoBehaviour
    {
        private ItemDrop _drop = null!;
        private Rigidbody? _body;
        private Vector3 _throwFrom;
        private Vector3 _throwDir;
        private float _depositAt;

        public static void Watch(ItemDrop drop, Player thrower)
        {
            var pending = drop.gameObject.AddComponent<PendingDeposit>();
            pending._drop = drop;
            pending._body = drop.GetComponent<Rigidbody>();
            // Where the player stood at the drop. Moving afterwards does not change which chests
            // count as thrown at.
            pending._throwFrom = thrower.transform.position;
            var facing = thrower.transform.forward;
            facing.y = 0f;
            // Looking straight up or down leaves almost no horizontal facing, so a fixed direction
            // stands in.
            pending._throwDir = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            pending._depositAt = Time.time + _delay.Value;
        }

        private void Update()
        {
            var now = Time.time;
            if (now < _depositAt) return;
            // Waits for the body to settle or be kinematic, but never past MaxSettleTime. With a
            // delay of 3, storing starts 3 to 6 seconds after the drop.
            if (_body != null && !_body.isKinematic && _body.linearVelocity.sqrMagnitude > SettledSpeedSqr && now < _depositAt + MaxSettleTime) return;

            // Removed before depositing, so each drop is tried once only.
            Destroy(this);
            if (_drop != null) TryDeposit(_drop, _throwFrom, _throwDir);
        }
    }
}
