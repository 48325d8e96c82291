/*
 * Builds the game's item table: the static constructor fills Defs with one ItemDef per item id,
 * first mirroring placeable blocks (ids 1–255 and from 1024), then the fixed-id items from 256 to
 * 352, then extension items numbered in sequence from 400 by More, More2 and More3. Those three
 * methods also store the first id of each group in static fields and record a look and colour per
 * item in Looks. Each item carries English, Danish and German names, with German taken from the De
 * table, from Blocks.Names or set directly. Afterwards the class answers lookups: Get and the …Of
 * helpers turn keys or indexes into ids, and DropFor, FoodValue, FuelTime and CatchFish give drop,
 * food, fuel and fishing values. Every id from 400 upward follows purely from the order of Add
 * calls, so reordering or inserting there renumbers all later items.
 */
namespace LateCraft.Core;

public static class Items
{
    /// <summary>
    /// Fixed item ids start at 256, right above the block-item range 1–255 used by the static
    /// constructor, so a single ushort can name either a block item or an item without overlap.
    /// </summary>
    public const ushort Stick = 256;
    /// <summary>
    /// Ids 257–352 are contiguous, and some code depends on that: IsZombie tests the range
    /// ZombieArm..CookedZombie, and the armour loop computes LeatherHelmet + material*4 + slot
    /// across 316–331.
    /// </summary>
    public const ushort WoodPickaxe = 257, StonePickaxe = 258, IronPickaxe = 259;
    public const ushort WoodAxe = 260, StoneAxe = 261, IronAxe = 262;
    public const ushort WoodShovel = 263, StoneShovel = 264, IronShovel = 265;
    public const ushort WoodSword = 266, StoneSword = 267, IronSword = 268;
    public const ushort Spear = 269, IronSpear = 270, Pistol = 271;
    public const ushort Coal = 272, IronIngot = 273, CopperIngot = 274, GoldIngot = 275;
    public const ushort Diamond = 276, Sulfur = 277, Gunpowder = 278, Bullet = 279;
    public const ushort Apple = 280, Bread = 281, CookedMeat = 282;
    public const ushort GoldPickaxe = 283, GoldAxe = 284, GoldShovel = 285;
    public const ushort GoldSword = 286, DiamondPickaxe = 287, DiamondAxe = 288;
    public const ushort DiamondShovel = 289, DiamondSword = 290;
    public const ushort Knife = 291, Machete = 292, Hammer = 293, RawMeat = 294;
    public const ushort Leather = 295, Feather = 296;
    public const ushort StoneHammer = 297;
    public const ushort WoodHoe = 298, StoneHoe = 299, IronHoe = 300, GoldHoe = 301, DiamondHoe = 302;
    public const ushort Seeds = 303, Wheat = 304, Carrot = 305;
    public const ushort Bandage = 306, Antidote = 307, BoneSaw = 308, ArmProsthesis = 309, LegProsthesis = 310;
    public const ushort Bone = 311, Boat = 312, Buggy = 313, Coin = 314, Radio = 315;
    /// <summary>
    /// The sixteen armour ids are laid out material-major: material row t (Leather 0, Iron 1, Gold
    /// 2, Diamond 3) times four slots (helmet, chest, legs, boots), matching the formula in the
    /// static constructor.
    /// </summary>
    public const ushort LeatherHelmet = 316, LeatherChest = 317, LeatherLegs = 318, LeatherBoots = 319;
    public const ushort IronHelmet = 320, IronChest = 321, IronLegs = 322, IronBoots = 323;
    public const ushort GoldHelmet = 324, GoldChest = 325, GoldLegs = 326, GoldBoots = 327;
    public const ushort DiamondHelmet = 328, DiamondChest = 329, DiamondLegs = 330, DiamondBoots = 331;
    public const ushort XpBottle = 332, GrassSeeds = 333, FlowerSeeds = 334, Potato = 335, BakedPotato = 336, String = 337;
    public const ushort ShortBow = 338, LongBow = 339, CompositeBow = 340, WoodArrow = 341, StoneArrow = 342, IronArrow = 343, BoneArrow = 344;
    /// <summary>
    /// The zombie parts sit at 349–352 with CookedZombie last, which is the exact span IsZombie
    /// checks.
    /// </summary>
    public const ushort RawLeg = 345, CookedLeg = 346, Brain = 347, CookedBrain = 348, ZombieArm = 349, ZombieLeg = 350, ZombieHead = 351, CookedZombie = 352;


    // Første id i hver udvidelsesgruppe (fra id 400). Rækkefølgen er database-stabil — rør den ikke.
    public static ushort RawFirst, IngotFirst, NuggetFirst, PlateFirst, GearFirst, RodFirst, GemFirst, ToolFirst, ArmorFirst, DyeFirst;
    // Husholdningsmad — rækkefølgen her er database-stabil (rør den ikke).
    public static ushort Berries;
    /// <summary>
    /// These fields are not constants: each is assigned the id returned by Add in More, in
    /// declaration order, and stays 0 until the static constructor has run.
    /// </summary>
    public static ushort Tomato, Onion, Cabbage, Corn, Pumpkin, MushroomStew, VegetableSoup, FishSoup, Porridge;
    public static ushort RawTrout, RawPerch, RawSalmon, CookedTrout, CookedPerch, CookedSalmon;
    public static ushort Egg, FriedEgg, Cheese, Milk, Juice, Jam, ApplePie, Cookie, Sandwich, Salad, Pancakes, RoastCorn;
    public static ushort Paper, Book, Cloth, Rope, GlassBottle, ClayBall, Brick, Flint, Charcoal, Nails;
    public static ushort FishingRod, HealthPotion, StaminaPotion, Medicine, OxygenTank, DivingMask, DiveLight, DiveWatch, TallDoor;
    public static ushort Banana, Strawberry, FruitSalad, BananaBread;
    /// <summary>
    /// Set at the end of More to the number of ids handed out from 400 onward, covering More2 and
    /// More3 as well.
    /// </summary>
    public static int MoreCount;

    /// <summary>
    /// Each metal list fixes both which extension items exist and their order: the item for key k
    /// is the group's First id plus k's index in the list, e.g. RawFirst + IndexOf(RawMetals,
    /// "zinc") = RawFirst + 3.
    /// </summary>
    public static readonly string[] RawMetals = { "tin", "silver", "lead", "zinc", "nickel", "platinum" };
    /// <summary>
    /// IngotOf relies on iron, gold and copper being absent here, because those three map to the
    /// fixed ingot ids 273–275.
    /// </summary>
    public static readonly string[] IngotMetals = { "tin", "silver", "lead", "zinc", "nickel", "platinum", "bronze", "steel", "brass" };
    public static readonly string[] NuggetMetals = { "iron", "gold", "copper", "tin", "silver", "platinum" };
    public static readonly string[] PlateMetals = { "iron", "copper", "tin", "bronze", "steel", "gold" };
    public static readonly string[] GearMetals = { "iron", "bronze", "steel" };
    public static readonly string[] RodMetals = { "iron", "copper", "steel" };
    /// <summary>
    /// "salt" is listed as a gem kind but More gives it plain names and the Raw look; GemOf still
    /// resolves it by its index here.
    /// </summary>
    public static readonly string[] GemKinds = { "ruby", "sapphire", "emerald", "amethyst", "quartz", "salt" };
    /// <summary>
    /// Speed applies only to non-sword tools (swords get 1.5), Dur is the durability of every
    /// piece, and Dmg is added to the per-tool base damage in More, so a steel pickaxe deals 4 + 1
    /// = 5.
    /// </summary>
    public static readonly (string Metal, float Speed, int Dur, float Dmg)[] ToolMetals =
        { ("bronze", 5f, 200, 0f), ("steel", 7f, 600, 1f), ("platinum", 9f, 900, 1.5f) };
    /// <summary>
    /// Protect is the base value per metal; More multiplies it by the slot factor, e.g. a steel
    /// chestplate gets 0.13 × 1.6 = 0.208.
    /// </summary>
    public static readonly (string Metal, float Protect, int Dur)[] ArmorMetals = { ("bronze", 0.09f, 180), ("steel", 0.13f, 420) };
    // Titandele (Blocks2-tier): rå, barrer, grafit/rav, værktøj og pansre.
    public static ushort Raw2First, Ingot2First, Graphite, Amber, Tool2First, Armor2First;

    /// <summary>
    /// Keyed by item id; Define replaces any earlier entry for the same id, so a later definition
    /// of a reused id wins.
    /// </summary>
    public static readonly Dictionary<ushort, ItemDef> Defs = new();

    /// <summary>
    /// Danish names keyed by a block's internal name; used only when a block has no entry in
    /// Blocks.Names, with the raw internal name as fallback.
    /// </summary>
    static readonly Dictionary<string, string> BlockDa = new()
    {
        ["stone"] = "Sten", ["dirt"] = "Jord", ["grass"] = "Græs", ["sand"] = "Sand", ["oak_log"] = "Egestamme",
        ["oak_leaves"] = "Egeblade", ["planks"] = "Planker", ["cobblestone"] = "Brosten", ["coal_ore"] = "Kulmalm",
        ["iron_ore"] = "Jernmalm", ["gold_ore"] = "Guldmalm", ["diamond_ore"] = "Diamantmalm", ["gravel"] = "Grus",
        ["snow"] = "Sne", ["ice"] = "Is", ["sandstone"] = "Sandsten", ["cactus"] = "Kaktus",
        ["jungle_log"] = "Junglestamme", ["jungle_leaves"] = "Jungleblade", ["birch_log"] = "Birkestamme",
        ["birch_leaves"] = "Birkeblade", ["spruce_log"] = "Granstamme", ["spruce_leaves"] = "Grannåle",
        ["tall_grass"] = "Højt græs", ["flower"] = "Blomst", ["crafting_table"] = "Arbejdsbord",
        ["furnace"] = "Ovn", ["glass"] = "Glas", ["dead_bush"] = "Vissen busk", ["clay"] = "Ler",
        ["snowy_grass"] = "Snegræs", ["torch"] = "Fakkel", ["chest"] = "Kiste",
        ["palm_log"] = "Palmestamme", ["palm_leaves"] = "Palmeblade", ["fern"] = "Bregne",
        ["red_flower"] = "Rød blomst",
        ["copper_ore"] = "Kobbermalm", ["sulfur_ore"] = "Svovlmalm",
        ["wool"] = "Uld", ["farmland"] = "Pløjet jord",
        ["enchanting_table"] = "Fortryllelsesbord",
        ["basalt"] = "Basalt",
        ["obsidian"] = "Obsidian", ["mossy_cobblestone"] = "Mosbegroet brosten",
        ["steel_beam"] = "Stålbjælke",
        ["door"] = "Dør", ["window"] = "Vindue",
        ["vent"] = "Ventilationsrist", ["fan"] = "Blæser (udsugning)",
        ["generator"] = "Generator", ["wire"] = "Kobberledning",
        ["lamp"] = "Lampe", ["switch"] = "Kontakt", ["fence"] = "Hegn",
        ["container_red"] = "Container (rød)", ["container_blue"] = "Container (blå)",
    };

    // Tysk navnetræ (spejler DA) — blokke efter Blocks.Defs' engelske navne, items efter deres engelske navn.
    static readonly Dictionary<string, string> De = new()
    {
        ["stone"] = "Stein", ["dirt"] = "Erde", ["grass"] = "Gras", ["sand"] = "Sand",
        ["oak_log"] = "Eichenstamm", ["oak_leaves"] = "Eichenlaub", ["planks"] = "Bretter", ["cobblestone"] = "Bruchstein",
        ["coal_ore"] = "Kohleerz", ["iron_ore"] = "Eisenerz", ["gold_ore"] = "Golderz", ["diamond_ore"] = "Diamanterz",
        ["gravel"] = "Kies", ["snow"] = "Schnee", ["ice"] = "Eis", ["sandstone"] = "Sandstein", ["cactus"] = "Kaktus",
        ["jungle_log"] = "Dschungelstamm", ["jungle_leaves"] = "Dschungellaub", ["birch_log"] = "Birkenstamm",
        ["birch_leaves"] = "Birkenlaub", ["spruce_log"] = "Fichtenstamm", ["spruce_leaves"] = "Fichtennadeln",
        ["tall_grass"] = "Hohes Gras", ["flower"] = "Blume", ["crafting_table"] = "Werkbank", ["furnace"] = "Ofen",
        ["glass"] = "Glas", ["dead_bush"] = "Toter Busch", ["clay"] = "Ton", ["snowy_grass"] = "Schneegras",
        ["torch"] = "Fackel", ["chest"] = "Truhe",
        ["palm_log"] = "Palmenstamm", ["palm_leaves"] = "Palmenblätter", ["fern"] = "Farn", ["red_flower"] = "Rote Blume",
        ["copper_ore"] = "Kupfererz", ["sulfur_ore"] = "Schwefelerz",
        ["wool"] = "Wolle", ["farmland"] = "Ackerboden",
        ["enchanting_table"] = "Zaubertisch",
        ["basalt"] = "Basalt",
        ["obsidian"] = "Obsidian", ["mossy_cobblestone"] = "Bemooster Bruchstein",
        ["steel_beam"] = "Stahlträger",
        ["container_red"] = "Container (rot)", ["container_blue"] = "Container (blau)",
        ["door"] = "Tür", ["window"] = "Fenster",
        ["vent"] = "Lüftungsgitter", ["fan"] = "Ventilator",
        ["generator"] = "Generator", ["wire"] = "Kupferkabel",
        ["lamp"] = "Lampe", ["switch"] = "Schalter", ["fence"] = "Zaun",
        ["Stick"] = "Stock", ["Wooden pickaxe"] = "Holzspitzhacke", ["Stone pickaxe"] = "Steinspitzhacke",
        ["Iron pickaxe"] = "Eisenspitzhacke", ["Gold pickaxe"] = "Goldspitzhacke", ["Diamond pickaxe"] = "Diamantspitzhacke",
        ["Wooden axe"] = "Holzaxt", ["Stone axe"] = "Steinaxt", ["Iron axe"] = "Eisenaxt", ["Gold axe"] = "Goldaxt", ["Diamond axe"] = "Diamantaxt",
        ["Wooden shovel"] = "Holzschaufel", ["Stone shovel"] = "Steinschaufel", ["Iron shovel"] = "Eisenschaufel",
        ["Gold shovel"] = "Goldschaufel", ["Diamond shovel"] = "Diamantschaufel",
        ["Wooden sword"] = "Holzschwert", ["Stone sword"] = "Steinschwert", ["Iron sword"] = "Eisenschwert",
        ["Gold sword"] = "Goldschwert", ["Diamond sword"] = "Diamantschwert",
        ["Wooden hoe"] = "Holzhacke", ["Stone hoe"] = "Steinhacke", ["Iron hoe"] = "Eisenhacke", ["Gold hoe"] = "Goldhacke", ["Diamond hoe"] = "Diamanthacke",
        ["Spear"] = "Speer", ["Iron spear"] = "Eisenspeer", ["Pistol"] = "Pistole",
        ["Coal"] = "Kohle", ["Iron ingot"] = "Eisenbarren", ["Copper ingot"] = "Kupferbarren", ["Gold ingot"] = "Goldbarren",
        ["Diamond"] = "Diamant", ["Sulfur"] = "Schwefel", ["Gunpowder"] = "Schießpulver", ["Bullet"] = "Patrone",
        ["Apple"] = "Apfel", ["Bread"] = "Brot", ["Cooked meat"] = "Gebratenes Fleisch", ["Raw meat"] = "Rohes Fleisch",
        ["Leather"] = "Leder", ["Feather"] = "Feder", ["Knife"] = "Messer", ["Machete"] = "Machete",
        ["Iron hammer"] = "Eisenhammer", ["Stone hammer"] = "Steinhammer", ["Seeds"] = "Samen", ["Wheat"] = "Weizen",
        ["Carrot"] = "Karotte", ["Bandage"] = "Verband", ["Antidote"] = "Gegengift", ["Bone saw"] = "Knochensäge",
        ["Arm prosthesis"] = "Armprothese", ["Leg prosthesis"] = "Beinprothese", ["Bone"] = "Knochen",
        ["Boat"] = "Boot", ["Buggy"] = "Buggy", ["Coin"] = "Münze", ["Radio"] = "Funkgerät",
    };

    // ---------------------------------------------------------- visual table

    // Visuel type + farve per udvidelses-item.
    public static readonly Dictionary<ushort, (ItemLook Look, uint Color)> Looks = new();

    /// <summary>
    /// True for the four ids 349–352 (arm, leg, head, cooked zombie), so it relies on those staying
    /// contiguous.
    /// </summary>
    public static bool IsZombie(ushort id) => id is >= ZombieArm and <= CookedZombie;

    /// <summary>
    /// Extension food is checked first via MoreFood's Hunger value; otherwise the switch covers
    /// fixed-id foods, and every other id, blocks included, yields 0.
    /// </summary>
    public static int FoodValue(ushort id) => MoreFood(id) is { } food ? food.Hunger : id switch
    {
        RawLeg => 3, CookedLeg => 9, Brain => 2, CookedBrain => 6,
        ZombieArm => 2, ZombieLeg => 3, ZombieHead => 2, CookedZombie => 6,
        Potato => 2, BakedPotato => 5, Carrot => 3, Apple => 4, Bread => 5, CookedMeat => 8, RawMeat => 2,
        _ => 0
    };

    /// <summary>
    /// Runs once before first use of Items; steps run in order, and the German-name pass below only
    /// sees definitions already added at that point.
    /// </summary>
    static Items()
    {
        // Blokke → blokitem: id 1–255 og fra 1024. Form 0 og væsker springes over, ligesom blok 14,
        // afgrøder og varianter.
        for (int c = 1; c < Blocks.Count; c++)
        {
            // Block ids 256–1023 are skipped by jumping straight to 1024 (the loop's c++ then
            // continues at 1025); for example, with Blocks.Count = 300 the jump lands past the end
            // and the next line stops the loop.
            if (c == 256) c = 1024;
            // Guards the jump: when 1024 is already at or past Blocks.Count there are no high
            // block ids to mirror.
            if (c >= Blocks.Count) break;
            ushort bid = (ushort)c;
            var b = Blocks.Defs[bid];
            // Blocks whose Shape is still the enum default or is Liquid get no item, so they never
            // appear in Defs.
            if (b.Shape == default || b.Shape == BlockShape.Liquid) continue;
            // Bedrock, crops and variant blocks get no item.
            if (c == Blocks.Bedrock || Blocks.IsCrop(bid) || Blocks.IsVariant(bid)) continue;
            // A block item keeps the block id as its item id and refers back to it through Block;
            // Blocks.Names supplies all three languages, while the fallback uses the internal name
            // in English and leaves German to the De pass below.
            Defs[bid] = Blocks.Names.TryGetValue(bid, out var nm)
                ? new ItemDef { Id = bid, Name = nm.En, NameDa = nm.Da, NameDe = nm.De, Kind = ItemKind.Block, Block = bid }
                : new ItemDef { Id = bid, Name = b.Name, NameDa = BlockDa.TryGetValue(b.Name, out var da) ? da : b.Name, Kind = ItemKind.Block, Block = bid };
        }

        // Plain material; its colour is set further down, after the ingot colour pass.
        Define(Stick, "Stick", "Pind", ItemKind.Material);
        // Local helper for mining tools: fixes MaxStack at 1 and stores speed, durability, colour
        // and damage in that argument order.
        void Tool(ushort id, string en, string da, ToolKind k, float speed, int dur, uint color, float dmg)
        {
            Define(id, en, da, ItemKind.Tool, d =>
            {
                d.Tool = k; d.Speed = speed; d.Durability = dur; d.MaxStack = 1; d.Color = color; d.Damage = dmg;
            });
        }
        // Local helper for melee weapons: every weapon gets ToolKind.Sword and Speed 1.5, and the
        // arguments come as damage, reach, durability, colour, a different order from Tool.
        void Weapon(ushort id, string en, string da, float dmg, float reach, int hp, uint color)
        {
            Define(id, en, da, ItemKind.Weapon, d =>
            {
                d.Tool = ToolKind.Sword; d.Damage = dmg; d.Reach = reach; d.Durability = hp;
                d.MaxStack = 1; d.Color = color; d.Speed = 1.5f;
            });
        }
        // Each tier shares a colour and a durability (wood 60, stone 130, iron 250); speed climbs
        // 2, 4, 6 across tiers.
        Tool(WoodPickaxe, "Wooden pickaxe", "Træhakke", ToolKind.Pickaxe, 2f, 60, 0xFF9C6B3A, 2);
        Tool(StonePickaxe, "Stone pickaxe", "Stenhakke", ToolKind.Pickaxe, 4f, 130, 0xFF8A8A8A, 3);
        Tool(IronPickaxe, "Iron pickaxe", "Jernhakke", ToolKind.Pickaxe, 6f, 250, 0xFFD8D8D8, 4);
        Tool(WoodAxe, "Wooden axe", "Træøkse", ToolKind.Axe, 2f, 60, 0xFF9C6B3A, 3);
        Tool(StoneAxe, "Stone axe", "Stenøkse", ToolKind.Axe, 4f, 130, 0xFF8A8A8A, 4);
        Tool(IronAxe, "Iron axe", "Jernøkse", ToolKind.Axe, 6f, 250, 0xFFD8D8D8, 5);
        Tool(WoodShovel, "Wooden shovel", "Træskovl", ToolKind.Shovel, 2f, 60, 0xFF9C6B3A, 1.5f);
        Tool(StoneShovel, "Stone shovel", "Stenskovl", ToolKind.Shovel, 4f, 130, 0xFF8A8A8A, 2);
        Tool(IronShovel, "Iron shovel", "Jernskovl", ToolKind.Shovel, 6f, 250, 0xFFD8D8D8, 2.5f);
        // Swords share reach 3.5 and differ in damage (4, 5, 7) and durability by tier.
        Weapon(WoodSword, "Wooden sword", "Træsværd", 4, 3.5f, 60, 0xFF9C6B3A);
        Weapon(StoneSword, "Stone sword", "Stensværd", 5, 3.5f, 130, 0xFF8A8A8A);
        Weapon(IronSword, "Iron sword", "Jernsværd", 7, 3.5f, 250, 0xFFD8D8D8);
        // Spears trade damage for reach: 5.5 and 6 against the swords' 3.5.
        Weapon(Spear, "Spear", "Spyd", 5, 5.5f, 90, 0xFF8A8A8A);
        Weapon(IronSpear, "Iron spear", "Jernspyd", 7, 6f, 200, 0xFFD8D8D8);
        // Gold tools are fastest (speed 9) but keep wood's durability of 60; diamond gives speed 8
        // with 1500.
        Tool(GoldPickaxe, "Gold pickaxe", "Guldhakke", ToolKind.Pickaxe, 9f, 60, 0xFFF2CC3A, 3);
        Tool(GoldAxe, "Gold axe", "Guldøkse", ToolKind.Axe, 9f, 60, 0xFFF2CC3A, 4);
        Tool(GoldShovel, "Gold shovel", "Guldskovl", ToolKind.Shovel, 9f, 60, 0xFFF2CC3A, 2);
        Tool(DiamondPickaxe, "Diamond pickaxe", "Diamanthakke", ToolKind.Pickaxe, 8f, 1500, 0xFF5BE6E6, 5);
        Tool(DiamondAxe, "Diamond axe", "Diamantøkse", ToolKind.Axe, 8f, 1500, 0xFF5BE6E6, 7);
        Tool(DiamondShovel, "Diamond shovel", "Diamantskovl", ToolKind.Shovel, 8f, 1500, 0xFF5BE6E6, 3);
        // The hammers are pickaxe-type tools with higher damage than the pickaxes of their
        // material (iron hammer 6 against 4).
        Tool(Hammer, "Iron hammer", "Jernhammer", ToolKind.Pickaxe, 5f, 400, 0xFFB8B8B8, 6);
        Tool(StoneHammer, "Stone hammer", "Stenhammer", ToolKind.Pickaxe, 3f, 150, 0xFF8A8A8A, 4);
        Tool(WoodHoe, "Wooden hoe", "Trælugejern", ToolKind.Hoe, 2f, 60, 0xFF9C6B3A, 1);
        Tool(StoneHoe, "Stone hoe", "Stenlugejern", ToolKind.Hoe, 4f, 130, 0xFF8A8A8A, 1.5f);
        Tool(IronHoe, "Iron hoe", "Jernlugejern", ToolKind.Hoe, 6f, 250, 0xFFD8D8D8, 2);
        Tool(GoldHoe, "Gold hoe", "Guldlugejern", ToolKind.Hoe, 9f, 60, 0xFFF2CC3A, 1.5f);
        Tool(DiamondHoe, "Diamond hoe", "Diamantlugejern", ToolKind.Hoe, 8f, 1500, 0xFF5BE6E6, 2.5f);
        Weapon(GoldSword, "Gold sword", "Guldsværd", 6, 3.5f, 60, 0xFFF2CC3A);
        Weapon(DiamondSword, "Diamond sword", "Diamantsværd", 9, 3.6f, 1500, 0xFF5BE6E6);
        Weapon(Knife, "Knife", "Kniv", 4, 2.8f, 200, 0xFFCFCFCF);
        Weapon(Machete, "Machete", "Machete", 6, 3.2f, 220, 0xFFBFC4C8);
        // The pistol is its own ItemKind.Gun with reach 60, far beyond any melee weapon, and a
        // single-item stack.
        Define(Pistol, "Pistol", "Pistol", ItemKind.Gun, d =>
        {
            d.Damage = 8; d.Reach = 60; d.Durability = 400; d.MaxStack = 1; d.Color = 0xFF2E2E33;
        });
        // The eight materials are defined in one pass; their colours are assigned by the loop that
        // follows.
        foreach (var (id, en, da) in new[]
        {
            (Coal, "Coal", "Kul"), (IronIngot, "Iron ingot", "Jernbarre"), (CopperIngot, "Copper ingot", "Kobberbarre"),
            (GoldIngot, "Gold ingot", "Guldbarre"), (Diamond, "Diamond", "Diamant"), (Sulfur, "Sulfur", "Svovl"),
            (Gunpowder, "Gunpowder", "Krudt"), (Bullet, "Bullet", "Patron"),
        })
            Define(id, en, da, ItemKind.Material);
        Define(Apple, "Apple", "Æble", ItemKind.Food, d => d.Color = 0xFFD8302E);
        Define(Bread, "Bread", "Brød", ItemKind.Food, d => d.Color = 0xFFC99446);
        Define(CookedMeat, "Cooked meat", "Stegt kød", ItemKind.Food, d => d.Color = 0xFF8A4A26);
        Define(RawMeat, "Raw meat", "Råt kød", ItemKind.Food, d => d.Color = 0xFFD8686A);
        Define(Leather, "Leather", "Læder", ItemKind.Material, d => d.Color = 0xFF8A5A30);
        Define(Feather, "Feather", "Fjer", ItemKind.Material, d => d.Color = 0xFFF2F2F2);
        // Colours are written into the entries just stored in Defs; Bullet has no arm of its own
        // and takes the default brass tone.
        foreach (var id in new[] { Coal, IronIngot, CopperIngot, GoldIngot, Diamond, Sulfur, Gunpowder, Bullet })
            Defs[id].Color = id switch
            {
                Coal => 0xFF222222,
                IronIngot => 0xFFD8D8D8,
                CopperIngot => 0xFFD8783C,
                GoldIngot => 0xFFF2CC3A,
                Diamond => 0xFF5BE6E6,
                Sulfur => 0xFFE6E146,
                Gunpowder => 0xFF555555,
                _ => 0xFFC8A040
            };
        // Stick was defined without a colour, so it is given the wood colour of the wooden tools
        // here.
        Defs[Stick].Color = 0xFF9C6B3A;

        // Tyske navne fra De-tabellen, hvor intet er sat.
        foreach (var d in Defs.Values)
            if (d.NameDe == "" && De.TryGetValue(d.Name, out var de)) d.NameDe = de;

        // ----- human agriculture set -----
        Define(Seeds, "Seeds", "Frø", ItemKind.Material, d => d.Color = 0xFF9DB04A);
        // Wheat is a material, not food; FoodValue gives it 0.
        Define(Wheat, "Wheat", "Hvede", ItemKind.Material, d => d.Color = 0xFFD9B44A);
        Define(Carrot, "Carrot", "Gulerod", ItemKind.Food, d => d.Color = 0xFFE8862A);

        // Transport-items (stakkes ikke).
        Define(Boat, "Boat", "Båd", ItemKind.Vehicle, d => { d.MaxStack = 1; d.Color = 0xFF9C6B3A; });
        Define(Buggy, "Buggy", "Minibil", ItemKind.Vehicle, d => { d.MaxStack = 1; d.Color = 0xFFD04A4A; });

        // Rustning: materiale × slot, id = LeatherHelmet + materiale*4 + slot.
        string[] ar = { "Leather", "Iron", "Gold", "Diamond" };
        // Names and stats are indexed by material (Leather, Iron, Gold, Diamond) and slot; the
        // English, Danish and German parts are concatenated below.
        string[] arDa = { "Læder", "Jern", "Guld", "Diamant" };
        string[] arDe = { "Leder", "Eisen", "Gold", "Diamant" };
        uint[] arColor = { 0xFF8A5A30, 0xFFD8D8D8, 0xFFF2CC3A, 0xFF5BE6E6 };
        // Gold protects less than iron (0.08 against 0.11) and wears out sooner (110 against 240).
        float[] arProtect = { 0.05f, 0.11f, 0.08f, 0.16f };
        int[] arDur = { 80, 240, 110, 600 };
        string[] slots = { "helmet", "chestplate", "leggings", "boots" };
        string[] slotsDa = { "hjelm", "brystplade", "bukser", "støvler" };
        string[] slotsDe = { "helm", "brustplatte", "hose", "stiefel" };
        // Slot weight for protection: chest counts most (1.6), boots least (0.6); the four factors
        // sum to 4.3.
        float[] partK = { 0.8f, 1.6f, 1.3f, 0.6f };
        for (int t = 0; t < 4; t++)
            for (int s = 0; s < 4; s++)
            {
                // Per-iteration copies captured by the lambda, so it reads this pass's material
                // and slot rather than the shared loop variables.
                int mat = t, slot = s;
                // Example: iron chestplate is 0.11 × 1.6 = 0.176; leather boots are 0.05 × 0.6 =
                // 0.03.
                float protect = arProtect[mat] * partK[slot];
                string nameDe = arDe[mat] + slotsDe[slot];
                // Example: t = 1, s = 1 gives 316 + 4 + 1 = 321, which is IronChest; the Danish
                // name joins without a space ("Jernbrystplade"), the English one with a space.
                Define((ushort)(LeatherHelmet + t * 4 + s), ar[t] + " " + slots[s], arDa[t] + slotsDa[s], ItemKind.Armor, d =>
                {
                    d.ArmorSlot = slot; d.Protect = protect; d.Color = arColor[mat]; d.MaxStack = 1; d.Durability = arDur[mat]; d.NameDe = nameDe;
                });
            }

        // ----- gameplay fills: bottles, radio -----
        Define(XpBottle, "Bottle of experience", "Erfaringsflaske", ItemKind.XpBottle, d => { d.Color = 0xFF7CF07C; d.NameDe = "Erfahrungsflasche"; });
        // The seed items use ItemKind.Seed, unlike the agricultural Seeds item, which is a
        // Material.
        Define(GrassSeeds, "Grass seeds", "Græsfrø", ItemKind.Seed, d => { d.Color = 0xFF8FB04A; d.NameDe = "Grassamen"; });
        Define(FlowerSeeds, "Flower seeds", "Blomsterfrø", ItemKind.Seed, d => { d.Color = 0xFFD07AB0; d.NameDe = "Blumensamen"; });
        // The radio has its own ItemKind and does not stack.
        Define(Radio, "Radio", "Radio", ItemKind.Radio, d => { d.MaxStack = 1; d.Color = 0xFF2E2E33; });
        Define(Coin, "Coin", "Mønt", ItemKind.Material, d => d.Color = 0xFFF2CC3A);

        // Mad, buer/pile og medicin.
        Define(RawLeg, "Raw leg", "Råt lår", ItemKind.Food, d => { d.Color = 0xFFD8686A; d.NameDe = "Rohe Keule"; });
        Define(CookedLeg, "Roast leg", "Stegt lår", ItemKind.Food, d => { d.Color = 0xFF8A4A26; d.NameDe = "Gebratene Keule"; });
        Define(Brain, "Brain", "Hjerne", ItemKind.Food, d => { d.Color = 0xFFE0A0A8; d.NameDe = "Hirn"; });
        Define(CookedBrain, "Fried brain", "Stegt hjerne", ItemKind.Food, d => { d.Color = 0xFFB07050; d.NameDe = "Gebratenes Hirn"; });
        Define(ZombieArm, "Zombie arm", "Zombiearm", ItemKind.Food, d => { d.Color = 0xFF6E9A5A; d.NameDe = "Zombiearm"; });
        Define(ZombieLeg, "Zombie leg", "Zombieben", ItemKind.Food, d => { d.Color = 0xFF34343F; d.NameDe = "Zombiebein"; });
        Define(ZombieHead, "Zombie head", "Zombiehoved", ItemKind.Food, d => { d.Color = 0xFF6E9A5A; d.NameDe = "Zombiekopf"; });
        Define(CookedZombie, "Cooked zombie", "Stegt zombie", ItemKind.Food, d => { d.Color = 0xFF5A4030; d.NameDe = "Gebratener Zombie"; });
        Define(Potato, "Potato", "Kartoffel", ItemKind.Food, d => { d.Color = 0xFFC9A060; d.NameDe = "Kartoffel"; });
        Define(BakedPotato, "Baked potato", "Bagt kartoffel", ItemKind.Food, d => { d.Color = 0xFFD9A54A; d.NameDe = "Ofenkartoffel"; });
        Define(String, "String", "Snor", ItemKind.Material, d => { d.Color = 0xFFEEEEE0; d.NameDe = "Schnur"; });
        // Bows differ in damage, speed and durability; arrows below carry their own damage and
        // durability values.
        Define(ShortBow, "Short bow", "Kort bue", ItemKind.Bow, d => { d.Damage = 4; d.Speed = 1f; d.Durability = 120; d.MaxStack = 1; d.Color = 0xFF9C6B3A; d.NameDe = "Kurzbogen"; });
        Define(LongBow, "Longbow", "Langbue", ItemKind.Bow, d => { d.Damage = 6; d.Speed = 1.35f; d.Durability = 260; d.MaxStack = 1; d.Color = 0xFF7A4F2A; d.NameDe = "Langbogen"; });
        Define(CompositeBow, "Composite bow", "Kompositbue", ItemKind.Bow, d => { d.Damage = 8; d.Speed = 1.6f; d.Durability = 500; d.MaxStack = 1; d.Color = 0xFF5A3A20; d.NameDe = "Kompositbogen"; });
        // Arrow damage values are small fractions (0.6–1.5), and durability stays in single
        // digits.
        Define(WoodArrow, "Wooden arrow", "Træpil", ItemKind.Arrow, d => { d.Damage = 0.6f; d.Durability = 3; d.Color = 0xFF9C6B3A; d.NameDe = "Holzpfeil"; });
        Define(StoneArrow, "Stone arrow", "Stenpil", ItemKind.Arrow, d => { d.Damage = 1f; d.Durability = 5; d.Color = 0xFF8A8A8A; d.NameDe = "Steinpfeil"; });
        Define(BoneArrow, "Bone arrow", "Knoglepil", ItemKind.Arrow, d => { d.Damage = 1.15f; d.Durability = 6; d.Color = 0xFFEDE8D8; d.NameDe = "Knochenpfeil"; });
        Define(IronArrow, "Iron arrow", "Jernpil", ItemKind.Arrow, d => { d.Damage = 1.5f; d.Durability = 8; d.Color = 0xFFD8D8D8; d.NameDe = "Eisenpfeil"; });
        Define(Bone, "Bone", "Knogle", ItemKind.Material, d => { d.Color = 0xFFEDE8D8; });
        Define(Bandage, "Bandage", "Bandage", ItemKind.Medical, d => { d.Color = 0xFFEEEEEE; });
        Define(Antidote, "Antidote", "Modgift", ItemKind.Medical, d => { d.Color = 0xFF4AC08A; });
        Define(BoneSaw, "Bone saw", "Knoglesav", ItemKind.Medical, d => { d.Color = 0xFFCFCFCF; d.MaxStack = 1; });
        Define(ArmProsthesis, "Arm prosthesis", "Armprotese", ItemKind.Medical, d => { d.Color = 0xFF9AA0A8; d.MaxStack = 1; });
        Define(LegProsthesis, "Leg prosthesis", "Benprotese", ItemKind.Medical, d => { d.Color = 0xFF9AA0A8; d.MaxStack = 1; });

        // Udvidelses-items fra id 400 og opefter (positionelle id'er — rækkefølgen må ikke ændres).
        More((id, en, da, kind, more) => Define(id, en, da, kind, more));
    }

    /// <summary>
    /// Looks up a German name by an English item name or a block's internal name; returns null when
    /// the table has no entry.
    /// </summary>
    public static string? German(string name) => De.TryGetValue(name, out var de) ? de : null;

    /// <summary>
    /// Returns null for any id with no definition, including the gaps between block, fixed and
    /// extension ranges.
    /// </summary>
    public static ItemDef? Get(ushort id) => Defs.TryGetValue(id, out var def) ? def : null;

    /// <summary>
    /// Covers drops for the extension ore range and a few special blocks; null means "not handled
    /// here" so DropFor falls through to its own rules.
    /// </summary>
    static (ushort Item, int Count)? MoreDrop(ushort block)
    {
        // The ore range is [OreFirst, OreFirst + OreList.Length), and the block's offset in it
        // indexes OreList.
        if (block >= Blocks.OreFirst && block < Blocks.OreFirst + Blocks.OreList.Length)
        {
            string key = Blocks.OreList[block - Blocks.OreFirst].Item1;
            int raw = Array.IndexOf(RawMetals, key);
            // Ores whose key is a raw metal drop one raw item at the same index, e.g. the "lead"
            // ore drops RawFirst + 2.
            if (raw >= 0) return ((ushort)(RawFirst + raw), 1);
            // Any other ore key is treated as a gem; salt and quartz drop two, and "diamond" maps
            // to the fixed Diamond id through GemOf.
            return (GemOf(key), key is "salt" or "quartz" ? 2 : 1);
        }
        // A berry bush yields two berries.
        if (block == Blocks.BerryBush) return (Berries, 2);
        // Vegetable blocks return an explicit (0, 0), which stops DropFor from applying its
        // fallback.
        if (Blocks.IsVeg(block)) return ((ushort)0, 0);
        // Reeds drop themselves: the block id doubles as the item id.
        if (block == Blocks.Reeds) return (Blocks.Reeds, 1);
        return null;
    }

    /// <summary>
    /// Decides what breaking a block yields, as (item, count); count 0 means nothing is given. The
    /// Blocks2 ore table is checked first, then MoreDrop, and only then the switch below.
    /// </summary>
    public static (ushort Item, int Count) DropFor(ushort block)
    {
        if (MoreDrop2(block) is { } drop2) return drop2;
        if (MoreDrop(block) is { } drop) return drop;
        // Arms are tested top to bottom, so the guarded leaves arm runs before the no-drop list;
        // leaves return Apple with a count of 0.
        return block switch
        {
            10 => (Coal, 1),
            Blocks.DiamondOre => (Diamond, 1),
            42 => (Sulfur, 2),
            _ when Blocks.IsLeaves(block) => (Apple, 0),
            Blocks.Grass2 or 31 or Blocks.FernShrub or (>= 45 and <= 51) or (>= 59 and <= 61) or 66 or 67 => ((ushort)0, 0),
            _ when Blocks.DoorPart(block) is 66 or 67 => ((ushort)0, 0),
            _ => (Blocks.DropOf(block), Blocks.DropOf(block) != 0 ? 1 : 0),
        };
    }

    /// <summary>
    /// Returns English, Danish and German names plus colour for a metal key; Enumerable.First
    /// throws when the key is missing from Blocks.Metals, which would fail the static constructor.
    /// </summary>
    static (string En, string Da, string De, uint Color) Metal(string key)
    {
        // The first match wins if Blocks.Metals holds a key twice.
        var m = Blocks.Metals.First(x => x.Item1 == key);
        return (m.Item2, m.Item3, m.Item4, m.Item5);
    }

    /// <summary>
    /// Iron, gold and copper use the fixed ingot ids; every other key is offset into the extension
    /// ingots, e.g. "tin" is index 0, so IngotFirst + 0, which is 406.
    /// </summary>
    public static ushort IngotOf(string key) => key switch
    {
        "iron" => IronIngot,
        "gold" => GoldIngot,
        "copper" => CopperIngot,
        _ => (ushort)(IngotFirst + Array.IndexOf(IngotMetals, key)),
    };

    /// <summary>
    /// Diamond keeps its fixed id 276; other kinds are offset by their index in GemKinds, e.g.
    /// "emerald" gives GemFirst + 2.
    /// </summary>
    public static ushort GemOf(string key) => key == "diamond" ? Diamond : (ushort)(GemFirst + Array.IndexOf(GemKinds, key));

    /// <summary>
    /// Dyes were added in Blocks.Colors order, so colour index i maps to the i-th dye.
    /// </summary>
    public static ushort DyeOf(int color) => (ushort)(DyeFirst + color);

    /// <summary>
    /// m indexes ToolMetals and t the five tool types (pickaxe, axe, shovel, sword, hoe); example:
    /// steel sword is ToolFirst + 1*5 + 3 = ToolFirst + 8.
    /// </summary>
    public static ushort ToolOf(int m, int t) => (ushort)(ToolFirst + m * 5 + t);

    /// <summary>
    /// Assigns every extension item an id counting up from 400 and passes each to add (Define). The
    /// group boundaries follow from the list lengths: raws 400–405, ingots 406–414, nuggets
    /// 415–420, plates 421–426, gears 427–429, rods 430–432, gems 433–438, tools 439–453, armour
    /// 454–461, and dyes from 462.
    /// </summary>
    static void More(Action<ushort, string, string, ItemKind, Action<ItemDef>> add)
    {
        // Shared counter for Add and, through the Adder delegate, for More2 and More3; it is the
        // only source of extension ids.
        ushort id = 400;
        // Defines one item at the current id and returns that id before advancing, so callers can
        // keep it as a group start or a named id.
        ushort Add(string en, string da, string de, ItemKind kind, ItemLook look, uint color, Action<ItemDef>? more = null)
        {
            // Runs the caller's extra setup last, so it could overwrite the German name or colour
            // set here; the stored colour gets a full alpha byte OR-ed in.
            add(id, en, da, kind, d => { d.NameDe = de; d.Color = 0xFF000000 | color; more?.Invoke(d); });
            // Looks keeps the colour without the alpha byte, as passed in, e.g. 0xB02040 for
            // berries.
            Looks[id] = (look, color);
            // Post-increment: returns the id just used and moves the counter to the next one.
            return id++;
        }

        // Each …First field takes the counter before its loop, so a group's items are First +
        // index in the matching list.
        RawFirst = id;
        foreach (var key in RawMetals)
        {
            var (en, da, de, color) = Metal(key);
            // Names are built from lowercased metal names: "Raw " plus the English name, and "Roh"
            // plus the German name with no space.
            Add("Raw " + en.ToLowerInvariant(), "Rå " + da.ToLowerInvariant(), "Roh" + de.ToLowerInvariant(), ItemKind.Material, ItemLook.Raw, color);
        }
        IngotFirst = id;
        foreach (var key in IngotMetals)
        {
            var (en, da, de, color) = Metal(key);
            Add(en + " ingot", da + "barre", de + "barren", ItemKind.Material, ItemLook.Ingot, color);
        }
        NuggetFirst = id;
        foreach (var key in NuggetMetals)
        {
            var (en, da, de, color) = Metal(key);
            Add(en + " nugget", da + "klump", de + "nugget", ItemKind.Material, ItemLook.Nugget, color);
        }
        PlateFirst = id;
        foreach (var key in PlateMetals)
        {
            var (en, da, de, color) = Metal(key);
            Add(en + " plate", da + "plade", de + "platte", ItemKind.Material, ItemLook.Plate, color);
        }
        GearFirst = id;
        foreach (var key in GearMetals)
        {
            var (en, da, de, color) = Metal(key);
            Add(en + " gear", da + "tandhjul", de + "zahnrad", ItemKind.Material, ItemLook.Gear, color);
        }
        RodFirst = id;
        foreach (var key in RodMetals)
        {
            var (en, da, de, color) = Metal(key);
            Add(en + " rod", da + "stang", de + "stab", ItemKind.Material, ItemLook.Rod, color);
        }
        GemFirst = id;
        foreach (var k in GemKinds)
        {
            // Each gem kind, salt included, needs an entry in Blocks.OreList; First throws
            // otherwise. The ore's second to fifth fields supply the three names and the colour.
            var ore = Blocks.OreList.First(o => o.Item1 == k);
            // Salt uses fixed names and the Raw look instead of the ore's names and the Gem look,
            // but still takes its colour from the ore entry.
            bool salt = k == "salt";
            Add(salt ? "Salt" : ore.Item2, salt ? "Salt" : ore.Item3, salt ? "Salz" : ore.Item4, ItemKind.Material,
                salt ? ItemLook.Raw : ItemLook.Gem, ore.Item5);
        }

        // Tools are laid out metal-major, five per metal, which is the layout ToolOf computes.
        ToolFirst = id;
        string[] toolEn = { "pickaxe", "axe", "shovel", "sword", "hoe" };
        string[] toolDa = { "hakke", "økse", "skovl", "sværd", "lugejern" };
        string[] toolDe = { "spitzhacke", "axt", "schaufel", "schwert", "hacke" };
        ToolKind[] kinds = { ToolKind.Pickaxe, ToolKind.Axe, ToolKind.Shovel, ToolKind.Sword, ToolKind.Hoe };
        // Per-type base damage (pickaxe 4, axe 5, shovel 2.5, sword 7, hoe 2), to which the
        // metal's Dmg is added.
        float[] baseDmg = { 4, 5, 2.5f, 7, 2 };
        ItemLook[] toolLooks = { ItemLook.Pickaxe, ItemLook.Axe, ItemLook.Shovel, ItemLook.Sword, ItemLook.Hoe };
        foreach (var (metal, speed, dur, dmg) in ToolMetals)
        {
            var (en, da, de, color) = Metal(metal);
            for (int t = 0; t < 5; t++)
            {
                int k = t;
                // Index 3 (sword) becomes a Weapon with fixed speed 1.5 and reach 3.5; the others
                // are Tools using the metal's speed. Example: platinum sword deals 7 + 1.5 = 8.5.
                Add(en + " " + toolEn[t], da + toolDa[t], de + toolDe[t], k == 3 ? ItemKind.Weapon : ItemKind.Tool, toolLooks[t], color, d =>
                {
                    d.Tool = kinds[k]; d.Speed = k == 3 ? 1.5f : speed; d.Durability = dur; d.MaxStack = 1; d.Damage = baseDmg[k] + dmg;
                    if (k == 3) d.Reach = 3.5f;
                });
            }
        }

        // Four armour pieces per metal, metal-major, the same slot order as the fixed armour ids.
        ArmorFirst = id;
        string[] armEn = { "helmet", "chestplate", "leggings", "boots" };
        string[] armDa = { "hjelm", "brystplade", "bukser", "støvler" };
        string[] armDe = { "helm", "brustplatte", "hose", "stiefel" };
        float[] partK = { 0.8f, 1.6f, 1.3f, 0.6f };
        ItemLook[] armLooks = { ItemLook.Helmet, ItemLook.Chest, ItemLook.Legs, ItemLook.Boots };
        foreach (var (metal, protect, dur) in ArmorMetals)
        {
            var (en, da, de, color) = Metal(metal);
            for (int n = 0; n < 4; n++)
            {
                int slot = n;
                Add(en + " " + armEn[n], da + armDa[n], de + armDe[n], ItemKind.Armor, armLooks[n], color, d =>
                {
                    // Example: bronze helmet protects 0.09 × 0.8 = 0.072 with durability 180.
                    d.ArmorSlot = slot; d.Protect = protect * partK[slot]; d.MaxStack = 1; d.Durability = dur;
                });
            }
        }

        // One dye per Blocks.Colors entry, so that table's length decides where the food ids below
        // begin.
        DyeFirst = id;
        // Each entry's second to fourth fields give the colour name in the three languages and the
        // fifth its colour value.
        foreach (var c in Blocks.Colors)
            Add("Dye (" + c.Item2 + ")", "Farve (" + c.Item3 + ")", "Farbstoff (" + c.Item4 + ")", ItemKind.Material, ItemLook.Dye, c.Item5);

        // The named food and misc items take ids in this written order; each return value is
        // stored in the matching static field.
        Berries = Add("Berries", "Bær", "Beeren", ItemKind.Food, ItemLook.Berries, 0xB02040);
        Tomato = Add("Tomato", "Tomat", "Tomate", ItemKind.Food, ItemLook.Round, 0xE03028);
        Onion = Add("Onion", "Løg", "Zwiebel", ItemKind.Food, ItemLook.Round, 0xD8B890);
        Cabbage = Add("Cabbage", "Kål", "Kohl", ItemKind.Food, ItemLook.Cabbage, 0x7AB050);
        Corn = Add("Corn", "Majs", "Mais", ItemKind.Food, ItemLook.Corn, 0xF0C838);
        Pumpkin = Add("Pumpkin", "Græskar", "Kürbis", ItemKind.Food, ItemLook.Round, 0xE07A20);
        MushroomStew = Add("Mushroom stew", "Svampestuvning", "Pilzeintopf", ItemKind.Food, ItemLook.Bowl, 0x9A6A48);
        VegetableSoup = Add("Vegetable soup", "Grøntsagssuppe", "Gemüsesuppe", ItemKind.Food, ItemLook.Bowl, 0xC86A30);
        FishSoup = Add("Fish soup", "Fiskesuppe", "Fischsuppe", ItemKind.Food, ItemLook.Bowl, 0xE0C890);
        Porridge = Add("Porridge", "Grød", "Brei", ItemKind.Food, ItemLook.Bowl, 0xEAD8B0);
        RawTrout = Add("Raw trout", "Rå ørred", "Rohe Forelle", ItemKind.Food, ItemLook.Fish, 0x8A9A80);
        RawPerch = Add("Raw perch", "Rå aborre", "Roher Barsch", ItemKind.Food, ItemLook.Fish, 0x7A9050);
        RawSalmon = Add("Raw salmon", "Rå laks", "Roher Lachs", ItemKind.Food, ItemLook.Fish, 0xD07060);
        CookedTrout = Add("Cooked trout", "Stegt ørred", "Gebratene Forelle", ItemKind.Food, ItemLook.Fish, 0xB08050);
        CookedPerch = Add("Cooked perch", "Stegt aborre", "Gebratener Barsch", ItemKind.Food, ItemLook.Fish, 0xA87A48);
        CookedSalmon = Add("Cooked salmon", "Stegt laks", "Gebratener Lachs", ItemKind.Food, ItemLook.Fish, 0xC8784A);
        Egg = Add("Egg", "Æg", "Ei", ItemKind.Food, ItemLook.Egg, 0xF0E6D0);
        FriedEgg = Add("Fried egg", "Spejlæg", "Spiegelei", ItemKind.Food, ItemLook.Egg, 0xF8F4EC);
        Cheese = Add("Cheese", "Ost", "Käse", ItemKind.Food, ItemLook.Cheese, 0xF0C850);
        Milk = Add("Bottle of milk", "Flaske mælk", "Flasche Milch", ItemKind.Food, ItemLook.Bottle, 0xF8F8F4);
        Juice = Add("Berry juice", "Bærsaft", "Beerensaft", ItemKind.Food, ItemLook.Bottle, 0xB02040);
        Jam = Add("Jam", "Marmelade", "Marmelade", ItemKind.Food, ItemLook.Jar, 0xA01838);
        ApplePie = Add("Apple pie", "Æbletærte", "Apfelkuchen", ItemKind.Food, ItemLook.Pie, 0xD8A050);
        Cookie = Add("Cookie", "Småkage", "Keks", ItemKind.Food, ItemLook.Cookie, 0xC89050);
        Sandwich = Add("Sandwich", "Sandwich", "Sandwich", ItemKind.Food, ItemLook.Sandwich, 0xE0B070);
        Salad = Add("Salad", "Salat", "Salat", ItemKind.Food, ItemLook.Bowl, 0x6AB048);
        Pancakes = Add("Pancakes", "Pandekager", "Pfannkuchen", ItemKind.Food, ItemLook.Pancakes, 0xE8C070);
        RoastCorn = Add("Roasted corn", "Grillet majs", "Gerösteter Mais", ItemKind.Food, ItemLook.Corn, 0xD8A030);
        Paper = Add("Paper", "Papir", "Papier", ItemKind.Material, ItemLook.Paper, 0xF4F0E4);
        Book = Add("Book", "Bog", "Buch", ItemKind.Material, ItemLook.Book, 0x8A3A2A);
        Cloth = Add("Cloth", "Stof", "Stoff", ItemKind.Material, ItemLook.Cloth, 0xE8E0D0);
        Rope = Add("Rope", "Reb", "Seil", ItemKind.Material, ItemLook.Rope, 0xB89860);
        GlassBottle = Add("Glass bottle", "Glasflaske", "Glasflasche", ItemKind.Material, ItemLook.Bottle, 0xC8E0E8);
        ClayBall = Add("Clay ball", "Lerklump", "Tonklumpen", ItemKind.Material, ItemLook.ClayBall, 0xA0A6B2);
        Brick = Add("Brick", "Mursten (enkelt)", "Ziegel", ItemKind.Material, ItemLook.Brick, 0xA04A38);
        Flint = Add("Flint", "Flint", "Feuerstein", ItemKind.Material, ItemLook.Flint, 0x3A3A40);
        Charcoal = Add("Charcoal", "Trækul", "Holzkohle", ItemKind.Material, ItemLook.Raw, 0x2A2420);
        Nails = Add("Nails", "Søm", "Nägel", ItemKind.Material, ItemLook.Nails, 0x9AA0A8);
        // The fishing rod and oxygen tank are single-stack tools with durability (120 and 600).
        FishingRod = Add("Fishing rod", "Fiskestang", "Angel", ItemKind.Tool, ItemLook.FishingRod, 0x9C6B3A, d => { d.MaxStack = 1; d.Durability = 120; });
        HealthPotion = Add("Health potion", "Livseliksir", "Heiltrank", ItemKind.Medical, ItemLook.Bottle, 0xD02838);
        StaminaPotion = Add("Stamina potion", "Energieliksir", "Ausdauertrank", ItemKind.Medical, ItemLook.Bottle, 0x38B0E0);
        Medicine = Add("Medicine", "Medicin", "Medizin", ItemKind.Medical, ItemLook.Jar, 0xF0F0F0);
        OxygenTank = Add("Oxygen tank", "Iltflaske", "Sauerstoffflasche", ItemKind.Tool, ItemLook.Tank, 0x5A8AB0, d => { d.MaxStack = 1; d.Durability = 600; });
        // The diving mask is head armour (slot 0) with only 0.02 protection.
        DivingMask = Add("Diving mask", "Dykkermaske", "Tauchermaske", ItemKind.Armor, ItemLook.Mask, 0x30B8D0, d =>
        { d.MaxStack = 1; d.ArmorSlot = 0; d.Protect = 0.02f; d.Durability = 500; });
        DiveLight = Add("Diving light", "Undervandslygte", "Tauchlampe", ItemKind.Tool, ItemLook.Lamp, 0xF0C020, d => { d.MaxStack = 1; });
        DiveWatch = Add("Diving watch", "Dykkerur", "Taucheruhr", ItemKind.Tool, ItemLook.Watch, 0x203040, d => { d.MaxStack = 1; });
        TallDoor = Add("Tall door", "Høj dør", "Hohe Tür", ItemKind.Material, ItemLook.Plate, 0x9C6B3A);
        Banana = Add("Banana", "Banan", "Banane", ItemKind.Food, ItemLook.Corn, 0xF0D040);
        Strawberry = Add("Strawberry", "Jordbær", "Erdbeere", ItemKind.Food, ItemLook.Berries, 0xE02838);
        FruitSalad = Add("Fruit salad", "Frugtsalat", "Obstsalat", ItemKind.Food, ItemLook.Bowl, 0xE8A040);
        BananaBread = Add("Banana bread", "Bananbrød", "Bananenbrot", ItemKind.Food, ItemLook.Pie, 0xB07A40);
        // More2 and More3 receive Add as an Adder, so their items continue the same id sequence
        // after BananaBread.
        More2(Add);
        More3(Add);
        // Counts every id handed out from 400, More2 and More3 included.
        MoreCount = id - 400;
    }

    /// <summary>
    /// Returns (hunger, regeneration, protein, carbs) for extension foods, or null for anything
    /// else. It compares against static id fields, so it only gives results after the static
    /// constructor has set them.
    /// </summary>
    public static (int Hunger, float Reg, bool Protein, bool Carbs)? MoreFood(ushort id)
    {
        // The More3 fish are checked first; otherwise the first matching line below decides.
        if (MoreFood3(id) is { } fish) return fish;
        if (id == Berries) return (2, 0.06f, false, false);
        if (id == Tomato || id == Onion) return (2, 0.07f, false, false);
        if (id == Cabbage) return (3, 0.1f, false, false);
        if (id == Corn) return (2, 0.08f, false, true);
        if (id == Pumpkin) return (3, 0.1f, false, false);
        if (id == MushroomStew) return (7, 0.3f, false, false);
        if (id == VegetableSoup) return (8, 0.36f, false, true);
        if (id == FishSoup) return (9, 0.4f, true, true);
        if (id == Porridge) return (6, 0.32f, false, true);
        if (id == RawTrout || id == RawPerch || id == RawSalmon) return (2, 0.08f, true, false);
        if (id == CookedTrout || id == CookedPerch) return (6, 0.3f, true, false);
        if (id == CookedSalmon) return (7, 0.34f, true, false);
        if (id == Egg) return (1, 0.04f, true, false);
        if (id == FriedEgg) return (4, 0.16f, true, false);
        if (id == Cheese) return (4, 0.18f, true, false);
        if (id == Milk) return (3, 0.12f, false, false);
        if (id == Juice) return (3, 0.08f, false, false);
        if (id == Jam) return (4, 0.12f, false, false);
        if (id == ApplePie) return (9, 0.38f, false, true);
        if (id == Cookie) return (2, 0.06f, false, true);
        if (id == Sandwich) return (8, 0.36f, true, true);
        if (id == Salad) return (5, 0.2f, false, false);
        if (id == Pancakes) return (7, 0.3f, false, true);
        if (id == RoastCorn) return (5, 0.2f, false, true);
        if (id == Banana) return (3, 0.12f, false, true);
        if (id == Strawberry) return (2, 0.06f, false, false);
        if (id == FruitSalad) return (7, 0.3f, false, false);
        if (id == BananaBread) return (8, 0.36f, false, true);
        return null;
    }

    /// <summary>
    /// Burn time for an item used as fuel; the first matching rule wins, and 0 means the item
    /// cannot be burned.
    /// </summary>
    public static float FuelTime(ushort id)
    {
        if (id == Coal) return 90f;
        // A coal block burns 810, nine times a piece of coal's 90.
        if (id == Blocks.CoalBlock) return 810f;
        if (id == Charcoal) return 80f;
        // IsBlockId is tested before IsLog and IsPlanks, so only ids in the block range reach
        // those checks.
        if (Blocks.IsBlockId(id) && Blocks.IsLog(id)) return 30f;
        if (Blocks.IsBlockId(id) && Blocks.IsPlanks(id)) return 15f;
        if (id == Stick) return 5f;
        if (id is 28 or 36 || id == Blocks.Bookshelf || id == 78) return 15f;
        // Only the four wooden tools listed burn, 10 each; the wooden hoe is not included and gets
        // 0.
        if (id is WoodPickaxe or WoodAxe or WoodShovel or WoodSword) return 10f;
        if (id == Paper || id == Book) return 3f;
        return 0f;
    }

    /// <summary>
    /// Matches the signature of More's local Add, letting that function be passed to More2 and
    /// More3 so they share its id counter.
    /// </summary>
    delegate ushort Adder(string en, string da, string de, ItemKind kind, ItemLook look, uint color,
                          Action<ItemDef>? more = null);

    // Fisk (navnede udvidelser, bagerst i tabellen).
    public static ushort RawCod, RawMackerel, RawHerring, RawPike, RawCarp, RawEel, CaveFish, GoldenCarp;
    // Boss-bytte og minevogn (navnede udvidelser, bagerst i tabellen).
    public static ushort CookedFish, QueenFang, ColossusCore, ColossusHammer, Minecart;
    /// <summary>
    /// k indexes the Blocks2 raws in definition order: 0 bauxite, 1 titanium, 2 cobalt.
    /// </summary>
    public static ushort Raw2Of(int k) => (ushort)(Raw2First + k);
    /// <summary>
    /// Same order as the raws: 0 aluminium, 1 titanium, 2 cobalt.
    /// </summary>
    public static ushort Ingot2Of(int k) => (ushort)(Ingot2First + k);
    /// <summary>
    /// t follows the five-tool order pickaxe, axe, shovel, sword, hoe.
    /// </summary>
    public static ushort TitaniumTool(int t) => (ushort)(Tool2First + t);

    // Titandel (Blocks2-tier): rå bauxit/titan/kobolt, barrer, grafit, rav og titan-værktøj/-pansre.
    static ushort AddAluminiumIngot(Adder A) => A("Aluminium ingot", "Aluminiumsbarre", "Aluminiumbarren", ItemKind.Material, ItemLook.Ingot, 0xC8D0D8);
    /// <summary>
    /// Defines the Blocks2-tier items through the shared adder: three raws, three ingots, graphite,
    /// amber, five titanium tools and four titanium armour pieces, in that order.
    /// </summary>
    static void More2(Adder A)
    {
        // Only the first raw and the first ingot are stored; Raw2Of and Ingot2Of reach the rest by
        // offset, so the three stay adjacent.
        Raw2First = A("Raw bauxite", "Rå bauxit", "Rohbauxit", ItemKind.Material, ItemLook.Raw, 0xC0703A);
        A("Raw titanium", "Rå titan", "Rohtitan", ItemKind.Material, ItemLook.Raw, 0xB8C4D8);
        A("Raw cobalt", "Rå kobolt", "Rohkobalt", ItemKind.Material, ItemLook.Raw, 0x2858D8);
        // The aluminium ingot is defined through a helper, but it still draws the next id from the
        // same adder.
        Ingot2First = AddAluminiumIngot(A);
        A("Titanium ingot", "Titanbarre", "Titanbarren", ItemKind.Material, ItemLook.Ingot, 0x9AA6B8);
        A("Cobalt ingot", "Koboltbarre", "Kobaltbarren", ItemKind.Material, ItemLook.Ingot, 0x3A5AC8);
        Graphite = A("Graphite", "Grafit", "Graphit", ItemKind.Material, ItemLook.Flint, 0x303034);
        Amber = A("Amber", "Rav", "Bernstein", ItemKind.Material, ItemLook.Gem, 0xE89820);
        // Titanværktøj: skade = grundskade + 1.5, holdbarhed 1400.
        string[] toolEn = { "pickaxe", "axe", "shovel", "sword", "hoe" };
        string[] toolDa = { "hakke", "økse", "skovl", "sværd", "lugejern" };
        string[] toolDe = { "spitzhacke", "axt", "schaufel", "schwert", "hacke" };
        ToolKind[] kinds = { ToolKind.Pickaxe, ToolKind.Axe, ToolKind.Shovel, ToolKind.Sword, ToolKind.Hoe };
        ItemLook[] toolLooks = { ItemLook.Pickaxe, ItemLook.Axe, ItemLook.Shovel, ItemLook.Sword, ItemLook.Hoe };
        float[] baseDmg = { 4, 5, 2.5f, 7, 2 };
        for (int t = 0; t < 5; t++)
        {
            int k = t;
            // Titanium tools use speed 8.5 (1.5 for the sword) and base damage + 1.5, e.g. sword 7
            // + 1.5 = 8.5 with reach 3.5.
            var id = A("Titanium " + toolEn[t], "Titan" + toolDa[t], "Titan" + toolDe[t],
                        t == 3 ? ItemKind.Weapon : ItemKind.Tool, toolLooks[t], 0x9AA6B8,
                        d => { d.Tool = kinds[k]; d.Speed = (k == 3 ? 1.5f : 8.5f); d.Durability = 1400; d.MaxStack = 1; d.Damage = baseDmg[k] + 1.5f; if (k == 3) d.Reach = 3.5f; });
            // Only the pickaxe's id is kept; TitaniumTool adds the tool index to it.
            if (t == 0) Tool2First = id;
        }
        string[] armEn = { "helmet", "chestplate", "leggings", "boots" };
        string[] armDa = { "hjelm", "brystplade", "bukser", "støvler" };
        string[] armDe = { "helm", "brustplatte", "hose", "stiefel" };
        float[] partK = { 0.8f, 1.6f, 1.3f, 0.6f };
        ItemLook[] armLooks = { ItemLook.Helmet, ItemLook.Chest, ItemLook.Legs, ItemLook.Boots };
        for (int n = 0; n < 4; n++)
        {
            int slot = n;
            // Protection is 0.15 × slot factor, e.g. chestplate 0.15 × 1.6 = 0.24, each piece with
            // durability 700.
            var id = A("Titanium " + armEn[n], "Titan" + armDa[n], "Titan" + armDe[n], ItemKind.Armor, armLooks[n], 0x9AA6B8, d => { d.ArmorSlot = slot; d.Protect = 0.15f * partK[slot]; d.MaxStack = 1; d.Durability = 700; });
            if (n == 0) Armor2First = id;
        }
    }

    /// <summary>
    /// Returns null for anything outside the Blocks2 ores; otherwise it maps the ore's key to its
    /// drop.
    /// </summary>
    static (ushort Item, int Count)? MoreDrop2(ushort block)
    {
        if (!Blocks.IsOre2(block)) return null;
        // The offset from Ore2First indexes OreList2; graphite drops two, and any key not listed,
        // amber included, falls to the default arm and drops one Amber.
        return Blocks.OreList2[block - Blocks.Ore2First].Item1 switch
        {
            "bauxite" => (Raw2Of(0), 1),
            "titanium" => (Raw2Of(1), 1),
            "cobalt" => (Raw2Of(2), 1),
            "graphite" => (Graphite, 2),
            _ => (Amber, 1),
        };
    }

    // Fiskearter: vandtype, vægtinterval og hyppighed.
    public sealed record FishKind(ushort Item, int Water, float MinKg, float MaxKg, double Common);
    /// <summary>
    /// Empty until More3 fills it during the static constructor; CatchFish and FishOf read only
    /// this array.
    /// </summary>
    public static FishKind[] Fish = Array.Empty<FishKind>();
    /// <summary>
    /// Returns the first matching entry; RawEel and GoldenCarp appear twice, so their freshwater
    /// entry is the one found.
    /// </summary>
    public static FishKind? FishOf(ushort item) => Array.Find(Fish, f => f.Item == item);
    // kg vægtes mod den lette ende (^3) — store fisk er sjældne.
    public static (ushort, float) CatchFish(int water, Random r)
    {
        // A water code with no entries leaves band empty, and band[^1] on the next lines then
        // throws, so only codes present in Fish work.
        var band = Array.FindAll(Fish, f => f.Water == water);
        double sum = 0; foreach (var f in band) sum += f.Common;
        // Weighted pick: a uniform value in [0, sum) is reduced by each weight in array order
        // until it reaches zero or below; the last kind is preset for float rounding at the top
        // end.
        double pick = r.NextDouble() * sum; var kind = band[^1];
        // Example: cave water has CaveFish 6 and RawEel 2 (sum 8); pick 6.5 leaves 0.5 after the
        // first entry, then −1.5, so an eel is chosen.
        foreach (var f in band) if ((pick -= f.Common) <= 0) { kind = f; break; }
        // Cubing a uniform value skews weight toward MinKg; example: a cod with bias 0.6 gives 0.5
        // + 14.5 × 0.216 = 3.632, rounded to 3.63 kg.
        double bias = r.NextDouble(); return (kind.Item, MathF.Round((float)(kind.MinKg + (kind.MaxKg - kind.MinKg) * bias * bias * bias), 2));
    }

    /// <summary>
    /// Adds the named fish, boss loot and minecart through the shared adder, then builds the Fish
    /// table from the ids just assigned, so it must run after every fish id is set.
    /// </summary>
    static void More3(Adder A)
    {
        // Sea and fresh water share RawSalmon, RawTrout and RawPerch from More; only these new
        // species get ids here.
        RawCod = A("Raw cod", "Rå torsk", "Roher Kabeljau", ItemKind.Food, ItemLook.Fish, 0x9A9070);
        RawMackerel = A("Raw mackerel", "Rå makrel", "Rohe Makrele", ItemKind.Food, ItemLook.Fish, 0x3A7A70);
        RawHerring = A("Raw herring", "Rå sild", "Roher Hering", ItemKind.Food, ItemLook.Fish, 0xA8B4C0);
        RawPike = A("Raw pike", "Rå gedde", "Roher Hecht", ItemKind.Food, ItemLook.Fish, 0x5A7040);
        RawCarp = A("Raw carp", "Rå karpe", "Roher Karpfen", ItemKind.Food, ItemLook.Fish, 0xA08040);
        RawEel = A("Raw eel", "Rå ål", "Roher Aal", ItemKind.Food, ItemLook.Fish, 0x40382C);
        CaveFish = A("Pale cave fish", "Bleg hulefisk", "Blasser Höhlenfisch", ItemKind.Food, ItemLook.Fish, 0xE8D8D0);
        GoldenCarp = A("Golden carp", "Guldkarpe", "Goldkarpfen", ItemKind.Food, ItemLook.Fish, 0xF0B820);
        CookedFish = A("Fried fish", "Stegt fisk", "Gebratener Fisch", ItemKind.Food, ItemLook.Fish, 0xB8804A);
        // Boss-bytte: dronningens hugtand og kolossens kerne/hammer.
        QueenFang = A("Queen's fang", "Dronningens hugtand", "Zahn der Königin", ItemKind.Weapon, ItemLook.Sting, 0x6A2A3A, d =>
        { d.Tool = ToolKind.Sword; d.Speed = 1.5f; d.Durability = 900; d.MaxStack = 1; d.Damage = 8.5f; d.Reach = 3.5f; });
        // A material only; the other boss drops are swords with their own damage and reach.
        ColossusCore = A("Colossus core", "Kolossens kerne", "Kern des Kolosses", ItemKind.Material, ItemLook.Gem, 0xFF8A20);
        // Strongest melee item defined here: damage 11 with durability 1600, though reach is 3.2
        // rather than 3.5.
        ColossusHammer = A("Colossus hammer", "Kolos-hammer", "Kolosshammer", ItemKind.Weapon, ItemLook.Hammer, 0x707070, d =>
        { d.Tool = ToolKind.Sword; d.Speed = 1.5f; d.Durability = 1600; d.MaxStack = 1; d.Damage = 11f; d.Reach = 3.2f; });
        // Minevognen.
        Minecart = A("Minecart", "Minevogn", "Lore", ItemKind.Minecart, ItemLook.Boat, 0x6A6E74, d => { d.MaxStack = 1; });

        // Vandtype (0 hav, 1 ferskvand, 2 hule), vægt (kg) og hyppighed per art.
        Fish = new[]{
            // havet: torsk, makrel, sild og laks
            new FishKind(RawCod, 0, 0.5f, 15f, 3), new FishKind(RawMackerel, 0, 0.2f, 1.5f, 4),
            new FishKind(RawHerring, 0, 0.05f, 0.45f, 5),
            new FishKind(RawSalmon, 0, 1f, 14f, 2), new FishKind(RawTrout, 1, 0.3f, 5f, 4),
            new FishKind(RawPerch, 1, 0.1f, 1.8f, 5), new FishKind(RawPike, 1, 0.5f, 16f, 2),
            new FishKind(RawCarp, 1, 0.5f, 22f, 2.5), new FishKind(RawEel, 1, 0.2f, 3f, 1.2),
            new FishKind(CaveFish, 2, 0.05f, 0.6f, 6), new FishKind(RawEel, 2, 0.2f, 3f, 2),
            // guldkarpen: sjælden i ferskvand og havet
            new FishKind(GoldenCarp, 1, 0.3f, 3f, 0.12), new FishKind(GoldenCarp, 0, 0.3f, 3f, 0.06)};
    }

    /// <summary>
    /// Covers only the fish added in More3: the six raw kinds share (2, 0.08), the cave fish gives
    /// 1, the golden carp 3 and fried fish 6, all counted as protein.
    /// </summary>
    static (int Hunger, float Reg, bool Protein, bool Carbs)? MoreFood3(ushort id)
        => (id == RawCod || id == RawMackerel || id == RawHerring || id == RawPike || id == RawCarp || id == RawEel) ? (2, 0.08f, true, false) :
           id == CaveFish ? (1, 0.05f, true, false) : id == GoldenCarp ? (3, 0.1f, true, false) :
           id == CookedFish ? (6, 0.3f, true, false) : null;

    /// <summary>
    /// Every definition in this class passes through here; it builds a fresh ItemDef with id,
    /// English and Danish names and kind, and leaves other fields to the optional callback.
    /// </summary>
    internal static void Define(ushort id, string en, string da, ItemKind kind, Action<ItemDef>? more = null)
    {
        var def = new ItemDef { Id = id, Name = en, NameDa = da, Kind = kind };
        // The callback runs before the entry is stored, so the table never holds a half-configured
        // definition.
        more?.Invoke(def);
        // The indexer replaces any definition already stored under this id.
        Defs[id] = def;
    }
}
