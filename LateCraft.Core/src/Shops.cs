/*
 * Holds static trade tables for NPC shops, with no logic of its own. Buy and Sell are jagged
 * arrays where the outer index picks a shop and each inner array lists that shop's trades as
 * (item, money, qty) tuples. Both tables define two shops, so a shop index of 0 or 1 is valid in
 * each.
 */
namespace LateCraft.Core;

/// <summary>
/// NPC trade lists, one array per shop: (item, money, qty).
/// </summary>
public static class Shops
{
    /// <summary>
    /// Shop 0 mixes food, medicine and vehicles, and shop 1 holds tools and smithing goods. The
    /// readonly modifier fixes only the outer array reference, so elements can still be replaced at
    /// run time.
    /// </summary>
    public static readonly (ushort item, int money, int qty)[][] Buy = new[]
    {
        // shop 0: basic goods + food
        new[]{ (Items.Bread,2,1),(Items.Bandage,2,2),(Items.Antidote,1,6),(Items.Medicine,2,4),(Items.HealthPotion,1,8),(Items.StaminaPotion,1,6),
               (Items.Seeds,6,1),(Items.Carrot,3,2),(Items.Bullet,8,3),(Items.Boat,1,3),(Items.Buggy,1,25),(Items.ArmProsthesis,1,18),(Items.LegProsthesis,1,18),
               (Items.Tomato,4,1),(Items.Onion,4,1),(Items.Cabbage,2,1),(Items.Corn,4,1),(Items.Egg,6,1),(Items.Milk,2,2),(Items.FishingRod,1,3),(Items.GlassBottle,4,1) },
        // shop 1: tools/smith
        new[]{ (Items.IronPickaxe,1,8),(Items.IronAxe,1,7),(Items.IronSword,1,8),(Items.IronHoe,1,5),(Items.BoneSaw,1,6),(Items.Pistol,1,30),((ushort)52,1,25),((ushort)56,4,1),(Items.Knife,1,3),(Items.IngotOf("steel"),2,3),(Items.IngotOf("tin"),4,2),(Items.ToolOf(0,0),1,6),(Items.ToolOf(1,3),1,14),(Items.Nails,16,1) },
    };
    /// <summary>
    /// Keeps the same shop order as Buy, so index 0 and index 1 refer to the same shops in both
    /// tables.
    /// </summary>
    public static readonly (ushort item, int money, int qty)[][] Sell = new[]
    {
        new[]{ (Items.Wheat,6,1),(Items.Carrot,6,1),(Items.Leather,2,1),(Items.Bone,4,1),(Items.Feather,6,1),(Items.RawMeat,4,1),((ushort)43,3,1) },
        new[]{ (Items.IronIngot,1,1),(Items.GoldIngot,1,3),(Items.Diamond,1,8),(Items.Coal,8,1),(Items.CopperIngot,2,1),(Items.Sulfur,4,1),(Items.IngotOf("silver"),1,2),(Items.IngotOf("platinum"),1,6),(Items.GemOf("ruby"),1,4),(Items.GemOf("sapphire"),1,4),(Items.GemOf("emerald"),1,5),(Items.GemOf("amethyst"),1,3) },
    };
}
