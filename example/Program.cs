// The start: does the host's part (the game builds a small world, the loader loads the plug-in, the
// engine runs frames) and prints what the plug-in did.
using System;
using System.Linq;
using Dorvovik_Core;
using UnityEngine;
using ValteVia;

// Builds the host's world: item prefabs, smelters and chests.
public static class Dunya {
    /// <summary>
    /// Templates set by Kur: conversions and chest stacks are cloned from them, and Say matches by
    /// their shared data, so Kur must run before Firin, Sandik or Say.
    /// </summary>
    public static ItemDrop Odun, Komur, BakirCevheri, Bakir;

    // New item databases with four items, and the local player.
    public static void Kur() {
        // Replaced on every call, so a later Kur, as each test makes, keeps no item from an
        // earlier world.
        ObjectDB.instance = new ObjectDB();
        ZNetScene.instance = new ZNetScene();
        Odun = Esya("Wood", "$item_wood");
        Komur = Esya("Coal", "$item_coal");
        BakirCevheri = Esya("CopperOre", "$item_copperore");
        Bakir = Esya("Copper", "$item_copper");
        // AddComponent runs Awake, which makes this Player.m_localPlayer, whose hovered object and
        // message list the plug-in uses.
        new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>
    /// ad is the prefab name that lookups and conversions match; ortakAd is the shared display
    /// name; stacks hold up to 50.
    /// </summary>
    static ItemDrop Esya(string ad, string ortakAd) {
        GameObject prefab = GameObject.Prefab(ad);
        ItemDrop esya = prefab.AddComponent<ItemDrop>();
        esya.m_itemData.m_shared.m_name = ortakAd;
        esya.m_itemData.m_shared.m_maxStackSize = 50;
        ObjectDB.instance.m_items.Add(prefab);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return esya;
    }

    public static Smelter Firin(string ad, float x, ItemDrop yakit, ItemDrop cevher, ItemDrop urun) {
        GameObject go = new GameObject(ad);
        go.transform.position = new Vector3(x, 0f, 0f);
        // Added first because Smelter.Awake, run by AddComponent, takes it to register its RPCs; a
        // null yakit gives a smelter that never needs fuel.
        go.AddComponent<ZNetView>();
        Smelter firin = go.AddComponent<Smelter>();
        firin.m_fuelItem = yakit;
        firin.m_conversion.Add(new Smelter.ItemConversion { m_from = cevher, m_to = urun });
        return firin;
    }

    public static Container Sandik(float x, int no, params (ItemDrop esya, int adet)[] icerik) {
        GameObject go = new GameObject("Sandik #" + no);
        go.transform.position = new Vector3(x, 0f, 0f);
        // The number is the chest's tag; each pair is added as one clone through AddItem, so
        // (Odun, 52) becomes stacks of 50 and 2.
        go.AddComponent<ZNetView>().GetZDO().Set("Dorvovik_SandikNo", no);
        Container sandik = go.AddComponent<Container>();
        foreach (var (esya, adet) in icerik) {
            ItemDrop.ItemData yigin = esya.m_itemData.Clone();
            yigin.m_stack = adet;
            yigin.m_dropPrefab = esya.gameObject;
            sandik.GetInventory().AddItem(yigin);
        }
        return sandik;
    }

    public static int Say(Container sandik, ItemDrop esya) {
        // Matches by shared-data reference, which Clone copies, so every stack cloned from this
        // prefab counts.
        return sandik.GetInventory().GetAllItems().Where(i => i.m_shared == esya.m_itemData.m_shared).Sum(i => i.m_stack);
    }
}

public static class Program {
    public static void Main() {
        Dunya.Kur();
        Smelter firin = Dunya.Firin("smelter", 0f, Dunya.Komur, Dunya.BakirCevheri, Dunya.Bakir);
        // A kiln needing no fuel, turning wood into coal, 20 units away; the chests at 5, 6 and 10
        // hold fuel, ore and nothing.
        Dunya.Firin("charcoal_kiln", 20f, null, Dunya.Odun, Dunya.Komur);
        Dunya.Sandik(5f, 1, (Dunya.Odun, 52), (Dunya.Komur, 3));
        Dunya.Sandik(6f, 2, (Dunya.BakirCevheri, 3));
        Dunya.Sandik(10f, 3);

        // The loader's part: a new game object for the plug-in, whose Awake runs as it is added.
        new GameObject("BepInEx").AddComponent<AutoSmeltersPlugin>();
        Console.WriteLine("Settings in the core's menu:");
        foreach (Ayar a in CorePlugin.Ayarlar) Console.WriteLine($"  {a.Grup} / {a.Ad}" + (a.Max > 0 ? $" ({a.Min} - {a.Max})" : ""));
        Console.WriteLine("Hover: " + firin.OnHoverAddOre());

        Console.WriteLine("Five seconds of frames:");
        for (int i = 0; i < 5; i++) Engine.RunFrame(1f);

        Console.WriteLine("Key O on the smelter:");
        // Key O acts on the hovered object, so the smelter is hovered before the frame that
        // presses it.
        Player.m_localPlayer.m_hovering = firin.gameObject;
        Engine.RunFrame(0.1f, KeyCode.O);
        Console.WriteLine("Hover: " + firin.OnHoverAddFuel());
        for (int i = 0; i < 3; i++) Engine.RunFrame(1f);

        foreach (Container sandik in UnityEngine.Object.FindObjectsOfType<Container>()) {
            var icerik = sandik.GetInventory().GetAllItems().Select(e => $"{e.m_stack} {e.m_shared.m_name}");
            Console.WriteLine($"{sandik.name}: {string.Join(", ", icerik)}");
        }
    }
}
