/*
 * Builds one static recipe table and answers whether, and with what result, a recipe can be
 * crafted from an inventory. The static constructor registers recipes in a fixed order: a
 * hand-written list, then the generated bulk from More, which calls More2 partway through, then a
 * short tail. Every entry passes through Define, which appends a Recipe to All. More and More2
 * receive Define wrapped in the Rec delegate and derive most ids as a family's first id plus a
 * loop index into material tables on Blocks and Items. CanCraft checks knowledge flags, stations
 * and input counts, and Craft reuses that check before removing inputs and adding the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LateCraft.Core;

public static class Recipes
{
    /// <summary>
    /// Holds every registered recipe in registration order, with no de-duplication. One output id
    /// may appear in several entries, such as 352 in two consecutive calls or charcoal once per
    /// wood type, so a lookup by output must consider each match. The static constructor fills it
    /// before any member of Recipes is first used.
    /// </summary>
    public static readonly List<Recipe> All = new();
    static Recipes()
    {
        // Each call reads: output id, count produced, required knowledge flags, needs a table,
        // needs a furnace, then one or more (input id, count) pairs.
        Define(8, 4, 0, false, false, (6, 1));
        Define(8, 4, 0, false, false, (22, 1));
        Define(8, 4, 0, false, false, (24, 1));
        Define(8, 4, 0, false, false, (20, 1));
        Define(8, 4, 0, false, false, (37, 1));
        Define(256, 4, 0, false, false, (8, 2));
        // A knowledge value of 0, as in the lines above, passes the CanCraft mask test for any
        // known set.
        Define(28, 1, Knowledge.Woodwork, false, false, (8, 4));
        Define(35, 4, 0, false, false, (272, 1), (256, 1));
        Define(257, 1, Knowledge.Woodwork, true, false, (8, 3), (256, 2));
        Define(260, 1, Knowledge.Woodwork, true, false, (8, 3), (256, 2));
        Define(263, 1, Knowledge.Woodwork, true, false, (8, 1), (256, 2));
        Define(266, 1, Knowledge.Woodwork, true, false, (8, 2), (256, 1));
        // Combined flags require both kinds of knowledge, so CanCraft fails if only one of them is
        // known.
        Define(269, 1, Knowledge.Woodwork | Knowledge.Stonework, true, false, (256, 3), (9, 1));
        Define(258, 1, Knowledge.Stonework, true, false, (9, 3), (256, 2));
        Define(261, 1, Knowledge.Stonework, true, false, (9, 3), (256, 2));
        Define(264, 1, Knowledge.Stonework, true, false, (9, 1), (256, 2));
        Define(267, 1, Knowledge.Stonework, true, false, (9, 2), (256, 1));
        Define(29, 1, Knowledge.Stonework, true, false, (9, 8));
        Define(36, 1, Knowledge.Woodwork, true, false, (8, 8));
        Define(259, 1, Knowledge.Metallurgy, true, false, (273, 3), (256, 2));
        Define(262, 1, Knowledge.Metallurgy, true, false, (273, 3), (256, 2));
        Define(265, 1, Knowledge.Metallurgy, true, false, (273, 1), (256, 2));
        Define(268, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 2), (256, 1));
        Define(270, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 1), (256, 3));
        Define(271, 1, Knowledge.Firearms, true, false, (273, 6), (274, 2), (8, 1));
        Define(279, 8, Knowledge.Firearms, true, false, (274, 1), (278, 1));
        // Furnace recipes set the last flag true and the table flag false, so they depend only on
        // being near a furnace.
        Define(273, 1, Knowledge.Metallurgy, false, true, (11, 1), (272, 1));
        Define(274, 1, Knowledge.Metallurgy, false, true, (41, 1), (272, 1));
        Define(275, 1, Knowledge.Metallurgy, false, true, (12, 1), (272, 1));
        Define(278, 2, Knowledge.Chemistry, false, true, (277, 1), (272, 1));
        Define(30, 1, Knowledge.Stonework, false, true, (4, 1), (272, 1));
        Define(282, 1, 0, false, true, (294, 1), (272, 1));
        Define(281, 2, 0, false, true, (304, 3));
        Define(291, 1, Knowledge.Stonework, true, false, (9, 1), (256, 1));
        Define(297, 1, Knowledge.Stonework, true, false, (9, 4), (256, 2));
        Define(292, 1, Knowledge.Metallurgy, true, false, (273, 2), (295, 1));
        Define(293, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 5), (256, 2));
        Define(283, 1, Knowledge.Metallurgy, true, false, (275, 3), (256, 2));
        Define(284, 1, Knowledge.Metallurgy, true, false, (275, 3), (256, 2));
        Define(285, 1, Knowledge.Metallurgy, true, false, (275, 1), (256, 2));
        Define(286, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (275, 2), (256, 1));
        Define(287, 1, Knowledge.Smithing, true, false, (276, 3), (256, 2));
        Define(288, 1, Knowledge.Smithing, true, false, (276, 3), (256, 2));
        Define(289, 1, Knowledge.Smithing, true, false, (276, 1), (256, 2));
        Define(290, 1, Knowledge.Smithing, true, false, (276, 2), (256, 1));
        Define(43, 1, 0, false, false, (296, 4));
        Define(52, 1, Knowledge.Smithing, true, false, (276, 2), (9, 4), (295, 1));
        // armor: 5/8/7/4 of the material per piece
        var armor = new (ushort Item, Knowledge Needs)[] { (295, Knowledge.None), (273, Knowledge.Metallurgy), (275, Knowledge.Metallurgy), (276, Knowledge.Smithing) };
        // pieceCost is indexed by piece k and armor by material m, so the ids run four per
        // material from 316 through 331. Example: m = 2, k = 1 gives id 316 + 8 + 1 = 325, made
        // from 8 of item 275 with Metallurgy.
        int[] pieceCost = { 5, 8, 7, 4 };
        for (int m = 0; m < 4; m++)
            for (int k = 0; k < 4; k++)
                Define((ushort)(316 + m * 4 + k), 1, armor[m].Needs, true, false, (armor[m].Item, pieceCost[k]));
        Define(62, 1, Knowledge.Woodwork, true, false, (8, 6));
        Define(68, 4, Knowledge.Stonework, true, false, (30, 2), (256, 2));
        Define(78, 4, Knowledge.Woodwork, true, false, (8, 2), (256, 4));
        Define(69, 2, Knowledge.Metallurgy, true, false, (273, 3));
        Define(70, 1, Knowledge.Metallurgy, true, false, (273, 3), (274, 2));
        // Named constants from Blocks mix with literal ids here, because Define only needs a
        // ushort for each id.
        Define(Blocks.WindFanFirst, 1, Knowledge.Metallurgy, true, false, (273, 4), (274, 3));
        Define(Blocks.WaterTurbine, 1, Knowledge.Metallurgy, true, false, (273, 4), (274, 3), (8, 4));
        Define(Blocks.HangingLamp, 2, Knowledge.Metallurgy, true, false, (273, 1), (30, 1), (274, 1));
        Define(Blocks.CableWall, 4, Knowledge.Metallurgy, true, false, (Blocks.StoneBricks, 4), (274, 1));
        Define(71, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 8), (274, 4), (29, 1));
        Define(73, 8, Knowledge.Metallurgy, true, false, (274, 1));
        Define(74, 1, Knowledge.Metallurgy, true, false, (30, 1), (274, 1), (272, 1));
        Define(76, 2, Knowledge.Metallurgy, true, false, (9, 1), (256, 1), (274, 1));
        Define(336, 1, 0, false, true, (335, 1));
        Define(346, 1, 0, false, true, (345, 1), (272, 1));
        Define(348, 1, 0, false, true, (347, 1));
        // Output 352 gets two entries with different first inputs, so either input can be used,
        // and both stay in All.
        Define(352, 1, 0, false, true, (349, 1), (272, 1));
        Define(352, 1, 0, false, true, (350, 1), (272, 1));
        Define(347, 1, 0, false, false, (351, 1));
        Define(337, 2, 0, false, false, (43, 1));
        Define(338, 1, Knowledge.Woodwork, true, false, (256, 3), (337, 3));
        Define(339, 1, Knowledge.Woodwork | Knowledge.Stonework, true, false, (8, 2), (256, 2), (337, 4));
        Define(340, 1, Knowledge.Smithing, true, false, (311, 3), (295, 2), (337, 4), (273, 1));
        Define(341, 6, Knowledge.Woodwork, false, false, (256, 2), (296, 1));
        Define(342, 6, Knowledge.Stonework, true, false, (256, 2), (296, 1), (9, 1));
        Define(344, 6, Knowledge.Woodwork, true, false, (256, 2), (296, 1), (311, 1));
        Define(343, 8, Knowledge.Metallurgy, true, false, (256, 2), (296, 1), (273, 1));
        Define(315, 1, Knowledge.Metallurgy, true, false, (274, 2), (273, 1), (30, 1));
        Define(312, 1, Knowledge.Woodwork, true, false, (8, 5));
        Define(313, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 6), (8, 4), (295, 2), (272, 2));
        Define(56, 4, Knowledge.Smithing, true, false, (273, 3));
        Define(306, 3, 0, false, false, (43, 1));
        // Knowledge 0 with the table flag set means only a table is needed.
        Define(307, 1, 0, true, false, (27, 1), (40, 1), (305, 1));
        Define(308, 1, Knowledge.Metallurgy, true, false, (273, 2), (256, 1));
        Define(309, 1, Knowledge.Smithing, true, false, (273, 3), (295, 1), (256, 1));
        Define(310, 1, Knowledge.Smithing, true, false, (273, 4), (295, 2));

        // More receives Define wrapped in Rec, so its calls land in All exactly like the ones
        // here. It runs between the literal list above and the five recipes below, which fixes
        // their relative order in All.
        More(new Rec(Define)); // the wide web
        Define(298, 1, Knowledge.Woodwork, true, false, (8, 2), (256, 2));
        Define(299, 1, Knowledge.Stonework, true, false, (9, 2), (256, 2));
        Define(300, 1, Knowledge.Metallurgy, true, false, (273, 2), (256, 2));
        Define(301, 1, Knowledge.Metallurgy, true, false, (275, 2), (256, 2));
        Define(302, 1, Knowledge.Smithing, true, false, (276, 2), (256, 2));
    }
    /// <summary>
    /// A recipe is craftable only if four conditions hold. Every flag in r.Needs must also be in
    /// known. The table and furnace flags must be met by the stations the player is near. The
    /// inventory must hold at least Count of each input. Example: Needs = Metallurgy | Smithing
    /// with known = Metallurgy masks to Metallurgy alone, which differs from Needs, so the result
    /// is false.
    /// </summary>
    public static bool CanCraft(Recipe r, Inventory inv, Knowledge known, bool nearTable, bool nearFurnace) =>
        (known & r.Needs) == r.Needs && (!r.NeedsTable || nearTable) && (!r.NeedsFurnace || nearFurnace) && r.Inputs.All(i => inv.CountOf(i.Item) >= i.Count);
    /// <summary>
    /// Returns false and leaves the inventory untouched when CanCraft fails. Otherwise it consumes
    /// the inputs, adds OutputCount of Output, and reports through left whatever Inventory.Add
    /// returns.
    /// </summary>
    public static bool Craft(Recipe r, Inventory inv, Knowledge known, bool nearTable, bool nearFurnace, out int left)
    {
        // left is assigned first because an out parameter must be set on every return path,
        // including the early false.
        left = 0; if (!CanCraft(r, inv, known, nearTable, nearFurnace)) return false;
        // Inputs are taken only after the full check has passed, so a failing recipe consumes
        // nothing.
        foreach (var (id, n) in r.Inputs) inv.Take(id, n);
        // The result of Add is passed back unchanged as left, and Craft reports true whatever that
        // value is.
        left = inv.Add(r.Output, r.OutputCount); return true;
    }
    /// <summary>
    /// The params array is stored as the recipe's Inputs and the entry goes to the end of All;
    /// nothing checks for an existing recipe with the same output.
    /// </summary>
    internal static void Define(ushort output, int n, Knowledge needs, bool table, bool furnace, params (ushort Id, int N)[] inputs)
    {
        All.Add(new Recipe { Output = output, OutputCount = n, Needs = needs, NeedsTable = table, NeedsFurnace = furnace, Inputs = inputs });
    }
    /// <summary>The wide web: each knowledge gates plausible lineage.</summary>
    delegate void Rec(ushort output, int n, Knowledge needs, bool table, bool furnace, params (ushort Id, int N)[] inputs);
    /// <summary>
    /// Generates recipe families from the material tables on Blocks and Items through the delegate
    /// R. Ids are a family's first id plus a loop index, so each loop relies on a table and its
    /// first id listing materials in the same order.
    /// </summary>
    static void More(Rec R)
    {
        // Finds a color's position in Blocks.Colors by the first tuple element. That index is what
        // DyeOf and the per-color id offsets below use.
        int Col(string key) => Array.FindIndex(Blocks.Colors, c => c.Item1 == key);
        for (int s = 0; s < Blocks.Stones.Length; s++)
        {
            // Each stone chains through three forms at a table: 4 of form 0 give 4 of form 1, and
            // 4 of form 1 give 4 of form 2.
            R(Blocks.StoneOf(s, 1), 4, Knowledge.Stonework, true, false, (Blocks.StoneOf(s, 0), 4));
            R(Blocks.StoneOf(s, 2), 4, Knowledge.Stonework, true, false, (Blocks.StoneOf(s, 1), 4));
        }
        R(Blocks.StoneBricks, 4, Knowledge.Stonework, true, false, (9, 4));
        R(Blocks.CrackedBricks, 1, Knowledge.Stonework, false, true, (Blocks.StoneBricks, 1)); // smelt
        R(Items.ClayBall, 4, 0, false, false, (32, 1));
        R(Items.Brick, 1, Knowledge.Stonework, false, true, (Items.ClayBall, 1)); // smelt
        R(Blocks.Bricks, 1, Knowledge.Stonework, true, false, (Items.Brick, 4));
        R(Blocks.Thatch, 1, 0, false, false, (304, 4));
        R(Items.Flint, 1, 0, false, false, (15, 3));
        // raw-metal smelts (furnace)
        for (int i = 0; i < Items.RawMetals.Length; i++)
            R(Items.IngotOf(Items.RawMetals[i]), 1, Knowledge.Metallurgy, false, true, ((ushort)(Items.RawFirst + i), 1), (272, 1));
        // With the loop above, each raw metal gets two smelt recipes that differ only in fuel,
        // item 272 or Charcoal. The raw item id is RawFirst plus the metal's index in RawMetals.
        for (int i = 0; i < Items.RawMetals.Length; i++)
            R(Items.IngotOf(Items.RawMetals[i]), 1, Knowledge.Metallurgy, false, true, ((ushort)(Items.RawFirst + i), 1), (Items.Charcoal, 1));
        // These alloys yield 4 ingots from 4 inputs: 3 of item 274 plus 1 ingot of the second
        // metal.
        R(Items.IngotOf("bronze"), 4, Knowledge.Metallurgy | Knowledge.Smithing, false, true, (274, 3), (Items.IngotOf("tin"), 1));
        R(Items.IngotOf("brass"), 4, Knowledge.Metallurgy | Knowledge.Smithing, false, true, (274, 3), (Items.IngotOf("zinc"), 1));
        R(Items.IngotOf("steel"), 2, Knowledge.Metallurgy | Knowledge.Smithing, false, true, (273, 2), (272, 2));
        // nugget <-> ingot
        for (int m = 0; m < Items.NuggetMetals.Length; m++)
        {
            // Nugget ids run from NuggetFirst in NuggetMetals order, while the ingot is looked up
            // by the metal's name.
            ushort ing = Items.IngotOf(Items.NuggetMetals[m]); ushort nug = (ushort)(Items.NuggetFirst + m);
            // This pair converts both ways at 9 nuggets per ingot, and neither direction needs a
            // station.
            R(nug, 9, Knowledge.Metallurgy, false, false, (ing, 1));
            R(ing, 1, Knowledge.Metallurgy, false, false, (nug, 9));
        }
        // metal / gem blocks and back
        for (int m = 0; m < Blocks.Metals.Length; m++)
        {
            ushort ing = Items.IngotOf(Blocks.Metals[m].Item1); ushort blk = (ushort)(Blocks.MetalBlockFirst + m);
            // Packing 9 ingots into a block needs a table, but unpacking the block back into 9
            // ingots needs no station.
            R(blk, 1, Knowledge.Metallurgy, true, false, (ing, 9));
            R(ing, 9, Knowledge.Metallurgy, false, false, (blk, 1));
        }
        for (int g = 0; g < Blocks.Gems.Length; g++)
        {
            // Gems use the same 9-for-1 round trip, gated by Smithing instead of Metallurgy.
            ushort gem = Items.GemOf(Blocks.Gems[g].Item1); ushort blk = (ushort)(Blocks.GemBlockFirst + g);
            R(blk, 1, Knowledge.Smithing, true, false, (gem, 9));
            R(gem, 9, Knowledge.Smithing, false, false, (blk, 1));
        }
        // processed: plate x1 table (2 ingots), rod x2 table (1 ingot), gear from 2 plates + a rod or 1 ingot.
        for (int m = 0; m < Items.PlateMetals.Length; m++) R((ushort)(Items.PlateFirst + m), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.IngotOf(Items.PlateMetals[m]), 2));
        // One ingot makes two rods at a table, with rod ids following RodMetals order from
        // RodFirst.
        for (int m = 0; m < Items.RodMetals.Length; m++) R((ushort)(Items.RodFirst + m), 2, Knowledge.Metallurgy, true, false, (Items.IngotOf(Items.RodMetals[m]), 1));
        for (int m = 0; m < Items.GearMetals.Length; m++)
        {
            string met = Items.GearMetals[m];
            // pl and rd locate the gear metal in the plate and rod tables, because plate and rod
            // ids are offsets into those tables, not into GearMetals.
            int pl = Array.IndexOf(Items.PlateMetals, met), rd = Array.IndexOf(Items.RodMetals, met);
            // A gear takes 2 plates plus one more input: a rod when the metal has a rod entry (rd
            // >= 0), otherwise one ingot of the metal. Example: a metal at rod index 3 uses
            // (RodFirst + 3, 1).
            R((ushort)(Items.GearFirst + m), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, ((ushort)(Items.PlateFirst + pl), 2), rd >= 0 ? ((ushort)(Items.RodFirst + rd), 1) : (Items.IngotOf(met), 1));
        }
        R(Items.Nails, 8, Knowledge.Metallurgy, true, false, (273, 1));
        { int[] nd = { 3, 3, 1, 2, 2 }, cd = { 2, 2, 2, 1, 2 }, ad = { 5, 8, 7, 4 };
          // nd and cd give, for tool shape k, the ingot count and the count of item 256. For k = 2
          // that is 1 ingot and 2 of item 256. ToolOf maps metal and shape to the output id.
          for (int m = 0; m < Items.ToolMetals.Length; m++)
              for (int k = 0; k < 5; k++) R(Items.ToolOf(m, k), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.IngotOf(Items.ToolMetals[m].Item1), nd[k]), (256, cd[k]));
          // Metal armor ids run four per metal from ArmorFirst, and ad gives the ingot cost of
          // each piece.
          for (int m = 0; m < Items.ArmorMetals.Length; m++) for (int k = 0; k < 4; k++) R((ushort)(Items.ArmorFirst + m * 4 + k), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.IngotOf(Items.ArmorMetals[m].Item1), ad[k])); }
        // wood family
        for (int w = 0; w < Blocks.Woods.Length; w++)
        {
            // Each wood's form 0 splits into 4 of form 2. Form 2 then feeds the shared outputs 256
            // and 8, so those two outputs get one recipe per wood type.
            R(Blocks.WoodOf(w, 2), 4, 0, false, false, (Blocks.WoodOf(w, 0), 1));
            R(256, 4, 0, false, false, (Blocks.WoodOf(w, 2), 2));
            R(8, 1, 0, false, false, (Blocks.WoodOf(w, 2), 1));
            // Charcoal can be made in a furnace from any wood's form 0, and also from the five ids
            // in the next loop.
            R(Items.Charcoal, 1, Knowledge.Woodwork, false, true, (Blocks.WoodOf(w, 0), 1));
        }
        // These are the same five ids that the first five literal recipes in the constructor take
        // as input.
        foreach (ushort f in new ushort[] { 6, 22, 24, 20, 37 })
            R(Items.Charcoal, 1, Knowledge.Woodwork, false, true, (f, 1));
        R(35, 4, 0, false, false, (Items.Charcoal, 1), (256, 1));
        R(Blocks.Bookshelf, 1, Knowledge.Woodwork, true, false, (8, 6), (Items.Book, 3));
        R(Items.Paper, 3, 0, true, false, (Blocks.Reeds, 3));
        R(Items.Book, 1, 0, true, false, (Items.Paper, 3), (295, 1));
        R(Items.Cloth, 2, 0, false, false, (43, 1));
        R(Items.Rope, 1, 0, false, false, (337, 3));
        R(Items.GlassBottle, 3, Knowledge.Stonework, true, false, (30, 1));
        R(Items.FishingRod, 1, Knowledge.Woodwork, true, false, (256, 3), (337, 2));
        // dyes
        R(Items.DyeOf(Col("red")), 2, 0, false, false, (40, 1));
        // A color can have several source recipes, each a separate entry that yields 2 dye.
        R(Items.DyeOf(Col("red")), 2, 0, false, false, (Blocks.Tulip, 1));
        R(Items.DyeOf(Col("red")), 2, 0, false, false, (Items.GemOf("ruby"), 1));
        R(Items.DyeOf(Col("yellow")), 2, 0, false, false, (Blocks.Daisy, 1));
        R(Items.DyeOf(Col("yellow")), 2, 0, false, false, (277, 1));
        R(Items.DyeOf(Col("purple")), 2, 0, false, false, (Blocks.Lavender, 1));
        R(Items.DyeOf(Col("blue")), 2, 0, false, false, (Blocks.Bluebell, 1));
        R(Items.DyeOf(Col("blue")), 2, 0, false, false, (Items.GemOf("sapphire"), 1));
        R(Items.DyeOf(Col("green")), 2, 0, false, false, (19, 1));
        R(Items.DyeOf(Col("black")), 2, 0, false, false, (272, 1));
        R(Items.DyeOf(Col("black")), 2, 0, false, false, (Items.Charcoal, 1));
        R(Items.DyeOf(Col("brown")), 2, 0, false, false, (Blocks.BrownMushroom, 1));
        R(Items.DyeOf(Col("gray")), 2, 0, false, false, (311, 1), (272, 1));
        // Mixed dyes consume two other inputs and return 2. For example, one red and one yellow
        // dye give two orange.
        R(Items.DyeOf(Col("orange")), 2, 0, false, false, (Items.DyeOf(Col("red")), 1), (Items.DyeOf(Col("yellow")), 1));
        R(Items.DyeOf(Col("pink")), 2, 0, false, false, (Items.DyeOf(Col("red")), 1), (311, 1));
        R(Items.DyeOf(Col("lime")), 2, 0, false, false, (Items.DyeOf(Col("green")), 1), (Items.DyeOf(Col("yellow")), 1));
        R(Items.DyeOf(Col("cyan")), 2, 0, false, false, (Items.DyeOf(Col("blue")), 1), (Items.DyeOf(Col("green")), 1));
        R(Items.DyeOf(Col("purple")), 2, 0, false, false, (Items.DyeOf(Col("red")), 1), (Items.DyeOf(Col("blue")), 1));
        // For every color index c, the wool, glass and tile ids are c past their first ids, each
        // dyed with DyeOf(c). Glass needs a table, while tile needs a furnace.
        for (int c = 0; c < Blocks.Colors.Length; c++)
        {
            R((ushort)(Blocks.WoolFirst + c), 1, 0, false, false, (43, 1), (Items.DyeOf(c), 1));
            R((ushort)(Blocks.GlassFirst + c), 4, Knowledge.Stonework, true, false, (30, 4), (Items.DyeOf(c), 1));
            R((ushort)(Blocks.TileFirst + c), 4, Knowledge.Stonework, false, true, (32, 4), (Items.DyeOf(c), 1));
        }
        R(Items.MushroomStew, 1, 0, false, false, (Blocks.RedMushroom, 1), (Blocks.BrownMushroom, 1));
        R(Items.VegetableSoup, 2, 0, false, true, (Items.Tomato, 1), (Items.Onion, 1), (305, 1), (335, 1));
        R(Items.FishSoup, 2, 0, false, true, (Items.RawTrout, 1), (Items.Onion, 1), (335, 1));
        R(Items.FishSoup, 2, 0, false, true, (Items.RawPerch, 1), (Items.Onion, 1), (335, 1));
        R(Items.Porridge, 2, 0, false, true, (304, 3), (Items.Milk, 1));
        R(Items.CookedTrout, 1, 0, false, true, (Items.RawTrout, 1));
        R(Items.CookedPerch, 1, 0, false, true, (Items.RawPerch, 1));
        R(Items.CookedSalmon, 1, 0, false, true, (Items.RawSalmon, 1));
        R(Items.FriedEgg, 1, 0, false, true, (Items.Egg, 1));
        R(Items.Cheese, 1, 0, true, false, (Items.Milk, 2));
        R(Items.Juice, 1, 0, false, false, (Items.Berries, 3), (Items.GlassBottle, 1));
        R(Items.HealthPotion, 1, 0, true, false, (Items.GlassBottle, 1), (40, 2), (Items.Berries, 2));
        R(Items.StaminaPotion, 1, 0, true, false, (Items.GlassBottle, 1), (304, 2), (Items.Berries, 1), (Items.Juice, 1));
        R(Items.Medicine, 2, 0, true, false, (27, 2), (Blocks.RedMushroom, 1), (Items.Paper, 1));
        R(Items.TallDoor, 1, Knowledge.Woodwork, true, false, (62, 1), (8, 3));
        R(Items.FruitSalad, 1, 0, false, false, (Items.Banana, 1), (Items.Strawberry, 2), (280, 1));
        R(Items.BananaBread, 1, 0, false, true, (Items.Banana, 2), (304, 2));
        // concretes (plain, or dyed with one dye of the color)
        for (int c = 0; c < Blocks.Concretes.Length; c++)
        {
            // Item6 of a concrete entry is a color index. A negative value selects the undyed
            // recipe; otherwise one dye of that color is added as a third input. Both forms yield
            // 8.
            int col = Blocks.Concretes[c].Item6;
            if (col < 0) R((ushort)(Blocks.ConcreteFirst + c), 8, Knowledge.Stonework, true, false, (4, 4), (15, 4));
            else R((ushort)(Blocks.ConcreteFirst + c), 8, Knowledge.Stonework, true, false, (4, 4), (15, 4), (Items.DyeOf(col), 1));
        }
        // iron door
        R(Blocks.IronDoorFirst, 1, Knowledge.Metallurgy, true, false, (273, 6));
        // More2 continues with the same delegate, and calling it here places its entries before
        // the fish and tail recipes in All.
        More2(R);
        // Each listed fish gets a cooked recipe and a soup recipe, on top of the soup recipes for
        // trout and perch above.
        foreach (ushort fish in new[] { Items.RawCod, Items.RawMackerel, Items.RawHerring, Items.RawPike, Items.RawCarp, Items.RawEel, Items.CaveFish })
        {
            R(Items.CookedFish, 1, 0, false, true, (fish, 1));
            R(Items.FishSoup, 2, 0, false, true, (fish, 1), (Items.Onion, 1), (335, 1));
        }
        R(Items.ColossusHammer, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.ColossusCore, 1), (273, 4), (256, 2));
        R(Blocks.Rail, 16, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 6), (256, 1));
        R(Blocks.PowerRail, 6, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (275, 2), (273, 4), (274, 1), (256, 1));
        R(Items.Minecart, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (273, 5));
        R(Blocks.Ladder, 3, Knowledge.Woodwork, true, false, (256, 7));
        // StairOf's first argument selects the stair kind. Kinds 0 to 2 are made here, and More2
        // numbers further kinds from StairKinds.Length.
        R(Blocks.StairOf(0, 0, false), 4, Knowledge.Woodwork, true, false, (8, 6));
        R(Blocks.StairOf(1, 0, false), 4, Knowledge.Stonework, true, false, (9, 6));
        R(Blocks.StairOf(2, 0, false), 4, Knowledge.Stonework, true, false, (Blocks.StoneBricks, 6));
        R(Items.OxygenTank, 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.IngotOf("steel"), 4), (273, 1));
        R(Items.DivingMask, 1, Knowledge.Metallurgy, true, false, (30, 2), (295, 2), (Items.Rope, 1));
        R(Items.DiveLight, 1, Knowledge.Metallurgy, true, false, (273, 2), (30, 1), (274, 1), (35, 1));
        R(Items.DiveWatch, 1, Knowledge.Metallurgy, true, false, (275, 1), (30, 1), (295, 1));
        R(Items.Jam, 1, 0, false, true, (Items.Berries, 4), (Items.GlassBottle, 1));
        R(Items.ApplePie, 1, 0, false, true, (280, 2), (304, 1), (Items.Egg, 1));
        R(Items.Cookie, 6, 0, false, true, (304, 2), (Items.Egg, 1));
        R(Items.Sandwich, 1, 0, false, false, (281, 1), (Items.Cheese, 1), (Items.Tomato, 1));
        R(Items.Salad, 1, 0, false, false, (Items.Cabbage, 1), (Items.Tomato, 1), (Items.Onion, 1));
        R(Items.Pancakes, 2, 0, false, true, (304, 2), (Items.Milk, 1), (Items.Egg, 1));
        R(Items.RoastCorn, 1, 0, false, true, (Items.Corn, 1));
    }
    /// <summary>
    /// Adds the second metal table, a tier of tools and armor from Ingot2Of(1), more storage blocks
    /// and the second stone table, using the same R delegate as More.
    /// </summary>
    static void More2(Rec R)
    {
        for (int i = 0; i < Blocks.Metals2.Length; i++)
        {
            // Smelting the entry named "titanium" costs 2 fuel instead of 1, for both fuel
            // alternatives.
            int fuel = Blocks.Metals2[i].Item1 == "titanium" ? 2 : 1;
            // As in More, each raw item gets two smelt entries, one with item 272 and one with
            // Charcoal as fuel.
            R(Items.Ingot2Of(i), 1, Knowledge.Metallurgy, false, true, (Items.Raw2Of(i), 1), (272, fuel));
            R(Items.Ingot2Of(i), 1, Knowledge.Metallurgy, false, true, (Items.Raw2Of(i), 1), (Items.Charcoal, fuel));
            // This is the same 9-ingot block round trip as the first metal table, with ids offset
            // from Metal2First.
            R((ushort)(Blocks.Metal2First + i), 1, Knowledge.Metallurgy, true, false, (Items.Ingot2Of(i), 9));
            R(Items.Ingot2Of(i), 9, Knowledge.Metallurgy, false, false, ((ushort)(Blocks.Metal2First + i), 1));
        }
        // titanium tier: the five tools + the four armor (reusing the shapes)
        { int[] nd = { 3, 3, 1, 2, 2 }, cd = { 2, 2, 2, 1, 2 }, ad = { 5, 8, 7, 4 };
          // The tools and armor reuse the nd, cd and ad cost shapes from More, with every piece
          // made from Ingot2Of(1).
          for (int k = 0; k < 5; k++) R(Items.TitaniumTool(k), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.Ingot2Of(1), nd[k]), (256, cd[k]));
          for (int k = 0; k < 4; k++) R((ushort)(Items.Armor2First + k), 1, Knowledge.Metallurgy | Knowledge.Smithing, true, false, (Items.Ingot2Of(1), ad[k])); }
        // This is a second steel recipe, with Graphite in place of item 272, and both stay in All.
        R(Items.IngotOf("steel"), 2, Knowledge.Metallurgy | Knowledge.Smithing, false, true, (273, 2), (Items.Graphite, 1));
        R(Items.DyeOf(Array.FindIndex(Blocks.Colors, c => c.Item1 == "blue")), 4, 0, false, false, (Items.Raw2Of(2), 1));
        // Output 68 already has a recipe in the constructor, so this adds a second route that uses
        // Ingot2Of(0) and needs Metallurgy.
        R(68, 4, Knowledge.Metallurgy, true, false, (Items.Ingot2Of(0), 2), (30, 2));
        R(Blocks.AmberBlock, 1, Knowledge.Smithing, true, false, (Items.Amber, 9));
        R(Items.Amber, 9, 0, false, false, (Blocks.AmberBlock, 1));
        // Nine of item 272 pack into one block at a table, and the block unpacks back into 9
        // anywhere.
        R(Blocks.CoalBlock, 1, 0, true, false, (272, 9));
        R(272, 9, 0, false, false, (Blocks.CoalBlock, 1));
        for (int s = 0; s < Blocks.Stones2.Length; s++)
        {
            R(Blocks.Stone2Of(s, 1), 4, Knowledge.Stonework, true, false, (Blocks.Stone2Of(s, 0), 4));
            R(Blocks.Stone2Of(s, 2), 4, Knowledge.Stonework, true, false, (Blocks.Stone2Of(s, 1), 4));
            // Stair kinds for the second stone table are numbered after all of StairKinds, so
            // stone s uses index StairKinds.Length + s. Each takes 6 of form 1 and yields 4.
            R(Blocks.StairOf(Blocks.StairKinds.Length + s, 0, false), 4, Knowledge.Stonework, true, false, (Blocks.Stone2Of(s, 1), 6));
        }
        R(Blocks.SandstoneBricks, 4, Knowledge.Stonework, true, false, (18, 4));
        R(Blocks.SmoothStone, 1, Knowledge.Stonework, false, true, (1, 1));
        R(Blocks.ObsidianBricks, 4, Knowledge.Stonework | Knowledge.Smithing, true, false, (54, 4));
        R(Blocks.MudBricks, 4, 0, true, false, (2, 2), (32, 1), (304, 1));
    }
}
