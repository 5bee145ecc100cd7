// Stand-in for the core plug-in (com.dorvovik.core): its settings list, whether one of its windows is
// open, and its table of item categories, each category with its chest number.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Dorvovik_Core {
    public class Ayar {
        public string Grup, Ad, Aciklama;
        public object Girdi;
        public float Min, Max;
    }

    public static class CorePlugin {
        // What the core's settings menu shows.
        public static readonly List<Ayar> Ayarlar = new List<Ayar>();
        // Set by the host while one of the core's windows is open.
        public static bool PencereAcik;

        public static void AyarEkle<T>(string grup, string ad, string aciklama, ConfigEntry<T> girdi, float min = 0f, float max = 0f) {
            Ayarlar.Add(new Ayar { Grup = grup, Ad = ad, Aciklama = aciklama, Girdi = girdi, Min = min, Max = max });
        }

        public static bool HerhangiPencereAcikMi() => PencereAcik;
    }

    public static class EsyaKategorileri {
        // Chest number of each category, keyed by the item's shared name.
        static readonly Dictionary<string, int> Tablo = new Dictionary<string, int> {
            { "$item_wood", 1 }, { "$item_coal", 1 }, { "$item_copperore", 2 }, { "$item_copper", 4 }
        };

        public static int KategoriBul(ItemDrop.ItemData esya) {
            return esya?.m_shared?.m_name != null && Tablo.TryGetValue(esya.m_shared.m_name, out int no) ? no : 0;
        }
    }
}
