/*
 * Turns ordinary wood chests into marked build chests, and turns some of them into 8-by-7 crates,
 * keeping their inventories consistent. A hidden clone of the wood chest prefab is registered with
 * ZNetScene under its own name hash. AdjustNear runs at most every two seconds: it marks owned
 * chests near temporary benches, restores crate size and splits stacks above the item's max stack
 * size. Surplus that cannot fit goes to nearby marked chests, or to at most six newly placed wood
 * chests. Harmony patches size crates on Awake, block opening chests that still hold oversized
 * stacks, and mark wood chests the local player places near a qualifying station.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using Architect;

namespace Architect {
internal static class BuildChest{
 /// <summary>
 /// Key is the ZDO flag shared by every marked container; Width times Height gives the 56 slots
 /// named in the description.
 /// </summary>
 internal const string Key="architect_obra"; internal const int Width=8,Height=7; internal const string Name="Construction crate", Base="piece_chest_wood";
 internal const string Prefab="architect_bau", Common="architect_bau_comum", Vanilla="piece_chest_wood";
 static GameObject model,supportItem;
 /// <summary>
 /// Reflection handles to private fields; each use checks them for null before reading or writing.
 /// </summary>
 static readonly FieldInfo fNamed=AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs");
 static readonly FieldInfo fW=AccessTools.Field(typeof(Inventory),"m_width"),fH=AccessTools.Field(typeof(Inventory),"m_height"),fName=AccessTools.Field(typeof(Inventory),"m_name");
 internal static Piece CommonPiece(){
  GameObject o=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(Vanilla);
  return o==null?null:o.GetComponent<Piece>();
 }
 static float nextAdjustment;
 /// <summary>
 /// A crate is either the model prefab or a marked container without the Common flag, so converted
 /// legacy chests stay marked but keep their normal size.
 /// </summary>
 internal static bool Crate(Container c){ZNetView v=c==null?null:Net(c); if(v==null||v.GetZDO()==null) return false; if(Utils.GetPrefabName(v.gameObject)==Prefab) return true; return v.GetZDO().GetBool(Key,false)&&!v.GetZDO().GetBool(Common,false);}
 internal static GameObject Model(){
  // Built once from the base prefab, under an inactive holder kept across scene loads, so the
  // clone stays inactive in the hierarchy; Register runs on every call.
  if(model==null){GameObject baseObj=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(Base); if(baseObj==null)return null; supportItem=new GameObject("Architect_Modelos"); supportItem.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(supportItem); model=UnityEngine.Object.Instantiate(baseObj,supportItem.transform,false); model.name=Prefab; Container mc=model.GetComponentInChildren<Container>(); if(mc!=null){mc.m_width=Width; mc.m_height=Height; mc.m_name=Name;} Piece p=model.GetComponent<Piece>(); if(p!=null){p.m_name=Name; p.m_description="Architect crate: 56 slots, using the game's normal stack sizes.";}}
  Register(); return model;
 }
 internal static void Register(){ZNetScene s=ZNetScene.instance; if(s==null||model==null)return; System.Collections.IDictionary d=fNamed==null?null:fNamed.GetValue(s) as System.Collections.IDictionary;
  // Returns early when the name hash already maps to this model; otherwise the model is added to
  // the prefab list once and the hash entry is overwritten.
  int h=Prefab.GetStableHashCode(); if(d!=null&&d.Contains(h)&&d[h] as GameObject==model)return;
  if(!s.m_prefabs.Contains(model))s.m_prefabs.Add(model); if(d!=null)d[h]=model;}
 /// <summary>
 /// Drops references only, so the next Model call builds a fresh clone.
 /// </summary>
 internal static void Forget(){model=null; supportItem=null;}
 internal static ZNetView Net(Container c){return c.m_rootObjectOverride==null?c.GetComponent<ZNetView>():c.m_rootObjectOverride.GetComponent<ZNetView>();}
 internal static bool Eh(Container c){if(c==null)return false; ZNetView v=Net(c); if(v==null||!v.IsValid())return false; return Utils.GetPrefabName(v.gameObject)==Prefab||v.GetZDO().GetBool(Key,false);}
 /// <summary>
 /// Only the owner edits, and only while nobody has the chest open. The item list is copied because
 /// AddItem changes it. Example with max 50 and a stack of 130: the first split moves 50 and leaves
 /// 80, the second moves 30 and leaves 50. Splitting stops when no empty slot is left.
 /// </summary>
 internal static void Compact(Container c){ZNetView n=c==null?null:Net(c); Inventory inv=c==null?null:c.GetInventory(); if(n==null||!n.IsValid()||!n.IsOwner()||inv==null||c.IsInUse())return; bool changed=false; foreach(ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems())){int max=Mathf.Max(1,item.m_shared.m_maxStackSize); while(item.m_stack>max&&inv.GetEmptySlots()>0){ItemDrop.ItemData split=item.Clone(); int amount=Mathf.Min(max,item.m_stack-max); split.m_stack=amount; if(!inv.AddItem(split))break; item.m_stack-=amount; changed=true;}}
  if(changed)PileTakeAll.Changed(inv);
  if(HasLegacyPile(c)&&Player.m_localPlayer!=null)MigrateExcess(c);}
 /// <summary>
 /// The origin's piece must pass Owner.Chest, or no surplus is moved.
 /// </summary>
 static void MigrateExcess(Container origin){Player pl=Player.m_localPlayer; Piece oc=origin.GetComponentInParent<Piece>(); if(oc==null||!Owner.Chest(oc))return;
  List<Container> chests=new List<Container>(); List<Piece> found=new List<Piece>(); Piece.GetAllPiecesInRadius(origin.transform.position,12f,found);
  // Candidate targets are other marked chests within 12 units that are not in use and are owned
  // locally.
  foreach(Piece piece in found){Container c=piece==null?null:piece.GetComponentInChildren<Container>(); if(c!=null&&c!=origin&&Eh(c)&&Owner.Chest(piece)&&!c.IsInUse()&&Net(c).IsOwner())chests.Add(c);}
  int created=0; Inventory from=origin.GetInventory();
  // With no target free, the code searches rings at radii 2, 3.5 and so on up to 11, with 24
  // angles 15 degrees apart. It gives up after creating six chests.
  foreach(ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems())){int max=Mathf.Max(1,item.m_shared.m_maxStackSize); while(item.m_stack>max){Container dest=null; foreach(Container c in chests)if(c.GetInventory().GetEmptySlots()>0){dest=c;break;} if(dest==null){if(created>=6)return; Vector3 spot=Vector3.zero; bool ok=false; for(float r=2f;r<=12f&&!ok;r+=1.5f)for(int k=0;k<24&&!ok;k++){float a=k*Mathf.PI/12f; Vector3 p=origin.transform.position+new Vector3(Mathf.Cos(a)*r,0f,Mathf.Sin(a)*r); if(BuildPost.IsGood(CommonPiece(),p,origin.transform.rotation,null,out spot))ok=true;}
   if(!ok)return; Owner.PlaceAs(()=>pl.PlacePiece(CommonPiece(),spot,origin.transform.rotation,false,false));
   // The chest just placed is found again as an empty vanilla wood chest within 0.2 units of the
   // chosen spot.
   found.Clear(); Piece.GetAllPiecesInRadius(spot,0.2f,found); foreach(Piece piece in found)if(piece!=null&&Utils.GetPrefabName(piece.gameObject)==Vanilla&&Owner.Chest(piece)&&piece.GetComponentInChildren<Container>().GetInventory().NrOfItems()==0){dest=piece.GetComponentInChildren<Container>();break;}
   // Mark sets Common here because the chest is a vanilla chest that is not yet marked, so it is
   // not enlarged.
   if(dest==null)return; Mark(dest); chests.Add(dest); created++; Plugin.Log.LogInfo("legacy migration container created; resource amount unchanged");}
  // Uses the same split arithmetic as Compact, one full stack at a time, and notifies both
  // inventories after each move.
  ItemDrop.ItemData split=item.Clone(); int amount=Mathf.Min(max,item.m_stack-max); split.m_stack=amount; if(!dest.GetInventory().AddItem(split))return; item.m_stack-=amount; PileTakeAll.Changed(from); PileTakeAll.Changed(dest.GetInventory());}}
 }
 /// <summary>
 /// Max stack sizes below 1 are treated as 1, matching the split code.
 /// </summary>
 internal static bool HasLegacyPile(Container c){if(c==null||c.GetInventory()==null)return false; foreach(ItemDrop.ItemData item in c.GetInventory().GetAllItems())if(item.m_stack>Mathf.Max(1,item.m_shared.m_maxStackSize))return true; return false;}
 /// <summary>
 /// fromLegacy must be read before Key is set, since the check would be false once Key is true.
 /// Ownership is claimed before the ZDO writes.
 /// </summary>
 internal static void Mark(Container c){ZNetView v=c==null?null:Net(c); if(v==null||!v.IsValid())return; v.ClaimOwnership(); bool fromLegacy=Utils.GetPrefabName(v.gameObject)!=Prefab&&!v.GetZDO().GetBool(Key,false); v.GetZDO().Set(Key,true); if(fromLegacy)v.GetZDO().Set(Common,true); if(Crate(c))Enlarge(c); BuildPost.Synchronize(c);}
 /// <summary>
 /// The throttle is a single static timestamp shared by all callers.
 /// </summary>
 internal static void AdjustNear(Vector3 p){ if(Time.time<nextAdjustment)return; nextAdjustment=Time.time+2f;
  List<Piece> found=new List<Piece>(); Piece.GetAllPiecesInRadius(p,40f,found); List<Piece> workbenches=new List<Piece>();
  foreach(Piece piece in found){if(BuildPost.TemporaryBench(piece)) {workbenches.Add(piece); if(!BuildBench.Eh(piece)) BuildPost.Settle(piece);} }
  long owner=Player.m_localPlayer==null?0L:Player.m_localPlayer.GetPlayerID();
  // Chests are marked only when a local player ID exists. Pieces under a Rigidbody are skipped,
  // and a chest needs any temporary bench within ChestRadius.
  if(workbenches.Count>0&&owner!=0L)foreach(Piece piece in found){if(piece==null||!Owner.Chest(piece)||piece.GetComponentInParent<Rigidbody>()!=null)continue; Container cc=piece.GetComponentInChildren<Container>(); if(cc==null||Eh(cc)||cc.IsInUse())continue; foreach(Piece bench in workbenches)if(Vector3.Distance(bench.transform.position,piece.transform.position)<=Plugin.ChestRadius.Value){Mark(cc);break;}}
  // Every marked chest is synchronized, and a crate whose size or name has drifted is enlarged
  // again before compaction.
  foreach(Piece piece in found){ if(piece!=null&&Marked(piece))BuildFurniture.BenchAt(piece); Container c=piece==null?null:piece.GetComponentInChildren<Container>(); if(c==null||!Eh(c)||c.IsInUse())continue; BuildPost.Synchronize(c); BuildFurniture.ChestAt(c); BuildFurniture.NormalChest(c); Inventory inv=c.GetInventory(); if(Crate(c)&&inv!=null&&(inv.GetWidth()!=Width||inv.GetHeight()!=Height||c.m_name!=Name))Enlarge(c); Compact(c);} }
 /// <summary>
 /// Sets both the container's fields and the inventory's private fields, then moves items that now
 /// sit outside the grid.
 /// </summary>
 static void Enlarge(Container c){c.m_width=Width; c.m_height=Height; c.m_name=Name; Inventory inv=c.GetInventory(); if(inv==null)return; if(fW!=null)fW.SetValue(inv,Width); if(fH!=null)fH.SetValue(inv,Height); if(fName!=null)fName.SetValue(inv,Name); Tidy(c);}
 /// <summary>
 /// Items outside the grid move to the first empty cell, scanning row by row. If none is found they
 /// stay where they are. Only the owner broadcasts the change.
 /// </summary>
 internal static void Tidy(Container c){Inventory inv=c==null?null:c.GetInventory(); if(inv==null)return; bool changed=false; foreach(ItemDrop.ItemData item in inv.GetAllItems()){ if(item.m_gridPos.x>=inv.GetWidth()||item.m_gridPos.y>=inv.GetHeight()){bool ok=false; for(int y=0;y<inv.GetHeight()&&!ok;y++)for(int x=0;x<inv.GetWidth()&&!ok;x++) if(inv.GetItemAt(x,y)==null){item.m_gridPos=new Vector2i(x,y); ok=true;} if(ok)changed=true;} } ZNetView v=Net(c); if(changed&&v!=null&&v.IsValid()&&v.IsOwner())PileTakeAll.Changed(inv);}
 /// <summary>
 /// Picks the closest accessible owned marked chest by squared distance; returns null without a
 /// local player.
 /// </summary>
 internal static Container Near(Vector3 p,float radius){if(Player.m_localPlayer==null)return null; List<Piece> found=new List<Piece>(); Piece.GetAllPiecesInRadius(p,radius,found); Container best=null;float bestD=float.MaxValue;foreach(Piece piece in found){Container c=piece==null?null:piece.GetComponentInChildren<Container>();if(Eh(c)&&Owner.Chest(piece)&&Owner.Access(piece.transform.position,0f,false,false)&&(piece.transform.position-p).sqrMagnitude<bestD){bestD=(piece.transform.position-p).sqrMagnitude;best=c;}}return best;}
 static bool Marked(Piece p){ZNetView v=p==null?null:p.GetComponent<ZNetView>();return v!=null&&v.IsValid()&&v.GetZDO().GetBool(Key,false);}
 /// <summary>
 /// True for a station on a marked piece, or for a plain workbench that passes Owner.Chest and has
 /// a marked chest within 6 units.
 /// </summary>
 internal static bool FromBuild(CraftingStation st){ if(st==null)return false; Piece own=st.GetComponentInParent<Piece>(); if(Marked(own))return true; return own!=null&&st.m_name=="$piece_workbench"&&Player.m_localPlayer!=null&&Owner.Chest(own)&&Near(st.transform.position,6f)!=null;}
}
[HarmonyPatch(typeof(Container),"Awake")]
internal static class BuildChestAwake {
 /// <summary>
 /// Sets crate dimensions before Awake runs, so Awake sees the crate size.
 /// </summary>
 static void Prefix(Container __instance){ if(BuildChest.Crate(__instance)){__instance.m_width=BuildChest.Width;__instance.m_height=BuildChest.Height;__instance.m_name=BuildChest.Name;}}
 static void Postfix(Container __instance){ if(BuildChest.Eh(__instance)){BuildChest.Tidy(__instance);BuildPost.Synchronize(__instance);} }
}
[HarmonyPatch(typeof(Container),"Interact")]
internal static class BlockLegacyPile {
 /// <summary>
 /// Compacts first. If oversized stacks remain, it warns, sets the result to false and skips the
 /// original Interact, so the chest does not open.
 /// </summary>
 static bool Prefix(Container __instance,ref bool __result){ if(!BuildChest.Eh(__instance)) return true; BuildChest.Compact(__instance); if(!BuildChest.HasLegacyPile(__instance)) return true; Plugin.Notify("legacy chest: amount preserved; not enough space to convert vanilla stacks"); __result=false; return false; }
}
[HarmonyPatch(typeof(Player),"PlacePiece")]
internal static class BindNewChest {
 /// <summary>
 /// Acts only for the local player placing a wood chest. It needs a qualifying station within
 /// ChestRadius, then marks wood chests this player created within 0.1 units of the spot.
 /// </summary>
 static void Postfix(Player __instance, Piece piece, Vector3 pos){ if(__instance!=Player.m_localPlayer||piece==null||piece.gameObject.name!="piece_chest_wood")return; bool frombuild=false; List<Piece> near=new List<Piece>(); Piece.GetAllPiecesInRadius(pos,40f,near); foreach(Piece p in near)if(p!=null&&BuildChest.FromBuild(p.GetComponentInChildren<CraftingStation>())&&Vector3.Distance(p.transform.position,pos)<=Plugin.ChestRadius.Value)frombuild=true; if(!frombuild)return; foreach(Piece p in near){if(p==null||Vector3.Distance(p.transform.position,pos)>.1f||p.GetCreator()!=__instance.GetPlayerID())continue; Container c=p.GetComponentInChildren<Container>(); if(c!=null&&Utils.GetPrefabName(p.gameObject)==BuildChest.Vanilla)BuildChest.Mark(c);}}
}
}
