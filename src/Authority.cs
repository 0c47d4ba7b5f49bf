/*
 * Runs a two-phase, server-decided claim of a single sword from one world pedestal. On the server,
 * Tick opens the world's journal, keeps exactly one pedestal ZDO or places a new one on valid Deep
 * North ground, and keeps the journal's issued flag and the ClaimKey global key in step. A
 * client's Request sends an empty-token pull, and the server answers with an offer nonce held by
 * ClaimLease. The client then sends that nonce back after a short delay, and the server persists
 * the claim before replying with a grant. On a grant matching the pending offer, the client adds a
 * tagged sword to the inventory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
namespace FrostmourneMod {
internal sealed class Authority {
  internal const string ClaimKey="fm_blade_claimed"; private const string PullRpc="FM.Pull.v1", ResultRpc="FM.Result.v1", TokenKey="fm_claim_token", WorldKey="fm_world";
  private static Authority current; private readonly ZRoutedRpc router;
  private Journal journal; private ZDO pedestal; private bool ready,faulted; private int scanIndex; private long worldId;
  /// <summary>
  /// On the server this is its own UID; on a client it is the server peer's UID, or 0 when no
  /// server peer is known.
  /// </summary>
  internal ZRoutedRpc Router=>router; private static long ServerId=>ZNet.instance.IsServer()?ZNet.GetUID():(ZNet.instance.GetServerPeer()?.m_uid??0L);
  private readonly List<ZDO> scan=new List<ZDO>(); private readonly Dictionary<long,float> cooldown=new Dictionary<long,float>();
  /// <summary>
  /// Once a pedestal has been chosen, the server destroys any other networked pedestal view that
  /// appears.
  /// </summary>
  internal static void RejectExtraPedestal(ZNetView view){ if(current!=null && current.ready && current.pedestal!=null && ZNet.instance && ZNet.instance.IsServer() && view && view.IsValid() && view.GetZDO().m_uid!=current.pedestal.m_uid){ view.ClaimOwnership(); view.Destroy(); } }
  private readonly ClaimLease lease=new ClaimLease();
  private System.Random random; private int attempts;
  internal Authority(){ current=this; router=ZRoutedRpc.instance; pendingOffer=null; router.Register<ZPackage>(PullRpc,OnPull); router.Register<ZPackage>(ResultRpc,OnResult);}
  internal void Tick(){
    if(faulted||!ZNet.instance.IsServer()||!Plugin.SwordPrefab||WorldGenerator.instance==null||!ZoneSystem.instance.LocationsGenerated)return;
    // Journal failure sets faulted, which makes every later Tick and OnPull return at once. The
    // RNG seed folds the 64-bit world id into an int, so each world replays the same candidate
    // points; for example 0x100000005 becomes 5 ^ 1 = 4.
    if(journal==null){ World world=ZNet.instance.GetWorld(); if(world==null)return; worldId=world.m_uid; try{journal=new Journal(worldId);}catch{faulted=true;throw;} random=new System.Random(unchecked((int)(worldId^(worldId>>32))));}
    // The iterative scan returns false until it is complete, and scanIndex keeps its progress
    // across ticks.
    if(!ready){ if(!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Pedestal,scan,ref scanIndex))return;
      HashSet<ZDOID>ids=new HashSet<ZDOID>();
      foreach(ZDO z in scan) if(ids.Add(z.m_uid)){
        Vector3 pos=z.GetPosition();
        // After a position is recorded, only a pedestal within 0.5 m of it counts. Before that,
        // the ZDO's position must pass ValidGround, which only changes the local copy.
        bool acceptable=journal.Located ? Vector3.Distance(pos,journal.Position)<.5f : ValidGround(ref pos);
        // The first acceptable ZDO is kept. Every other one, acceptable or not, is taken over and
        // destroyed.
        if(pedestal==null && acceptable) pedestal=z; else { Plugin.Log("Removing duplicate pedestal ZDO "+z.m_uid); z.SetOwner(ZNet.GetUID()); ZDOMan.instance.DestroyZDO(z);}
      }
      // An existing valid pedestal fixes the journal's position, so later scans keep that one.
      if(pedestal!=null && !journal.Located){ journal.Position=pedestal.GetPosition(); journal.Located=true; PersistJournal();}
      ready=true;
    }
    if(pedestal==null){
      // Each tick samples up to 250 points in a ±10 km square. attempts grows by 250 per failed
      // tick, so the log fires every 40th failed tick.
      if(!journal.Located){ for(int i=0;i<250;i++){ float x=(float)(random.NextDouble()*20000-10000),z=(float)(random.NextDouble()*20000-10000); attempts++; Vector3 p=new Vector3(x,0,z); if(ValidGround(ref p)){journal.Position=p;journal.Located=true;PersistJournal();break;}} if(!journal.Located){ if(attempts%10000==0)Plugin.Log("Still searching for valid Deep North land after "+attempts+" samples."); return;}}
      pedestal=ZDOMan.instance.CreateNewZDO(journal.Position,Plugin.Pedestal.GetStableHashCode()); pedestal.SetPrefab(Plugin.Pedestal.GetStableHashCode()); pedestal.Persistent=true; pedestal.SetType(ZDO.ObjectType.Default); pedestal.SetRotation(Quaternion.identity); Plugin.Log("Unique pedestal registered at "+journal.Position);
    }
    // Sync runs both ways. A global key set elsewhere marks the journal issued with a fresh token
    // and no player id.
    if(journal.Issued && !ZoneSystem.instance.GetGlobalKey(ClaimKey)) ZoneSystem.instance.SetGlobalKey(ClaimKey);
    if(ZoneSystem.instance.GetGlobalKey(ClaimKey) && !journal.Issued){ journal.Issued=true; journal.Token=Guid.NewGuid().ToString("N"); PersistJournal();}
  }
  private void PersistJournal(){ try{ journal.Save(); }catch{ faulted=true; throw; } }

  private static bool ValidGround(ref Vector3 position){
    // 9.801e7 is 9900 squared, so anything more than 9900 m from the origin is rejected.
    if(position.sqrMagnitude>9.801e7f)return false; // conservative Valheim 10 km rule
    WorldGenerator g=WorldGenerator.instance;
    if(g.GetBiome(position)!=Heightmap.Biome.DeepNorth)return false;
    float h=g.GetHeight(position); if(float.IsNaN(h)||float.IsInfinity(h)||h<ZoneSystem.instance.m_waterLevel+2f)return false;
    if(ZoneSystem.instance.ZoneHasLocation(position))return false;
    // The 3×3 grid of samples, 2 m apart, must all be Deep North and within 1.25 m of the centre
    // height, which gives a flat patch.
    for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){Vector3 q=position+new Vector3(dx*2,0,dz*2); if(g.GetBiome(q)!=Heightmap.Biome.DeepNorth||Mathf.Abs(g.GetHeight(q)-h)>1.25f)return false;}
    position.y=h; return true;
  }
  private static string pendingOffer;
  private static float nextPull;
  /// <summary>
  /// Phase one sends an empty token. Calls are throttled to one per second of real time.
  /// </summary>
  internal static void Request(ZDOID id){ if(Time.unscaledTime<nextPull || current==null)return; nextPull=Time.unscaledTime+1f; Player p=Player.m_localPlayer; if(!p||p.IsDead()) return; ZPackage package=new ZPackage(); package.Write(id); package.Write(""); current.router.InvokeRoutedRPC(ServerId,PullRpc,package); }
  private ZDO PlayerZdo(long sender){
    // The host's own player has no peer entry, so it is resolved through the local player.
    if(sender==ZNet.GetUID()&&Player.m_localPlayer)return ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID()); ZNetPeer peer=ZNet.instance.GetPeer(sender); return peer==null||!peer.IsReady()?null:ZDOMan.instance.GetZDO(peer.m_characterID); }
  private void OnPull(long sender,ZPackage package){
    if(!ZNet.instance.IsServer()||!ready||pedestal==null||journal==null||faulted)return;
    // 32 is the length of a GUID in "N" format, the only non-empty token a valid client sends.
    try{ZDOID id=package.ReadZDOID(); string offered=package.ReadString(); if(offered.Length>32||id!=pedestal.m_uid)return;
      // The 0.2 s cooldown starts before the later checks, so rejected pulls are throttled too.
      if(cooldown.TryGetValue(sender,out float next)&&Time.unscaledTime<next)return; cooldown[sender]=Time.unscaledTime+.2f;
      ZDO player=PlayerZdo(sender);if(player==null||Vector3.Distance(player.GetPosition(),pedestal.GetPosition())>4f)return;
          if(journal.Issued){ Reply(sender,"message","The blade has already been claimed."); return; }
      // Health is read from the player's ZDO. A missing value reads as 0 and fails the 300
      // threshold.
      if(!Eligible(player.GetFloat("health",0)))
          { Reply(sender,"unworthy",""); return; }
          // A reservation blocks other senders for 10 s. The same sender asking again gets a new
          // nonce.
          if(offered.Length==0){ if(!lease.Reserve(sender,Time.unscaledTime,out var nonce)) { Reply(sender,"message","Another player is pulling the blade."); return;} Reply(sender,"offer",nonce);return;}
          // The commit must come from the same sender with the current nonce before the lease
          // expires.
          if(!lease.Accept(sender,offered,Time.unscaledTime)) return;
          // The journal is saved before the global key and the grant. If saving fails, the outer
          // catch logs it, no grant is sent, and faulted blocks further pulls.
          journal.Issued=true; journal.Token=offered; journal.PlayerId=player.GetLong("playerID",0); try{PersistJournal();}catch{faulted=true;throw;} ZoneSystem.instance.SetGlobalKey(ClaimKey); Reply(sender,"grant",journal.Token); Plugin.Log("Frostmourne claim committed for player "+journal.PlayerId+", token "+journal.Token); lease.Clear();
    }catch(Exception ex){Plugin.Log("Rejected/failed pull: "+ex.Message);}
  }
  internal static bool Eligible(float health)=>HealthGate.Eligible(health);
  private void Reply(long peer,string kind,string token){ZPackage p=new ZPackage();p.Write(kind);p.Write(token);p.Write(worldId);p.Write(pedestal.m_uid);router.InvokeRoutedRPC(peer,ResultRpc,p);}
  private void OnResult(long sender,ZPackage package){ if(sender!=ServerId)return;
    Player p=Player.m_localPlayer;if(!p)return;
    string kind=package.ReadString(), raw=package.ReadString(); long world=package.ReadLong(); ZDOID id=package.ReadZDOID();
    if(kind=="message"){p.Message(MessageHud.MessageType.Center,raw);return;}
  if(kind=="unworthy"){Punish(p);return;}
  // Offers and grants must carry an "N"-format GUID. Other kinds are dropped here.
  if(!Guid.TryParseExact(raw,"N",out _))return;
  // The client checks health and a free slot itself, then saves the nonce that a grant must match.
  if(kind=="offer"){ if(!Eligible(p.GetHealth())) { Punish(p); return; } if(p.IsDead()||!p.GetInventory().HaveEmptySlot()){ p.Message(MessageHud.MessageType.Center,"Make room in your inventory before pulling Frostmourne."); return;} pendingOffer=raw; ZPackage commit=new ZPackage(); commit.Write(id); commit.Write(raw); Plugin.Instance.StartCoroutine(CommitAfterDelay(commit)); return;}
  // The receipt key, made from the world and the token, stops a repeated grant from adding a
  // second sword.
  if(kind=="grant" && pendingOffer==raw) { pendingOffer=null; string receipt="fm_receipt_"+world+"_"+raw; if(p.m_customData.ContainsKey(receipt))return; p.m_customData[receipt]="issued"; ItemDrop.ItemData item=Plugin.SwordPrefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab=Plugin.SwordPrefab;item.m_customData[TokenKey]=raw;item.m_customData[WorldKey]=world.ToString(System.Globalization.CultureInfo.InvariantCulture);
      if(!p.GetInventory().AddItem(item)) { p.Message(MessageHud.MessageType.Center,"Claim committed, but inventory changed. Ask the server admin to inspect the claim journal."); Plugin.Log("Delivery failed for token "+raw); return;}
      p.Message(MessageHud.MessageType.Center,"Frostmourne is yours.");
    }
  }
  /// <summary>
  /// Waits 0.3 s of real time. It aborts if the routed RPC instance has changed or the player is
  /// gone, and clears the pending offer whenever it gives up.
  /// </summary>
  private IEnumerator CommitAfterDelay(ZPackage commit){ yield return new WaitForSecondsRealtime(.3f); if(!ReferenceEquals(ZRoutedRpc.instance,router)||!Player.m_localPlayer)yield break; if(!Eligible(Player.m_localPlayer.GetHealth())) { pendingOffer=null; Punish(Player.m_localPlayer); yield break; } if(!Player.m_localPlayer.GetInventory().HaveEmptySlot()){ pendingOffer=null; yield break;} router.InvokeRoutedRPC(ServerId,PullRpc,commit); }
  private static void Punish(Player player) {
    if(player.IsDead())return;
    player.GetSEMan().AddStatusEffect(Plugin.Unworthy,true,0,0,-1);
    HitData hit=new HitData{m_damage=new HitData.DamageTypes{m_frost=1000f},m_point=player.transform.position,m_blockable=false,m_dodgeable=false};
    // If 1000 unblockable frost damage does not kill the player, health is forced to 0 and death
    // is triggered directly.
    player.Damage(hit); if(!player.IsDead()){player.SetHealth(0);player.OnDeath();}
  }
}

/// <summary>
/// NaN and infinite health are rejected, so only a finite value of 300 or more passes.
/// </summary>
internal static class HealthGate { internal static bool Eligible(float currentHealth)=>!float.IsNaN(currentHealth)&&!float.IsInfinity(currentHealth)&&currentHealth>=300f; }
/// <summary>
/// One lease at a time. Accept needs the same sender and token and a time no later than expires;
/// Clear frees the lease.
/// </summary>
internal sealed class ClaimLease { long peer; string token; float expires; internal bool Reserve(long sender,float now,out string offered){ offered=null; if(peer!=0&&peer!=sender&&now<=expires)return false; peer=sender;token=Guid.NewGuid().ToString("N");expires=now+10; offered=token; return true;} internal bool Accept(long sender,string offered,float now)=>peer==sender&&token!=null&&token==offered&&now<=expires; internal void Clear(){peer=0;token=null;}}}
