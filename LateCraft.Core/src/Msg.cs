namespace LateCraft.Core;

/// <summary>
/// First byte of every game packet; client and server share it. Client → server from 1,
/// server → client from 64. Sent as a byte: keep the numbers.
/// </summary>
public enum Msg : byte
{
    Hello = 1, State, Block, SetSkin, ChestOpen, ChestPut, Save, Voice, Chat, MeleeHit, Shoot, MobStates, MobHit,
    MobGone, MobBite, DropAdd, DropTake, Fish, FlyObj, Sniff, Live, KingDown, Land, TreeFall, Dig, Admin,

    Welcome = 64, Error, ChunkDelta, WorldReady, Spawn, Despawn, WorldState, SkinUpdate, BlockUpdate, BlockCorr,
    ChestUpdate, ChestDrop, Saved, SnapshotReq, ChatBroadcast, Damage, Killed, TeleportTo, SkyUpdate, Tornado,
    VoiceRelay, MobStatesRelay, MobHitRelay, MobGoneRelay, MobBiteRelay, DropAdded, DropTaken, FlyObjRelay,
    SniffRelay, PlayerLive, GenFuel, DigRelay, TreeFallRelay, CorpseSpawns, CorpseGone, AdminRole, AdminData,
    Regions, LandData,
}
