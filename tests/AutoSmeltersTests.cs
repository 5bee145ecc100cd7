using System;
using System.Linq;
using System.Reflection;
using Dorvovik_Core;
using HarmonyLib;
using UnityEngine;
using ValteVia;
using Xunit;
using static ValteVia.AutoSmeltersPlugin;

// The world and the settings are shared statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoSmeltersTests : IDisposable {
    // Loaded once for the whole run, as the loader loads it once a game.
    static readonly AutoSmeltersPlugin Eklenti;

    static AutoSmeltersTests() {
        Eklenti = new GameObject("BepInEx").AddComponent<AutoSmeltersPlugin>();
    }

    /// <summary>
    /// Read as each test object is built, before the constructor body, so Dispose restores exactly
    /// what the test started with; the first test shows these are the defaults.
    /// </summary>
    readonly (bool, bool, KeyCode, float, int, int, int) oncekiAyarlar =
        (ModAktif.Value, BildirimGoster.Value, AcKapatTusu.Value, FirinMenzili.Value, KomurStokLimiti.Value, KulceStokLimiti.Value, MinimumOdunKorumasi.Value);

    // Each test builds its own world around the plug-in's object.
    public AutoSmeltersTests() {
        // The plug-in's object is kept because the static constructor creates it only once per
        // run.
        Engine.Objects.RemoveAll(g => g != Eklenti.gameObject);
        CorePlugin.PencereAcik = TextInput.m_visible = Minimap.m_open = InventoryGui.m_visible = false;
        Dunya.Kur();
        // A tick with nothing to do sets the plug-in's second timer back to zero.
        Engine.RunFrame(1f);
    }

    public void Dispose() {
        (ModAktif.Value, BildirimGoster.Value, AcKapatTusu.Value, FirinMenzili.Value, KomurStokLimiti.Value, KulceStokLimiti.Value, MinimumOdunKorumasi.Value) = oncekiAyarlar;
    }

    static Smelter Firin(float x = 0f) => Dunya.Firin("smelter", x, Dunya.Komur, Dunya.BakirCevheri, Dunya.Bakir);
    static Smelter Ocak(float x = 0f) => Dunya.Firin("charcoal_kiln", x, null, Dunya.Odun, Dunya.Komur);
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    static System.Collections.Generic.List<string> Mesajlar => Player.m_localPlayer.m_messages;
    static int Yerde() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Sum(d => d.m_itemData.m_stack);

    // The game's own call when a smelter finishes: Spawn(ore, stack).
    static void Erit(Smelter firin, string cevher, int adet = 1) {
        // Spawn is private, so reflection calls it; the call still enters the method itself and
        // therefore any patch on it.
        typeof(Smelter).GetMethod("Spawn", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(firin, new object[] { cevher, adet });
    }

    [Fact]
    public void YuklemeAyarlariBaglarKaydederVeYamalariUygular() {
        Assert.Equal(new object[] { ModAktif, BildirimGoster, AcKapatTusu, FirinMenzili, KomurStokLimiti, KulceStokLimiti, MinimumOdunKorumasi },
            CorePlugin.Ayarlar.Select(a => a.Girdi));
        Assert.Equal(new[] { "0-0", "0-0", "0-0", "10-75", "50-3000", "50-3000", "0-1000" }, CorePlugin.Ayarlar.Select(a => $"{a.Min}-{a.Max}"));
        Assert.Equal((true, true, KeyCode.O, 50f, 1000, 1000, 50), oncekiAyarlar);
        Assert.Equal(new[] { "OnHoverAddFuel", "OnHoverAddOre", "Spawn" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void EtiketlerOtomasyonDurumunuGosterir() {
        Smelter firin = Firin();
        Assert.EndsWith("\nOtomasyon: [<color=green>ACIK</color>] ([<color=orange>O</color>] Degistir)", firin.OnHoverAddOre());
        Assert.Contains("[<color=green>ACIK</color>]", firin.OnHoverAddFuel());
        Zdo(firin).Set("Dorvovik_FirinOto", false);
        Assert.Contains("[<color=red>KAPALI</color>]", firin.OnHoverAddOre());
        Assert.Contains("[<color=red>KAPALI</color>]", firin.OnHoverAddFuel());
        ModAktif.Value = false;
        Assert.Equal("smelter\n[E] Fuel", firin.OnHoverAddFuel());
    }

    [Fact]
    public void TusBakilanFiriniAcipKapatir() {
        Smelter firin = Firin();
        Player.m_localPlayer.m_hovering = firin.gameObject;
        Engine.RunFrame(0.1f, KeyCode.O);
        // Reading with the opposite default proves the flag was written and is not merely absent:
        // the first press stores false, the second true.
        Assert.False(Zdo(firin).GetBool("Dorvovik_FirinOto", true));
        Assert.Equal("[Center] Firin Otomasyonu: KAPALI", Mesajlar.Last());
        Engine.RunFrame(0.1f, KeyCode.O);
        Assert.True(Zdo(firin).GetBool("Dorvovik_FirinOto", false));
        Assert.Equal("[Center] Firin Otomasyonu: ACIK", Mesajlar.Last());
    }

    [Fact]
    public void TusPencereAcikkenYokSayilir() {
        Smelter firin = Firin();
        Player.m_localPlayer.m_hovering = firin.gameObject;
        // Each window is opened alone and closed before the next, so each of the four must block
        // the key by itself.
        foreach (Action ac in new Action[] { () => CorePlugin.PencereAcik = true, () => TextInput.m_visible = true, () => Minimap.m_open = true, () => InventoryGui.m_visible = true }) {
            ac();
            Engine.RunFrame(0.1f, KeyCode.O);
            CorePlugin.PencereAcik = TextInput.m_visible = Minimap.m_open = InventoryGui.m_visible = false;
        }
        Assert.True(Zdo(firin).GetBool("Dorvovik_FirinOto", true));
        Assert.Empty(Mesajlar);
    }

    [Fact]
    public void YakitSandiktanFirinaGecer() {
        Smelter firin = Firin();
        Container sandik = Dunya.Sandik(5f, 1, (Dunya.Komur, 5));
        // One tick moves one coal: the chest goes from 5 to 4 and the smelter's fuel from 0 to 1.
        Engine.RunFrame(1f);
        Assert.Equal(4, Dunya.Say(sandik, Dunya.Komur));
        Assert.Equal(1f, Zdo(firin).GetFloat("fuel"));
    }

    [Fact]
    public void CevherSandiktanKuyrugaGirerBirTurdaBirTane() {
        Smelter firin = Firin();
        firin.m_conversion.Add(new Smelter.ItemConversion { m_from = Dunya.Odun, m_to = Dunya.Bakir });
        // Wood is now an ore for this smelter too, yet only one copper ore leaves in the tick and
        // the 5 wood stay; the message names chest #2 and its 3-metre distance.
        Container sandik = Dunya.Sandik(3f, 2, (Dunya.BakirCevheri, 2), (Dunya.Odun, 5));
        Engine.RunFrame(1f);
        Assert.Equal(1, Dunya.Say(sandik, Dunya.BakirCevheri));
        Assert.Equal(5, Dunya.Say(sandik, Dunya.Odun));
        Assert.Equal(1, Zdo(firin).GetInt("queued"));
        Assert.Equal("[TopLeft] Otomasyon: -1 CopperOre (Sandik #2, 3m)", Mesajlar.Single());
    }

    [Fact]
    public void CiktiSandigaKonur() {
        Firin();
        Container sandik = Dunya.Sandik(3f, 0, (Dunya.Komur, 1), (Dunya.BakirCevheri, 1));
        Engine.RunFrame(1f);
        Assert.Equal(1, Dunya.Say(sandik, Dunya.Bakir));
        ZPackage pkg = new ZPackage();
        sandik.GetInventory().Save(pkg);
        // The chest's inventory must also be saved into its ZDO under items, matching a fresh Save
        // of the same inventory.
        Assert.Equal(pkg.GetBase64(), Zdo(sandik).GetString("items"));
        Assert.Equal(0, Yerde());
        Assert.Equal("[TopLeft] Otomasyon: +1 Copper -> Sandik #0 (3m)", Mesajlar.Last());
    }

    [Fact]
    public void CekmeKategoriSandiginiSecerKullanilaniVeMenzilDisiniAtlar() {
        Smelter firin = Firin();
        Container etiketsiz = Dunya.Sandik(2f, 0, (Dunya.BakirCevheri, 5));
        Container kullanilan = Dunya.Sandik(4f, 2, (Dunya.BakirCevheri, 5));
        Container kategoriUzak = Dunya.Sandik(12f, 2, (Dunya.BakirCevheri, 5));
        Container kategori = Dunya.Sandik(9f, 2, (Dunya.BakirCevheri, 5));
        Container menzilDisi = Dunya.Sandik(60f, 2, (Dunya.BakirCevheri, 5));
        kullanilan.m_inUse = true;
        Engine.RunFrame(1f);
        // Only the tag-2 chest at 9m gives an ore; the untagged one, the one in use, the farther
        // tag-2 one and the one beyond the 50-metre default keep 5. With three gone, queued stays
        // 1 because the fuel-less smelter cannot smelt.
        Assert.Equal(new[] { 5, 5, 4, 5, 5 }, new[] { etiketsiz, kullanilan, kategori, kategoriUzak, menzilDisi }.Select(s => Dunya.Say(s, Dunya.BakirCevheri)));
        foreach (Container s in new[] { etiketsiz, kategori, kategoriUzak }) UnityEngine.Object.Destroy(s.gameObject);
        Engine.RunFrame(1f);
        Assert.Equal(1, Zdo(firin).GetInt("queued"));
    }

    [Fact]
    public void CiktiKategoriUcEtiketsizDigerSirasiylaEnYakinaGider() {
        Smelter firin = Firin();
        Container uzak = Dunya.Sandik(60f, 4), etiketsizUzak = Dunya.Sandik(8f, 0);
        Container[] sira = { Dunya.Sandik(12f, 4), Dunya.Sandik(9f, 3), Dunya.Sandik(6f, 0), etiketsizUzak, Dunya.Sandik(2f, 7) };
        // Each copper is expected in the first chest left of this order: tag 4 at 12m, tag 3 at
        // 9m, untagged at 6m then 8m, tag 7 at 2m; the tag-4 chest at 60m is out of range, so the
        // last copper drops.
        foreach (Container s in sira) {
            Erit(firin, "CopperOre");
            Assert.Equal(1, Dunya.Say(s, Dunya.Bakir));
            UnityEngine.Object.Destroy(s.gameObject);
        }
        Erit(firin, "CopperOre");
        Assert.Equal(0, Dunya.Say(uzak, Dunya.Bakir));
        Assert.Equal(1, Yerde());
    }

    [Fact]
    public void StokLimitleriOdunKorumasiVeDoluFirinCekmeyiDurdurur() {
        Ocak();
        Container odunluk = Dunya.Sandik(3f, 0, (Dunya.Odun, 51), (Dunya.Komur, 50));
        // The groups stand 200 metres apart, beyond the 50-metre range, so each smelter sees only
        // its own chest.
        Firin(200f);
        Container cevherlik = Dunya.Sandik(203f, 0, (Dunya.BakirCevheri, 5), (Dunya.Bakir, 50));
        Smelter dolu = Firin(400f);
        Zdo(dolu).Set("queued", dolu.m_maxOre);
        Zdo(dolu).Set("fuel", dolu.m_maxFuel - 0.5f);
        Container doluSandik = Dunya.Sandik(403f, 0, (Dunya.BakirCevheri, 5), (Dunya.Komur, 5));
        KulceStokLimiti.Value = 50;
        // With the ingot limit at 50, the 50 copper stops ore; the kiln takes 1 of 51 wood, down
        // to the protected 50; the full smelter takes nothing, with 10 queued and 19.5 fuel
        // leaving no room for a whole one.
        Engine.RunFrame(1f);
        Assert.Equal(50, Dunya.Say(odunluk, Dunya.Odun));
        Assert.Equal(5, Dunya.Say(cevherlik, Dunya.BakirCevheri));
        Assert.Equal(new[] { 5, 5 }, new[] { Dunya.BakirCevheri, Dunya.Komur }.Select(e => Dunya.Say(doluSandik, e)));
        KulceStokLimiti.Value = 51;
        // A limit of 51 lets one ore go, while the wood stays held at 50.
        Engine.RunFrame(1f);
        Assert.Equal(50, Dunya.Say(odunluk, Dunya.Odun));
        Assert.Equal(4, Dunya.Say(cevherlik, Dunya.BakirCevheri));
        MinimumOdunKorumasi.Value = 0;
        // With protection off, a coal limit equal to the coal already stored is enough to stop the
        // kiln.
        KomurStokLimiti.Value = Dunya.Say(odunluk, Dunya.Komur);
        Engine.RunFrame(1f);
        Assert.Equal(50, Dunya.Say(odunluk, Dunya.Odun));
    }

    [Fact]
    public void CiktiSandikAlamazsaYereDuserVeBolunmez() {
        Smelter firin = Firin();
        // Seven stacks of wood and one of 47 copper fill all 8 slots, leaving room for only 3
        // copper, so 5 go whole to the wider chest and later whole to the ground instead of being
        // split.
        Container dar = Dunya.Sandik(3f, 0, (Dunya.Odun, 350), (Dunya.Bakir, 47));
        Container genis = Dunya.Sandik(6f, 0);
        Erit(firin, "CopperOre", 5);
        Assert.Equal(5, Dunya.Say(genis, Dunya.Bakir));
        UnityEngine.Object.Destroy(genis.gameObject);
        Erit(firin, "CopperOre", 5);
        Assert.Equal(5, Yerde());
        // With the mod off, and then with this smelter's automation flag off, copper drops as
        // usual.
        ModAktif.Value = false;
        Erit(firin, "CopperOre");
        Assert.Equal(6, Yerde());
        ModAktif.Value = true;
        Zdo(firin).Set("Dorvovik_FirinOto", false);
        Erit(firin, "CopperOre");
        Assert.Equal(7, Yerde());
        Assert.Equal(47, Dunya.Say(dar, Dunya.Bakir));
    }

    [Fact]
    public void EslesmeyenCevherOcaktaIlkDonusumuDigerindeAdiGecenEsyayiVerir() {
        Smelter ocak = Ocak();
        Smelter firin = Firin();
        Container sandik = Dunya.Sandik(3f, 0);
        // The stub's Spawn drops nothing for an ore without a conversion, so these come from the
        // patch: the kiln gives its first conversion's coal, the smelter gives the wood the ore
        // names.
        Erit(ocak, "Unknown");
        Erit(firin, "Wood");
        Assert.Equal(1, Dunya.Say(sandik, Dunya.Komur));
        Assert.Equal(1, Dunya.Say(sandik, Dunya.Odun));
    }

    [Fact]
    public void BirSaniyeDolmadanVeModKapaliykenHicbirSeyOlmaz() {
        Smelter firin = Firin();
        Container sandik = Dunya.Sandik(3f, 0, (Dunya.BakirCevheri, 5));
        Player.m_localPlayer.m_hovering = firin.gameObject;
        // Half a second is short of a tick; the one-second frame and key press with the mod off
        // must change nothing, and half a second more after enabling it is expected to pull one
        // ore.
        Engine.RunFrame(0.5f);
        ModAktif.Value = false;
        Engine.RunFrame(1f);
        Engine.RunFrame(0.1f, KeyCode.O);
        Assert.Equal(5, Dunya.Say(sandik, Dunya.BakirCevheri));
        Assert.True(Zdo(firin).GetBool("Dorvovik_FirinOto", true));
        Assert.Empty(Mesajlar);
        ModAktif.Value = true;
        Engine.RunFrame(0.5f);
        Assert.Equal(4, Dunya.Say(sandik, Dunya.BakirCevheri));
    }
}
