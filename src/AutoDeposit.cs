using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterChests
{
    internal static class AutoDeposit
    {
        /// <summary>
        /// With no solid collider a chest is treated as a 1 m cube standing on its pivot.
        /// </summary>
        private static readonly Vector3 FallbackChestSize = Vector3.one;

        // Every container in the world, so looking for a chest near a dropped item doesn't mean
        // searching the scene. Containers register themselves when they wake up and `Containers`
        // drops any that have been destroyed since.
        private static readonly List<Container> Containers = new List<Container>();

        // Deposits waiting for a container to answer the request to open it, and the containers the
        // player asked to open while such a request was still waiting.
        private static readonly Dictionary<Container, List<Deposit>> Awaiting = new Dictionary<Container, List<Deposit>>();
        private static readonly HashSet<Container> OpenedByPlayer = new HashSet<Container>();

        private const float MaxSettleTime = 3f;
        /// <summary>
        /// Squared so it compares with sqrMagnitude without a square root: 0.5 * 0.5 = 0.25.
        /// </summary>
        private const float SettledSpeedSqr = 0.25f; // 0.5 m/s
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _clusterGap;
        private static ConfigEntry<float> _throwAngle;
        private static ConfigEntry<float> _delay;

        // The player currently dropping items.
        private static Player _dropper;

        private const float RequestTimeout = 5f;

        // A dropped item can land in any of these chests; the first one it actually fits in takes it.
        private sealed class Deposit
        {
            public ItemDrop Drop;
            public Queue<Container> Targets;
            public ItemDrop.ItemData Look; // what the flying item is rendered from
            public Sprite Icon;
            public Vector3 Position;
            public Quaternion Rotation;
            public string ItemName;
            public int Stored;
            public float AskedAt;
        }

        // An answer to a request made for a deposit is handled here instead of opening the panel.
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        private static class Container_RPC_OpenResponse_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, bool granted)
            {
                // Returning false skips the game's own handler, so an answer to a deposit request
                // is consumed here.
                return !OnOpenResponse(__instance, granted);
            }
        }

        // Remembers that the player wants the chest open while a deposit is still waiting for it.
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class Container_Interact_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Container __instance, bool hold)
            {
                // Only a plain press counts as asking to open; hold interactions are ignored.
                if (!hold && Awaiting.ContainsKey(__instance))
                {
                    OpenedByPlayer.Add(__instance); // the player wants it open - go ahead
                }
            }
        }

        // A container's components only exist after it has woken up, so that's when it registers itself.
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class Container_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Container __instance)
            {
                // A container without an inventory is never registered, and Contains keeps a
                // repeated Awake from adding it twice.
                if (__instance.GetInventory() != null && !Containers.Contains(__instance))
                {
                    Containers.Add(__instance);
                }
            }
        }

        // Remembers who is dropping the item, so the drop that results from it can be deposited.
        // Only items the local player drops from their own inventory count.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class Humanoid_DropItem_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount)
            {
                // Cleared first so a dropper left over from an earlier call can't attach to this
                // drop.
                _dropper = null;
                if (_enabled == null || !_enabled.Value || __instance != Player.m_localPlayer ||
                    item == null || amount <= 0 || item.m_shared.m_questItem)
                {
                    return;
                }

                Player local = Player.m_localPlayer;
                if (inventory == null)
                {
                    inventory = local.GetInventory();
                }

                // Only drops from the player's own inventory that still hold the item qualify; any
                // other inventory leaves _dropper null.
                if (ReferenceEquals(inventory, local.GetInventory()) && inventory.ContainsItem(item))
                {
                    _dropper = local;
                }
            }

            /// <summary>
            /// Runs even if DropItem throws, so _dropper never outlives the call that set it.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer()
            {
                _dropper = null;
            }
        }

        // Lets the dropped item settle before deciding whether it landed near a chest, and remembers
        // where it was thrown from and which way the player was facing so it isn't pulled into
        // a chest it was thrown away from.
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        private static class ItemDrop_DropItem_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop __result)
            {
                if (_dropper != null && __result != null)
                {
                    PendingDeposit.Watch(__result, _dropper);
                    // Cleared at once so only the first drop made during this call is watched.
                    _dropper = null;
                }
            }
        }

        // A dropped item only counts as lying somewhere once it has stopped moving. Items are thrown
        // away with velocity, so depositing them the instant they spawn pulled them into the chest
        // right under the player.
        private sealed class PendingDeposit : MonoBehaviour
        {
            private ItemDrop _drop;
            private Rigidbody _body;
            private Vector3 _throwFrom;
            private Vector3 _throwDir;
            private float _depositAt;

            public static void Watch(ItemDrop drop, Player thrower)
            {
                PendingDeposit pending = drop.gameObject.AddComponent<PendingDeposit>();
                pending._drop = drop;
                pending._body = drop.GetComponent<Rigidbody>();
                pending._throwFrom = thrower.transform.position;
                Vector3 forward = thrower.transform.forward;
                forward.y = 0f;
                // Facing straight up or down leaves almost no horizontal direction, so world
                // forward is used instead of normalizing a near-zero vector.
                pending._throwDir = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
                // The delay is read at drop time; changing it later doesn't affect items already
                // lying down.
                pending._depositAt = Time.time + _delay.Value;
            }

            private void Update()
            {
                float now = Time.time;
                if (now < _depositAt)
                {
                    return;
                }

                // Thrown items arc through the air and slide along the ground, so they're checked
                // once they come to rest, or after MaxSettleTime at the latest.
                if (_body != null && !_body.isKinematic && _body.linearVelocity.sqrMagnitude > SettledSpeedSqr &&
                    now < _depositAt + MaxSettleTime)
                {
                    return;
                }

                // Removed before depositing so the check runs once, even if TryDeposit destroys
                // the drop.
                Destroy(this);
                if (_drop != null)
                {
                    TryDeposit(_drop, _throwFrom, _throwDir);
                }
            }
        }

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

        // Marks a setting as admin-only, so the server's value applies to every client.
        private static ConfigurationManagerAttributes Synced() =>
            new ConfigurationManagerAttributes { IsAdminOnly = true };

        private static void TryDeposit(ItemDrop drop, Vector3 throwFrom, Vector3 throwDir)
        {
            ZNetView nview = drop.m_nview;
            if (!_enabled.Value || Player.m_localPlayer == null || nview == null || !nview.IsValid())
            {
                return;
            }

            ItemDrop.ItemData item = drop.m_itemData;
            string itemName = item.m_shared.m_name;

            // Only the owner of the drop's network object may change or destroy it.
            if (!nview.IsOwner())
            {
                Log(itemName, "another player now owns it");
                return;
            }

            if (item.m_stack <= 0)
            {
                return; // already stored by an earlier attempt
            }

            List<Container> targets = GetTargets(drop.transform.position, throwFrom, throwDir, item);
            if (targets.Count == 0)
            {
                Log(itemName, "no usable chest within range in the direction it was thrown");
                return;
            }

            // The clone, icon and pose are captured now, because the drop may be destroyed or
            // shrunk before the flying item is shown.
            Next(new Deposit
            {
                Drop = drop,
                Targets = new Queue<Container>(targets),
                Look = item.Clone(),
                Icon = item.GetIcon(),
                Position = drop.transform.position,
                Rotation = drop.transform.rotation,
                ItemName = itemName
            });
        }

        // Tries the chests that could hold it, nearest first, until one takes it.
        private static void Next(Deposit deposit)
        {
            if (!StillOurs(deposit))
            {
                return;
            }

            while (deposit.Targets.Count > 0)
            {
                Container container = deposit.Targets.Dequeue();
                if (container == null || !container.m_nview.IsValid())
                {
                    continue;
                }

                if (CanDepositInto(container) && SpaceFor(container.GetInventory(), deposit.Drop.m_itemData, deposit.Drop.m_itemData.m_stack) > 0)
                {
                    // Cleared first so a request that never got an answer can't absorb this
                    // deposit.
                    ForgetStaleRequests();
                    deposit.AskedAt = Time.time;
                    if (Awaiting.TryGetValue(container, out List<Deposit> waiting))
                    {
                        // Only one open request per chest is ever sent; later deposits share its
                        // answer.
                        waiting.Add(deposit); // already asked for one deposit - this one goes along with it
                    }
                    else
                    {
                        Awaiting[container] = new List<Deposit> { deposit };
                        container.m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
                    }
                    return; // the server's answer comes back through Container.RPC_OpenResponse
                }
            }

            if (deposit.Stored <= 0)
            {
                Log(deposit.ItemName, "the chests near it are full or in use");
            }
        }

        // Handles the answer to a request made for deposits. The panel only opens when the player
        // also asked to open the chest in the meantime.
        private static bool OnOpenResponse(Container container, bool granted)
        {
            if (!Awaiting.TryGetValue(container, out List<Deposit> deposits))
            {
                return false;
            }

            // Removed before the loop, because Next may send a fresh request that must not land in
            // this answered list.
            Awaiting.Remove(container);
            foreach (Deposit deposit in deposits)
            {
                // Whether or not anything was stored, Next moves on: a leftover stack tries the
                // next chest, and a fully stored drop stops at StillOurs.
                if (granted && container.m_nview.IsValid() && container.IsOwner())
                {
                    DepositInto(container, deposit);
                }
                Next(deposit);
            }
            // True skips the game's handler; only when the player also asked to open the chest
            // does the panel open as usual.
            return !OpenedByPlayer.Remove(container);
        }

        // A request the chest never answers would keep it waiting for later drops. After
        // RequestTimeout the waiting deposits move on to their next chest.
        private static void ForgetStaleRequests()
        {
            List<Container> forgotten = null;
            foreach (KeyValuePair<Container, List<Deposit>> entry in Awaiting)
            {
                // A destroyed container compares equal to null. A list counts as stale only when
                // every deposit in it has waited longer than RequestTimeout, so one recent deposit
                // keeps it.
                if (entry.Key == null || entry.Value.TrueForAll(d => Time.time - d.AskedAt > RequestTimeout))
                {
                    (forgotten ??= new List<Container>()).Add(entry.Key);
                }
            }

            if (forgotten == null)
            {
                return;
            }

            // Collected first because Next can add to Awaiting, which can't change while it is
            // being enumerated. Next also forgets stale requests, so a later one may be gone.
            foreach (Container container in forgotten)
            {
                if (!Awaiting.TryGetValue(container, out List<Deposit> deposits))
                {
                    continue;
                }
                Awaiting.Remove(container);
                OpenedByPlayer.Remove(container);
                foreach (Deposit deposit in deposits)
                {
                    Next(deposit);
                }
            }
        }

        private static bool StillOurs(Deposit deposit)
        {
            ItemDrop drop = deposit.Drop;
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData.m_stack <= 0)
            {
                return false; // someone else already picked it up
            }

            if (!drop.m_nview.IsOwner())
            {
                Log(deposit.ItemName, "another player now owns it");
                return false;
            }

            return true;
        }

        private static void DepositInto(Container container, Deposit deposit)
        {
            if (!StillOurs(deposit) || !CanDepositInto(container))
            {
                return; // chest closed or a lock was added since it was asked about
            }

            ItemDrop drop = deposit.Drop;
            ItemDrop.ItemData item = drop.m_itemData;
            int amount = item.m_stack;
            Inventory inventory = container.GetInventory();

            int space = SpaceFor(inventory, item, amount);
            if (space <= 0)
            {
                return;
            }

            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = space;
            // When AddItem reports false, the stack left on the copy is what didn't fit: space 20
            // with 5 left counts 15 added.
            int added = inventory.AddItem(moved) ? space : space - moved.m_stack;
            if (added <= 0)
            {
                return;
            }

            deposit.Stored += added;
            // The whole stack went in, so the drop goes; otherwise it keeps only what didn't fit.
            if (added >= amount)
            {
                drop.m_nview.Destroy();
            }
            else
            {
                drop.SetStack(amount - added);
            }

            // Shows the item flying into the chest, then reports what was stored.
            string chestName = container.GetHoverName();
            string itemName = deposit.ItemName;
            Sprite icon = deposit.Icon;
            DepositEffect.Spawn(deposit.Look, deposit.Position, deposit.Rotation, container,
                () => OnArrive(container, itemName, chestName, added, icon));
        }

        private static void Log(string itemName, string reason)
        {
            BetterChestsPlugin._log.LogInfo($"Auto deposit: left {itemName} on the ground: {reason}");
        }

        private static void OnArrive(Container container, string itemName, string chestName, int amount, Sprite icon)
        {
            if (container != null && InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(container.transform.position, Quaternion.identity);
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$betterchests_stored", Localization.instance.Localize(itemName), Localization.instance.Localize(chestName)),
                    amount, icon);
            }
        }

        private static List<Container> GetTargets(Vector3 position, Vector3 throwFrom, Vector3 throwDir, ItemDrop.ItemData item)
        {
            // Destroyed containers compare equal to null and are dropped here.
            Containers.RemoveAll(c => c == null);

            // Where each chest actually is, so a chest counts as being near when the item lands
            // next to it and not only when it lands on its pivot.
            List<Chest> chests = new List<Chest>();
            foreach (Container container in Containers)
            {
                if (IsChest(container))
                {
                    chests.Add(new Chest(container, BoundsOf(container)));
                }
            }

            // Compared squared; SqrDistance is 0 for a point inside the bounds, so an item landing
            // on a chest always counts as in range.
            float radiusSqr = _radius.Value * _radius.Value;
            int near = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < chests.Count; i++)
            {
                float distanceSqr = chests[i].Bounds.SqrDistance(position);
                if (distanceSqr <= radiusSqr && distanceSqr < nearest && IsThrownTowards(chests[i].Bounds.center, throwFrom, throwDir))
                {
                    near = i;
                    nearest = distanceSqr;
                }
            }

            if (near < 0)
            {
                return new List<Container>();
            }

            // Grow the group from the nearest chest to every chest at most the gap away from a chest
            // already in it.
            List<Chest> group = new List<Chest> { chests[near] };
            // Taken out so growing the group can't add the nearest chest again.
            chests.RemoveAt(near);
            float gap = _clusterGap.Value;
            // The group grows while it is walked, so chests added later are expanded too. Expand
            // adds to the size, so each side grows by the gap: gap 1 turns a 1 m box into 3 m,
            // reaching chests up to 1 m away edge to edge. The inner loop runs backwards so
            // RemoveAt skips nothing.
            for (int g = 0; g < group.Count; g++)
            {
                Bounds grown = group[g].Bounds;
                grown.Expand(gap * 2f);
                for (int i = chests.Count - 1; i >= 0; i--)
                {
                    if (grown.Intersects(chests[i].Bounds))
                    {
                        group.Add(chests[i]);
                        chests.RemoveAt(i);
                    }
                }
            }

            // Filtered only after grouping, so a chest that can't take the item still links its
            // neighbours into the group.
            group.RemoveAll(c => !CanDepositInto(c.Container));
            group.Sort((a, b) =>
            {
                float da = a.Bounds.SqrDistance(position), db = b.Bounds.SqrDistance(position);
                return da.CompareTo(db);
            });

            // Chests that already hold the item come first, so it joins what is stored there.
            List<Container> withItem = new List<Container>();
            List<Container> rest = new List<Container>();
            foreach (Chest chest in group)
            {
                (chest.Container.GetInventory().ContainsItemByName(item.m_shared.m_name) ? withItem : rest).Add(chest.Container);
            }
            withItem.AddRange(rest);
            return withItem;
        }

        // Only chests roughly in the direction the player was facing count. A chest right at the
        // throwing position counts either way.
        private static bool IsThrownTowards(Vector3 target, Vector3 throwFrom, Vector3 throwDir)
        {
            Vector3 toward = target - throwFrom;
            toward.y = 0f;
            // 0.01 is 0.1 m squared: a chest centre that close to where the player stood counts
            // whatever way they faced.
            return toward.sqrMagnitude < 0.01f || Vector3.Angle(throwDir, toward) <= _throwAngle.Value;
        }

        private static Bounds BoundsOf(Container container)
        {
            bool found = false;
            Bounds bounds = default;

            // Everything solid the chest is made of.
            foreach (Collider collider in container.GetComponentsInChildren<Collider>())
            {
                // Disabled colliders and triggers are left out so only solid parts size the chest.
                if (collider.enabled && !collider.isTrigger)
                {
                    if (found)
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                    else
                    {
                        bounds = collider.bounds;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                // Centred half its height above the pivot, so the box stands on the ground at the
                // pivot.
                return new Bounds(container.transform.position + Vector3.up * (FallbackChestSize.y / 2f), FallbackChestSize);
            }

            return bounds;
        }

        private static bool IsChest(Container container)
        {
            // Only valid, built pieces count; containers with m_wagon or m_autoDestroyEmpty set
            // and tombstones never receive deposits.
            if (container.GetInventory() == null || container.m_wagon != null || container.m_autoDestroyEmpty ||
                container.GetComponent<TombStone>() != null || container.GetComponent<Piece>() == null)
            {
                return false;
            }
            ZNetView nview = container.m_nview;
            return nview != null && nview.IsValid();
        }

        private static bool CanDepositInto(Container container)
        {
            // True when the chest is the one open in this player's own panel, or when it isn't in
            // use here and its shared in-use flag isn't 1.
            bool free = (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container) ||
                         (!container.IsInUse() && container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1);
            bool hasAccess = container.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID());
            // A chest marked m_checkGuardStone refuses deposits inside a protected area the player
            // can't access.
            bool guarded = container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
            return free && hasAccess && !guarded;
        }

        private static int SpaceFor(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            if (amount <= 0)
            {
                return 0;
            }

            // Any empty slot means the whole amount fits, whatever its stack size.
            if (inventory.HaveEmptySlot())
            {
                return amount; // a stack fits whole in an empty slot
            }

            if (item.m_shared.m_maxStackSize <= 1)
            {
                return 0; // items that don't stack need an empty slot
            }

            int space = 0;
            foreach (ItemDrop.ItemData existing in inventory.GetAllItems())
            {
                if (existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality &&
                    existing.m_worldLevel == item.m_worldLevel)
                {
                    // Free room in matching stacks of the same name, quality and world level adds
                    // up: max 50 with stacks of 30 and 45 gives 20 + 5 = 25, then capped at the
                    // amount.
                    space += Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
                }
            }

            return Mathf.Min(space, amount);
        }

        private readonly struct Chest
        {
            public Chest(Container container, Bounds bounds) { Container = container; Bounds = bounds; }
            public Container Container { get; }
            public Bounds Bounds { get; }
        }
    }
}
