// Stand-in for the game's characters, items and stores (Game1: Char, Part, Item, ItemTemplate,
// ItemTemplates, ItemOption, ItemOptionTemplate, MyVector, Rms). The host fills them as the
// server and the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Game1
{
    public class Char : Il2CppObjectBase
    {
        /// <summary>
        /// The player's own character; the host may replace it.
        /// </summary>
        public static Char current;
        public static bool ischangingMap;
        public static bool isLoadingMap;

        public double cHP;
        public double cHPFull;
        public double cMP;
        public double cMPFull;
        public double cDamFull;
        public double cDefull;
        public double cCriticalFull;
        public bool isDie;
        public int luong;
        public int luongKhoa;
        public long xu;
        public int cx;
        public int cy;
        public Char charFocus;
        public int charID;
        public int cTypePk;
        public string cName;
        public bool me;
        public bool isPet;
        public bool isMiniPet;
        public int cgender;
        public int head;
        public int body;
        public int leg;
        public Il2CppReferenceArray<Item> arrItemBag;
        public Il2CppReferenceArray<Item> arrItemBody;

        public static Char myCharz() { return current ??= new Char { me = true }; }

        /// <summary>
        /// Draws the leg, body and head parts; a missing part or index fails as in the game.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paintCharBody(mGraphics g, int cx, int cy, int cdir, int cf, bool isPaintBag)
        {
            foreach (int part in new[] { leg, body, head })
                g.drawImage(GameScr.parts[part].image, cx, cy, mGraphics.HCENTER);
        }
    }

    public class Part
    {
        public Image image;
    }

    public class Item
    {
        public ItemTemplate template;
        public int quantity;
        public Il2CppReferenceArray<ItemOption> itemOption;
    }

    public class ItemTemplate
    {
        public short id;
        public short iconID;
        public string name;
        public string description;
        public sbyte gender;
        public int strRequire;
    }

    public class ItemTemplates
    {
        private static readonly Dictionary<short, ItemTemplate> templates = new Dictionary<short, ItemTemplate>();

        public static void add(ItemTemplate template) { templates[template.id] = template; }

        public static ItemTemplate get(short id)
        {
            return templates.TryGetValue(id, out ItemTemplate template) ? template : null;
        }
    }

    public class ItemOptionTemplate
    {
        public int id;
        public string name;
    }

    /// <summary>
    /// Its template is the game's option template of that id; "#" in its name stands for the
    /// parameter.
    /// </summary>
    public class ItemOption
    {
        public ItemOptionTemplate optionTemplate;
        public int param;

        public ItemOption(int optionTemplateId, int param)
        {
            this.param = param;
            var templates = GameScr.gI().iOptionTemplates;
            if (templates != null && optionTemplateId >= 0 && optionTemplateId < templates.Length)
                optionTemplate = templates[optionTemplateId];
        }

        public string getOptionString()
        {
            return optionTemplate?.name?.Replace("#", param.ToString()) ?? "";
        }
    }

    public class MyVector
    {
        private readonly List<Il2CppObjectBase> elements = new List<Il2CppObjectBase>();

        public int size() { return elements.Count; }
        public Il2CppObjectBase elementAt(int index) { return elements[index]; }
        public void addElement(Il2CppObjectBase element) { elements.Add(element); }
    }

    /// <summary>
    /// The game's local store, kept in memory.
    /// </summary>
    public class Rms
    {
        private static readonly Dictionary<string, string> store = new Dictionary<string, string>();

        public static void saveRMSString(string key, string value) { store[key] = value; }

        public static string loadRMSString(string key)
        {
            return store.TryGetValue(key, out string value) ? value : null;
        }
    }
}
