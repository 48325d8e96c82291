using System.Text.Json;

namespace LateCraft.Core;

public sealed class ItemDef
{
    public ushort Id;
    public string Name = "";
    public string NameDa = "";
    public string NameDe = "";
    public ItemKind Kind;
    public int MaxStack = 64;
    public ushort Block;              // for ItemKind.Block
    public ToolKind Tool;
    public float Speed = 1f;          // redskabshastighed
    public int Durability;
    public float Damage = 1f;         // nærkamp
    public float Reach = 4.5f;
    public float Protect;             // rustning
    public int ArmorSlot = -1;        // 0 hoved,1 bryst,2 ben,3 fod
    public uint Color = 0xffffffff;   // ABGR som Block.FaceColors – billedet af genstanden i panelet og i hånden

    /// <summary>
    /// German falls back to Items.German(Name), then to the Danish name; an empty NameDe counts as
    /// missing, and unknown languages use Danish.
    /// </summary>
    public string NameIn(int lang) => lang switch
    {
        (int)Lang.De => NameDe != "" ? NameDe : Items.German(Name) ?? NameDa,
        (int)Lang.En => Name,
        _ => NameDa,
    };
}
