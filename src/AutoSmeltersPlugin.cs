/*
 * Feeds smelters and kilns from nearby containers and sends their output into those containers,
 * with a per-smelter on/off switch that defaults to on. Update handles the toggle key and, about
 * once a second, pulls at most one fuel item and one ore per enabled smelter from containers in
 * range, then fires the smelter's own add RPCs. The Spawn prefix puts finished items into a
 * container instead of letting them drop, and skips the original only when storing worked. Both
 * directions rank containers by their "Dorvovik_SandikNo" value and then by distance. Every
 * inventory change is written back to the container's "items" ZDO field.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Dorvovik_Core;

namespace ValteVia {
    /// <summary>
    /// Needs the core plugin, which supplies the shared settings menu (AyarEkle) and the
    /// open-window check used before reading the toggle key.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core")]
    public class AutoSmeltersPlugin : BaseUnityPlugin {
        public const string ModGUID = "com.dorvovik.autosmelters";
        public const string ModName = "ValteVia";
        public const string ModVersion = "4.4.0";

        /// <summary>
        /// Static so that the static Harmony patches and helpers can read the current values
        /// without a plugin instance.
        /// </summary>
        public static ConfigEntry<bool> ModAktif;
        public static ConfigEntry<bool> BildirimGoster;
        public static ConfigEntry<KeyCode> AcKapatTusu;
        public static ConfigEntry<float> FirinMenzili;
        public static ConfigEntry<int> KomurStokLimiti;
        public static ConfigEntry<int> KulceStokLimiti;

        // Minimum odun koruması
        public static ConfigEntry<int> MinimumOdunKorumasi;

        /// <summary>
        /// Seconds gathered since the last automation pass. It resets to zero rather than
        /// subtracting one second, so leftover time is dropped, for example 0.98 + 0.05 = 1.03
        /// becomes 0.
        /// </summary>
        private static float genelSayac = 0f;

        /// <summary>
        /// Binds the config entries first and then registers them with the core menu. The min/max
        /// pairs given to AyarEkle are the only ranges stated in this code.
        /// </summary>
        void Awake() {
            ModAktif = Config.Bind("Genel", "ModAktif", true, "Firin ve komur ocagi otomasyonunu acar/kapatir");
            BildirimGoster = Config.Bind("Genel", "BildirimGoster", true, "Firinlar malzeme cekip cikti koydugunda sol ustte bilgi gosterir");
            AcKapatTusu = Config.Bind("Kontroller", "AcKapatTusu", KeyCode.O, "Baktiginiz firin/ocak otomasyonunu acip kapatma tusu");
            FirinMenzili = Config.Bind("Menziller", "FirinMenzili", 50f, "Firinlarin sandik tarama mesafesi (10m - 75m)");
            KomurStokLimiti = Config.Bind("Stok Limitleri", "KomurStokLimiti", 1000, "Sandiklarda bu kadar komur birikince komur ocagi durur (50 - 3000)");
            KulceStokLimiti = Config.Bind("Stok Limitleri", "KulceStokLimiti", 1000, "Sandiklarda bir kulceden bu kadar birikince o cevher eritilmez (50 - 3000)");
            MinimumOdunKorumasi = Config.Bind("Stok Limitleri", "MinimumOdunKorumasi", 50, "Odun sandiginda en az bu kadar odun kalirsa komur ocagi cekmez (0 - 1000)");

            CorePlugin.AyarEkle("Otonom Firinlar", "Mod Aktif", "Firin ve ocaklarin sandiktan beslenip bosalmasini acar.", ModAktif);
            CorePlugin.AyarEkle("Otonom Firinlar", "Islem Bildirimleri", "Firinlar malzeme alip cikti koydugunda sol ustte bilgi verir.", BildirimGoster);
            CorePlugin.AyarEkle("Otonom Firinlar", "Firin Ac/Kapat Tusu", "Baktiginiz firinin otomasyonunu acip kapatir.", AcKapatTusu);
            CorePlugin.AyarEkle("Otonom Firinlar", "Firin Tarama Menzili (m)", "Firinlarin sandiklara erisim mesafesi (10m - 75m).", FirinMenzili, 10f, 75f);
            CorePlugin.AyarEkle("Otonom Firinlar", "Komur Stok Limiti", "Sandiklarda hedef komur sayisina ulasilinca ocak durur.", KomurStokLimiti, 50, 3000);
            CorePlugin.AyarEkle("Otonom Firinlar", "Kulce Stok Limiti", "Sandiklarda hedef kulce sayisina ulasilinca firin durur.", KulceStokLimiti, 50, 3000);
            CorePlugin.AyarEkle("Otonom Firinlar", "Minimum Odun Korumasi", "Evdeki odun bu sayinin altina duserse komur yakilmaz.", MinimumOdunKorumasi, 0, 1000);

            // Patching by this class's type applies only the [HarmonyPatch] methods declared here.
            // It runs after binding because those patches read the config entries.
            new Harmony(ModGUID).PatchAll(typeof(AutoSmeltersPlugin));
        }

        /// <summary>
        /// Serializes the whole inventory into a ZPackage and stores it as base64 under the
        /// container's "items" key, so that the networked data matches the change just made
        /// locally. Ownership is claimed before writing. It does nothing for a null or invalid view
        /// or a null inventory.
        /// </summary>
        private static void SandikZDOKaydet(ZNetView nv, Inventory inv) {
            if (nv == null || !nv.IsValid() || inv == null) return;
            nv.ClaimOwnership();
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            nv.GetZDO().Set("items", pkg.GetBase64());
        }

        /// <summary>
        /// Appends the automation state to the ore slot's hover text. GetBool defaults to true, so
        /// a smelter that has never been toggled shows as on.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        [HarmonyPostfix]
        static void FirinEtiketi(Smelter __instance, ref string __result) {
            if (!ModAktif.Value) return;
            ZNetView nv = __instance.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid()) {
                string msg = nv.GetZDO().GetBool("Dorvovik_FirinOto", true)
                    ? "<color=green>ACIK</color>"
                    : "<color=red>KAPALI</color>";
                __result += $"\nOtomasyon: [{msg}] ([<color=orange>{AcKapatTusu.Value}</color>] Degistir)";
            }
        }

        /// <summary>
        /// Does the same for the fuel slot, so the state shows whichever slot the player aims at.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        [HarmonyPostfix]
        static void YakitEtiketi(Smelter __instance, ref string __result) {
            if (!ModAktif.Value) return;
            ZNetView nv = __instance.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid()) {
                string msg = nv.GetZDO().GetBool("Dorvovik_FirinOto", true)
                    ? "<color=green>ACIK</color>"
                    : "<color=red>KAPALI</color>";
                __result += $"\nOtomasyon: [{msg}] ([<color=orange>{AcKapatTusu.Value}</color>] Degistir)";
            }
        }

        /// <summary>
        /// Scans every Container in the scene on each call. It keeps ones that are enabled, not
        /// currently open (IsInUse), have an inventory and a valid view, and lie within
        /// FirinMenzili of the centre.
        /// </summary>
        private static List<Container> MenzildekiSandiklar(Vector3 merkez) {
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => c != null && c.isActiveAndEnabled && !c.IsInUse() && c.GetInventory() != null)
                .Where(c => c.GetComponentInParent<ZNetView>() != null && c.GetComponentInParent<ZNetView>().IsValid())
                .Where(c => Vector3.Distance(merkez, c.transform.position) <= FirinMenzili.Value)
                .ToList();
        }

        /// <summary>
        /// Runs the toggle key on every frame, but the feeding pass runs only when genelSayac
        /// reaches one second.
        /// </summary>
        void Update() {
            if (!ModAktif.Value || Player.m_localPlayer == null) return;

            // The key is ignored while any text field, map, inventory or core window is open, so
            // typing that letter does not flip a smelter.
            if (!CorePlugin.HerhangiPencereAcikMi() && !TextInput.IsVisible() && !Minimap.IsOpen() && !InventoryGui.IsVisible()) {
                if (Input.GetKeyDown(AcKapatTusu.Value)) {
                    GameObject hoverObj = Player.m_localPlayer.GetHoverObject();
                    Smelter firin = hoverObj?.GetComponentInParent<Smelter>();
                    ZNetView hedefNV = firin?.GetComponentInParent<ZNetView>();

                    if (hedefNV != null && hedefNV.IsValid()) {
                        // Claims ownership before flipping the flag. Since the default is true,
                        // the first press on a fresh smelter turns it off.
                        hedefNV.ClaimOwnership();
                        bool yeniDurum = !hedefNV.GetZDO().GetBool("Dorvovik_FirinOto", true);
                        hedefNV.GetZDO().Set("Dorvovik_FirinOto", yeniDurum);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Firin Otomasyonu: " + (yeniDurum ? "ACIK" : "KAPALI"), 0, null);
                    }
                }
            }

            genelSayac += Time.deltaTime;
            if (genelSayac < 1.0f) return;
            genelSayac = 0f;

            // Any exception inside the pass is swallowed, which ends the rest of that pass
            // silently until the next second.
            try {
                // Uses the same filter as MenzildekiSandiklar but without the range check. It is
                // built once per pass and narrowed per smelter below.
                List<Container> sandiklar = UnityEngine.Object.FindObjectsOfType<Container>()
                    .Where(c => c != null && c.isActiveAndEnabled && !c.IsInUse() && c.GetInventory() != null)
                    .Where(c => c.GetComponentInParent<ZNetView>() != null && c.GetComponentInParent<ZNetView>().IsValid())
                    .ToList();

                List<Smelter> firinlar = UnityEngine.Object.FindObjectsOfType<Smelter>().Where(f => f != null && f.isActiveAndEnabled).ToList();
                // With no usable containers or no smelters there is nothing to move, so the pass
                // ends.
                if (sandiklar.Count == 0 || firinlar.Count == 0) return;

                foreach (Smelter firin in firinlar) {
                    ZNetView nv = firin.GetComponentInParent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    if (!nv.GetZDO().GetBool("Dorvovik_FirinOto", true)) continue;

                    // Sandıkları bir kez bul, yakıt ve cevher akışı aynı sete bakar.
                    List<Container> yakinSandiklar = sandiklar
                        .Where(c => Vector3.Distance(firin.transform.position, c.transform.position) <= FirinMenzili.Value)
                        .ToList();

                    if (yakinSandiklar.Count == 0) continue;

                    // Claims ownership of the smelter's ZDO before reading its fuel and queue and
                    // invoking its RPCs.
                    nv.ClaimOwnership();

                    // YAKIT Akışı (Odun/Kömür çekimi)
                    float suankiFuel = nv.GetZDO().GetFloat("fuel", 0f);
                    // Tops up only when there is room for a whole unit. For example, with
                    // m_maxFuel 20, a fuel value of 19 pulls but 19.5 does not. At most one item
                    // moves per pass.
                    if (firin.m_fuelItem != null && suankiFuel <= (firin.m_maxFuel - 1f)) {
                        // The fuel item's category number is used as the preferred container
                        // number when SandiktanAl ranks containers.
                        int fuelKat = EsyaKategorileri.KategoriBul(firin.m_fuelItem.m_itemData);

                        if (SandiktanAl(firin.transform.position, yakinSandiklar, fuelKat, firin.m_fuelItem, out _, out _)) {
                            // Fires only after one item has really been removed from a container,
                            // so fuel is never added without taking it.
                            nv.InvokeRPC("RPC_AddFuel");
                        }
                    }

                    // CEVHER Akışı (Sıradaki erimeyi yönet)
                    int suankiKuyrukta = nv.GetZDO().GetInt("queued", 0);
                    // Adds ore only while the queue is below m_maxOre. The break further down
                    // limits this to one ore per smelter per pass.
                    if (suankiKuyrukta < firin.m_maxOre) {

                        // Conversions are tried in list order. The first one that passes the
                        // limits and finds an item wins, and later ores wait for a following pass.
                        foreach (var conversion in firin.m_conversion) {
                            if (conversion.m_from == null || conversion.m_to == null) continue;

                            // Both counts cover all containers in range together, not just one
                            // container.
                            int hedefSayisi = SandiklardaToplamSay(yakinSandiklar, conversion.m_to);
                            int kaynakSayisi = SandiklardaToplamSay(yakinSandiklar, conversion.m_from);

                            if (kaynakSayisi <= 0) continue; // Bu cevherden çevrede hiç yok

                            // Hedef Limitlerine Bak
                            if (conversion.m_to.name == "Coal") {
                                if (hedefSayisi >= KomurStokLimiti.Value) continue;
                                if (kaynakSayisi <= MinimumOdunKorumasi.Value) continue;
                            } else {
                                // Any other output stops feeding its ore once the total of that
                                // product in range reaches KulceStokLimiti, even if other ores are
                                // still fed.
                                if (hedefSayisi >= KulceStokLimiti.Value) continue;
                            }

                            // Sandıktan çekmeye çalış
                            int kullanilanOreNo; float kullanilanOreMesafe;
                            int cevherKat = EsyaKategorileri.KategoriBul(conversion.m_from.m_itemData);

                            if (SandiktanAl(firin.transform.position, yakinSandiklar, cevherKat, conversion.m_from, out kullanilanOreNo, out kullanilanOreMesafe)) {
                                // Passes the ore prefab name to the smelter's own add RPC after
                                // one ore was taken from a container.
                                nv.InvokeRPC("RPC_AddOre", conversion.m_from.name, false);

                                if (BildirimGoster.Value) {
                                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Otomasyon: -1 {conversion.m_from.name} (Sandik #{kullanilanOreNo}, {kullanilanOreMesafe:F0}m)", 0, null);
                                }
                                break; // İşlem başarılı, onu ocağa attık, bu tur bitti
                            }
                        }
                    }
                }
            } catch (Exception) { }
        }

        // --- ÇIKTI akışı ---
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        [HarmonyPrefix]
        static bool CiktiyiSandigaKoy(Smelter __instance, string ore, int stack) {
            // Returning true lets the original Spawn run and drop the item. This happens when the
            // mod is off, the input is empty or the stack is not positive.
            if (!ModAktif.Value || string.IsNullOrEmpty(ore) || stack <= 0) return true;
            ZNetView hNv = __instance.GetComponentInParent<ZNetView>();
            // A smelter whose automation is switched off keeps its normal drop behaviour.
            if (hNv != null && hNv.IsValid() && !hNv.GetZDO().GetBool("Dorvovik_FirinOto", true)) return true;

            ItemDrop outPrefab = null;
            if (__instance.m_conversion != null && __instance.m_conversion.Count > 0) {
                // Finds the conversion whose input name matches ore, ignoring case. For an object
                // whose name contains "kiln", a failed match falls back to the first conversion.
                var conv = __instance.m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.name.Equals(ore, StringComparison.OrdinalIgnoreCase));
                if (conv == null && __instance.name.IndexOf("kiln", StringComparison.OrdinalIgnoreCase) >= 0) conv = __instance.m_conversion[0];
                if (conv != null && conv.m_to != null) outPrefab = conv.m_to;
            }
            // If no conversion gives an output, the ore name itself is looked up as an item
            // prefab.
            if (outPrefab == null && ObjectDB.instance != null) {
                GameObject go = ObjectDB.instance.GetItemPrefab(ore);
                if (go != null) outPrefab = go.GetComponent<ItemDrop>();
            }
            if (outPrefab == null) return true;

            // Prefers the networked scene prefab of that name and otherwise uses the ItemDrop's
            // own game object as the item's drop prefab.
            GameObject dropPrefab = ZNetScene.instance?.GetPrefab(outPrefab.name) ?? outPrefab.gameObject;
            int hedefNo = EsyaKategorileri.KategoriBul(outPrefab.m_itemData);
            List<Container> sandiklar = MenzildekiSandiklar(__instance.transform.position);
            if (sandiklar.Count == 0) return true;

            // Ranks containers as follows: matching nonzero category number 4, number 3 gives 3,
            // unnumbered gives 2, others 1, then nearest first. For example, with hedefNo 5, a
            // container numbered 5 at 40m comes before an unnumbered one at 2m.
            List<Container> sirali = sandiklar
                .OrderByDescending(s => {
                    int no = s.GetComponentInParent<ZNetView>()?.GetZDO()?.GetInt("Dorvovik_SandikNo", 0) ?? 0;
                    if (no == hedefNo && hedefNo != 0) return 4;
                    if (no == 3) return 3;
                    if (no == 0) return 2;
                    return 1;
                })
                .ThenBy(s => Vector3.Distance(__instance.transform.position, s.transform.position))
                .ToList();

            // The whole stack goes into a single container. A container that cannot take all of it
            // is skipped, and the stack is never split across containers.
            int bekleyen = stack; int yazilanNo = 0; float yazilanMesafe = 0f;
            foreach (var s in sirali) {
                if (bekleyen <= 0) break;
                ZNetView sNv = s.GetComponentInParent<ZNetView>();
                if (sNv == null || !sNv.IsValid()) continue;
                Inventory inv = s.GetInventory();
                if (inv == null) continue;
                // Each attempt builds a fresh clone, so the item added to the inventory is a
                // separate instance set to the full remaining stack.
                ItemDrop.ItemData newItem = outPrefab.m_itemData.Clone();
                newItem.m_dropPrefab = dropPrefab;
                newItem.m_stack = bekleyen;
                if (inv.CanAddItem(newItem, bekleyen)) {
                    if (inv.AddItem(newItem)) {
                        SandikZDOKaydet(sNv, inv);
                        yazilanNo = sNv.GetZDO().GetInt("Dorvovik_SandikNo", 0);
                        yazilanMesafe = Vector3.Distance(__instance.transform.position, s.transform.position);
                        bekleyen = 0;
                        break;
                    }
                }
            }
            if (bekleyen == 0 && BildirimGoster.Value && Player.m_localPlayer != null) {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    $"Otomasyon: +{stack} {outPrefab.name} -> Sandik #{yazilanNo} ({yazilanMesafe:F0}m)", 0, null);
            }
            // Returns false once the output is stored, which skips the original Spawn so the items
            // are not also dropped. If nothing accepted the stack, it returns true and the normal
            // drop happens.
            return bekleyen > 0;
        }

        /// <summary>
        /// Two items match when the drop prefab names are equal or when the shared display names
        /// (m_name) are equal. A null on either side never matches.
        /// </summary>
        private static bool EsyaEslesirMi(ItemDrop.ItemData sandikEsyasi, ItemDrop hedefPrefab) {
            if (sandikEsyasi == null || hedefPrefab == null) return false;

            if (sandikEsyasi.m_dropPrefab != null && sandikEsyasi.m_dropPrefab.name == hedefPrefab.name) return true;
            if (sandikEsyasi.m_shared != null && hedefPrefab.m_itemData?.m_shared != null) {
                if (sandikEsyasi.m_shared.m_name == hedefPrefab.m_itemData.m_shared.m_name) return true;
            }
            return false;
        }

        /// <summary>
        /// Sums the m_stack of every matching item across the given containers. It returns 0 when
        /// none match.
        /// </summary>
        private static int SandiklardaToplamSay(List<Container> sandiklar, ItemDrop hedefPrefab) {
            int toplam = 0;
            foreach (var s in sandiklar) {
                Inventory inv = s.GetInventory();
                if (inv == null) continue;
                var esyalar = inv.GetAllItems();
                if (esyalar == null) continue;
                foreach (var i in esyalar) if (EsyaEslesirMi(i, hedefPrefab)) toplam += i.m_stack;
            }
            return toplam;
        }

        // Tam olarak 1 adet çekip inventory.RemoveOneItem() ile siler.
        private static bool SandiktanAl(Vector3 merkez, List<Container> sandiklar, int sandikNo, ItemDrop hedefPrefab, out int kaynakNo, out float mesafe) {
            // Both out values stay 0 when no container holds the item.
            kaynakNo = 0; mesafe = 0f;

            // Ranks containers as matching nonzero number 3, unnumbered 2, others 1, then nearest
            // first. Unlike the output ranking, it has no separate tier for containers numbered 3.
            var aranacakSirali = sandiklar
                .OrderByDescending(s => {
                    int no = s.GetComponentInParent<ZNetView>()?.GetZDO()?.GetInt("Dorvovik_SandikNo", 0) ?? 0;
                    if (no == sandikNo && sandikNo != 0) return 3;
                    if (no == 0) return 2;
                    return 1;
                })
                .ThenBy(s => Vector3.Distance(merkez, s.transform.position)).ToList();

            foreach (var s in aranacakSirali) {
                ZNetView sNv = s.GetComponentInParent<ZNetView>();
                if (sNv == null || !sNv.IsValid()) continue;
                Inventory inv = s.GetInventory();
                if (inv == null) continue;
                var esyalar = inv.GetAllItems();
                if (esyalar == null) continue;

                // Takes the first matching stack in the highest-ranked container that holds the
                // item.
                var bulunanEsya = esyalar.FirstOrDefault(i => EsyaEslesirMi(i, hedefPrefab));
                if (bulunanEsya != null) {
                    inv.RemoveOneItem(bulunanEsya); // Sadece 1 adet düşür!

                    // Sandık verisini ZDO'ya yaz.
                    SandikZDOKaydet(sNv, inv);
                    // The container number and distance go back to the caller for the top-left
                    // notification.
                    kaynakNo = sNv.GetZDO().GetInt("Dorvovik_SandikNo", 0);
                    mesafe = Vector3.Distance(merkez, s.transform.position);
                    return true;
                }
            }
            return false;
        }
    }
}
