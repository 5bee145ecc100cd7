// Stand-in for the game's own classes, as the plug-in names them: synced object data (ZDO, ZNetView,
// ZPackage) on one machine with no network, items, chests, the local player, the UI state that the
// host sets, the item databases and the smelter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO {
    readonly Dictionary<string, object> values = new Dictionary<string, object>();

    T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object v) ? (T)v : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;
}

public class ZNetView : MonoBehaviour {
    readonly ZDO zdo = new ZDO();
    readonly Dictionary<string, Action<object[]>> rpcs = new Dictionary<string, Action<object[]>>();

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;

    // With one machine and no network, this machine owns every object already.
    public void ClaimOwnership() { }

    public void Register(string name, Action<object[]> handler) => rpcs[name] = handler;

    /// <summary>
    /// Runs the handler at once on this machine and ignores unknown names, whereas the game routes
    /// the call over the network to the object's owner.
    /// </summary>
    public void InvokeRPC(string name, params object[] parameters) {
        if (rpcs.TryGetValue(name, out Action<object[]> handler)) handler(parameters);
    }
}

public class ZPackage {
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;

    public ZPackage() {
        writer = new BinaryWriter(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    public string GetBase64() {
        writer.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class ItemData {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }
}

public class Inventory {
    readonly int slots;
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public Inventory(int slots) {
        this.slots = slots;
    }

    public List<ItemDrop.ItemData> GetAllItems() => items;

    IEnumerable<ItemDrop.ItemData> StacksOf(ItemDrop.ItemData item) => items.Where(i => i.m_shared.m_name == item.m_shared.m_name);

    // True only where that many fit: the room left in its stacks plus the empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {
        if (stack < 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        return (slots - items.Count) * max + StacksOf(item).Sum(i => max - i.m_stack) >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item) {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in StacksOf(item)) {
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0) {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            items.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) {
        if (--item.m_stack <= 0) items.Remove(item);
    }

    public void Save(ZPackage pkg) {
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData i in items) {
            pkg.Write(i.m_shared.m_name);
            pkg.Write(i.m_stack);
        }
    }
}

public class Container : MonoBehaviour {
    public Inventory m_inventory = new Inventory(8);
    public bool m_inUse;

    public bool IsInUse() => m_inUse;
    public Inventory GetInventory() => m_inventory;
}

public class MessageHud {
    public enum MessageType { TopLeft, Center }
}

public class Player : MonoBehaviour {
    public static Player m_localPlayer;
    public GameObject m_hovering;
    // What the HUD has shown, oldest first.
    public readonly List<string> m_messages = new List<string>();

    void Awake() {
        m_localPlayer = this;
    }

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>
    /// Records and prints the text and ignores amount and icon, whereas the game shows it on the
    /// player's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null) {
        string text = $"[{type}] {msg}";
        m_messages.Add(text);
        Console.WriteLine(text);
    }
}

public class TextInput {
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Minimap {
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class InventoryGui {
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class ObjectDB {
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g.name == name);
}

public class ZNetScene {
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(g => g.name == name);
}

public class Smelter : MonoBehaviour {
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    readonly Queue<string> queue = new Queue<string>();
    ZNetView nview;
    float timer;

    void Awake() {
        nview = GetComponent<ZNetView>();
        nview.Register("RPC_AddFuel", p => nview.GetZDO().Set("fuel", nview.GetZDO().GetFloat("fuel") + 1f));
        nview.Register("RPC_AddOre", p => {
            queue.Enqueue((string)p[0]);
            nview.GetZDO().Set("queued", queue.Count);
        });
    }

    // The hover texts and Spawn are kept out of their callers, so that a patch reaches every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => $"{name}\n[E] Ore";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() => $"{name}\n[E] Fuel";

    /// <summary>
    /// Smelts one ore per whole second and spends one fuel only when there is a fuel item, a fixed
    /// pace unlike the game's per-product time and fuel. Queued ore lives in memory, so setting
    /// queued in the ZDO changes only the count readers see, not what gets smelted.
    /// </summary>
    void Update() {
        timer += Time.deltaTime;
        if (timer < 1f) return;
        timer = 0f;
        ZDO zdo = nview.GetZDO();
        float fuel = zdo.GetFloat("fuel");
        if (queue.Count == 0 || (m_fuelItem != null && fuel < 1f)) return;
        if (m_fuelItem != null) zdo.Set("fuel", fuel - 1f);
        string ore = queue.Dequeue();
        zdo.Set("queued", queue.Count);
        Spawn(ore, 1);
    }

    // Drops the product of that ore on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Spawn(string ore, int stack) {
        ItemDrop product = m_conversion.FirstOrDefault(c => c.m_from.name == ore)?.m_to;
        if (product == null) return;
        ItemDrop drop = new GameObject(product.name).AddComponent<ItemDrop>();
        drop.transform.position = transform.position;
        drop.m_itemData = product.m_itemData.Clone();
        drop.m_itemData.m_stack = stack;
        drop.m_itemData.m_dropPrefab = product.gameObject;
    }
}
