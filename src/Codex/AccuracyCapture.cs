/*
 * Runs once on a dedicated server with no players, when the VIKING_CODEX_ACCURACY_CAPTURE variable
 * names an output folder, and writes a JSON catalog of items, recipes, build pieces, creatures and
 * content-origin records there. Tick is polled repeatedly: it waits for the game singletons, then
 * 15 seconds of real time, then captures once, then on later calls only watches for
 * shutdown.request. Origin data comes from reflecting over the components of registry prefabs,
 * spawn lists, vegetation, location assets and dungeon rooms through the recursive local Inspect,
 * which fills shared sources, edges and errors lists. A second pass renders recipe and creature
 * details through NativeDetails and NativeReference and records which text checks failed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace VikingCodex.Codex;

internal static class AccuracyCapture {
  /// <summary>
  /// captured stops a second capture and switches Tick to shutdown polling; waitUntil stays 0 until
  /// the first tick on which every singleton is ready.
  /// </summary>
  private static bool captured; private static float waitUntil;
  /// <summary>
  /// Caches reflection lookups under the key "full type name/field name", including misses stored
  /// as null, so each type walks its base-class chain only once per field.
  /// </summary>
  private static readonly Dictionary<string, System.Reflection.FieldInfo> fields = new();
  /// <summary>
  /// Returns the value of the named field, searching the runtime type first and then each base
  /// type, public or private, instance or static. A null object or an absent field gives null, so
  /// calls can be chained freely.
  /// </summary>
  private static object Field(object value, string name) {
    if (value == null) return null; var t=value.GetType(); string key=t.FullName+"/"+name;
    if(!fields.TryGetValue(key,out var f)) { System.Reflection.FieldInfo found=null; for(var c=t;c!=null && found==null;c=c.BaseType) found=c.GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.DeclaredOnly);
      f=found; fields[key]=f;} return f?.GetValue(value);
  }
  /// <summary>
  /// Treats any IEnumerable as a sequence of objects and anything else, including null, as an empty
  /// one, so a missing list field simply yields no entries.
  /// </summary>
  private static IEnumerable<object> Values(object value) => value is System.Collections.IEnumerable e ? e.Cast<object>() : Enumerable.Empty<object>();
  /// <summary>
  /// Components and GameObjects are named by their prefab name, other Unity objects by their name,
  /// and null by an empty string, which Edge treats as nothing to record.
  /// </summary>
  private static string Name(object value) => value switch{Component c=>Utils.GetPrefabName(c.gameObject),GameObject g=>Utils.GetPrefabName(g),Object o=>o.name,null=>"",_=>value.ToString() ?? ""};
  private static string Ref(object value) => Name(value);
  internal static void Tick() {
    string path=System.Environment.GetEnvironmentVariable("VIKING_CODEX_ACCURACY_CAPTURE"); if(string.IsNullOrEmpty(path)) return;
    // Once captured, each call checks for the request file and, on the server, shuts the network
    // down before quitting the application.
    if(captured) { if(File.Exists(Path.Combine(path,"shutdown.request")) && ZNet.instance && ZNet.instance.IsServer()) {ZNet.instance.Shutdown(true);Application.Quit();} return; }
    if(!ObjectDB.instance || !ZNetScene.instance || !ZoneSystem.instance || !ZNet.instance || !ZNet.instance.IsServer()) return;
    // The first ready tick only sets the deadline: if everything becomes ready at 40 seconds after
    // startup, the capture runs on the first tick at or after 55 seconds.
    if(waitUntil==0f) {waitUntil=Time.realtimeSinceStartup+15f;return;} if(Time.realtimeSinceStartup<waitUntil) return;
    // captured is still false here, so a server with peers throws again on every later tick rather
    // than capturing.
    if(ZNet.instance.GetPeers().Count!=0) throw new System.InvalidOperationException("Accuracy capture requires an empty disposable server");
    // The flag is set before any work, so an exception later in the capture is not retried on the
    // next tick.
    captured=true; Directory.CreateDirectory(path);
    // The Unity boolean check drops null or destroyed entries, and Distinct removes prefabs that
    // appear in more than one registry.
    var roots=ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).Concat(ObjectDB.instance.m_items).Where(p=>p).Distinct().ToArray();
    var sources=new System.Collections.Generic.List<object>(); var edges=new System.Collections.Generic.List<object>(); var errors=new System.Collections.Generic.List<string>();
    // Each dungeonThemes tuple holds a generator's theme mask, with the biome and origin where
    // that generator was placed, for the dungeon-room pass below.
    var inspected=new System.Collections.Generic.HashSet<string>(); var dungeonThemes=new System.Collections.Generic.List<System.Tuple<long,string,string>>();
    void Source(GameObject obj,string biome,string kind,string origin){ if(obj) sources.Add(new{prefab=Utils.GetPrefabName(obj),biome,kind,origin}); }
    void Edge(GameObject from,object to,string kind){ if(from && to!=null && Name(to)!="") edges.Add(new{source=Utils.GetPrefabName(from),product=Ref(to),kind}); }
    // The visited key combines instance ID, biome and origin, so a prefab can be recorded in
    // several placement contexts but never twice in the same one, which also ends cycles between
    // prefabs that reference each other.
    void Inspect(GameObject obj,string biome,string origin,bool scanChildren){
      if(!obj) return; string key=obj.GetInstanceID()+"|"+biome+"|"+origin; if(!inspected.Add(key)) return;
      // The registry pass uses an empty biome, so it records only product edges, not placement
      // sources.
      if(biome!="") Source(obj,biome,"placement",origin);
      // With scanChildren, inactive children are included too, because the true argument asks for
      // them.
      var components=scanChildren?obj.GetComponentsInChildren<Component>(true):obj.GetComponents<Component>();
      foreach(var c in components) {
        if(!c || !(c is MonoBehaviour)) continue;
        var go=c.gameObject; string owner=c.GetType().Name;
        // Only these component types are examined; every other MonoBehaviour on the prefab is
        // ignored.
        if(c is ItemDrop || c is Character || c is CharacterDrop || c is Pickable || c is PickableItem || c is Fish || c is Beehive || c is SapCollector || c is CreatureSpawner || c is SpawnArea || c is Plant || c is Trader || c is TreeBase || c is TreeLog || c is MineRock || c is MineRock5 || c is Destructible || c is Container || c is CookingStation || c is Fermenter || c is Smelter || c is DungeonGenerator || c is OfferingBowl || c is EggGrow || c is Growup || c is Procreation || c is Feast) {
        if(c is DungeonGenerator) { if(biome!="") dungeonThemes.Add(System.Tuple.Create(System.Convert.ToInt64(Field(c,"m_themes")),biome,origin)); }
        if(c is ItemDrop && biome!="") Source(go,biome,"loose-item",origin);
        if(c is Character && !(c is Player) && biome!="") Source(go,biome,"creature",origin);
        // Each drop-table field is probed on every matching component; a component lacking the
        // field produces no edges because Field and Values both fall back to empty.
        foreach(var field in new[]{"m_dropItems","m_dropWhenDestroyed","m_defaultItems","m_extraDrops"}) foreach(var drop in Values(Field(Field(c,field),"m_drops"))) Edge(obj,Field(drop,"m_item"),owner+"."+field);
        if(c is CharacterDrop) foreach(var drop in Values(Field(c,"m_drops"))) Edge(obj,Field(drop,"m_prefab"),"creature-drop");
        if(c is Pickable) Edge(obj,Field(c,"m_itemPrefab"),"pickable");
        if(c is PickableItem) { Edge(obj,Field(c,"m_itemPrefab"),"loose-pickup"); foreach(var e in Values(Field(c,"m_randomItemPrefabs"))) Edge(obj,Field(e,"m_item"),"random-pickup"); }
        if(c is Fish) Edge(obj,Field(c,"m_pickupItem"),"fish-catch");
        if(c is Beehive) Edge(obj,Field(c,"m_honeyItem"),"honey");
        if(c is SapCollector) Edge(obj,Field(c,"m_spawnItem"),"sap");
        // A spawned creature is inspected only in a placement context, so it inherits the
        // spawner's biome and origin as its own source.
        if(c is CreatureSpawner) {var creature=Field(c,"m_creaturePrefab") as GameObject;Edge(obj,creature,"creature-spawn");if(creature && biome!="") Inspect(creature,biome,origin,false);}
        if(c is SpawnArea) foreach(var entry in Values(Field(c,"m_prefabs"))) {var creature=Field(entry,"m_prefab") as GameObject;Edge(obj,creature,"spawn-area");if(creature && biome!="") Inspect(creature,biome,origin,false);}
        // Log, sub-log and destruction-spawn prefabs are inspected with their children, since the
        // produced object may carry its drops below the root.
        foreach(var field in new[]{"m_logPrefab","m_subLogPrefab","m_spawnWhenDestroyed"}) { var val=Field(c,field) as GameObject; if(val!=null){Edge(obj,val,owner+"."+field);if(biome!="") Inspect(val,biome,origin,true);} }
        if(c is OfferingBowl) { var boss=Field(c,"m_bossPrefab") as GameObject;Edge(obj,boss,"boss-summon");if(boss && biome!="") Inspect(boss,biome,origin,false);Edge(obj,Field(c,"m_itemPrefab"),"offering-reward"); }
        // Definitive produced prefabs only. Do not edge Breeding:nearby creatures and generic feeding requirements: they are ambiguous without live interactions.
        foreach(var field in new[]{"m_offspring","m_noPartnerOffspring","m_grownPrefab"}) { var val=Field(c,field) as GameObject; if(val!=null){Edge(obj,val,owner+"."+field);if(biome!="") Inspect(val,biome,origin,true);} }
        if(c is Growup) foreach(var alt in Values(Field(c,"m_altGrownPrefabs"))) Edge(obj,Field(alt,"m_prefab"),"alternate-adult");
        if(c is Feast) Edge(obj,Field(c,"m_foodItem"),"feast-serving");
        // In the registry pass a plant's allowed-biome value becomes a cultivation source even
        // though the plant has no placement.
        if(c is Plant && biome=="") { var biomeText=Field(c,"m_biome")?.ToString() ?? ""; if(biomeText!="") Source(obj,biomeText,"cultivation","allowed-growing-biomes"); }
        if(c is Plant) foreach(var pg in Values(Field(c,"m_grownPrefabs")).OfType<GameObject>()) {Edge(obj,pg,"plant-grown");if(biome!="") Inspect(pg,biome,origin,true);}
        // Conversion edges run from the input item to the output item rather than from the
        // station, for any component carrying an m_conversion list.
        foreach(var e in Values(Field(c,"m_conversion"))) { if(Field(e,"m_from") is ItemDrop fromItem && Field(e,"m_to") is ItemDrop toItem) edges.Add(new{source=Ref(fromItem),product=Ref(toItem),kind=owner+".conversion"}); }
        // The trader origin appends the entry's required global key, so a locked item keeps its
        // unlock condition in the record.
        if(c is Trader) foreach(var t in Values(Field(c,"m_items"))){var p=Field(t,"m_prefab");Edge(obj,p,"trader"); if(p is ItemDrop d && biome!="") Source(d.gameObject,biome,"trader",origin+";key="+Field(t,"m_requiredGlobalKey"));}
        }
      }
    }
    // Per-prefab exceptions are logged into errors so one faulty prefab does not stop the registry
    // pass.
    foreach(var p in roots) { try{Inspect(p,"","registry",false);}catch(System.Exception e) {errors.Add(p.name+": "+e.Message);} }
    // Bare enabled spawn entries are the native world-population truth; placements additionally contribute.
    foreach(var list in Resources.FindObjectsOfTypeAll<SpawnSystemList>()) foreach(var s in list.m_spawners) if(s.m_enabled && !s.m_devDisabled && s.m_prefab) {
      // Only entries that are enabled, not dev-disabled and have a prefab count; the list name,
      // required key and required event are packed into the origin string.
      Source(s.m_prefab,s.m_biome.ToString(),"spawn-list",list.name+";key="+s.m_requiredGlobalKey+";event="+s.m_requiredPersistentEvent); Inspect(s.m_prefab,s.m_biome.ToString(),list.name,false);
    }
    foreach(var veg in Values(Field(ZoneSystem.instance,"m_vegetation"))) { var p=Field(veg,"m_prefab") as GameObject;
      if(p!=null) {try{Inspect(p,Field(veg,"m_biome")?.ToString() ?? "","vegetation",true);}catch(System.Exception e){errors.Add("vegetation "+p.name+": "+e.Message);}}
    }
    // A location is skipped only when m_enable is explicitly false; the asset is loaded through
    // reflected Load, Asset and Release calls, and Release runs only after a successful Load.
    foreach(var loc in Values(Field(ZoneSystem.instance,"m_locations"))) { var enabled=Field(loc,"m_enable"); if(enabled is bool b && !b) continue; var asset=Field(loc,"m_prefab");
      if(asset==null) continue; var t=asset.GetType(); bool loaded=false;
      try{ t.GetMethod("Load").Invoke(asset,null); loaded=true; var root=t.GetProperty("Asset").GetValue(asset) as GameObject; if(root) Inspect(root,Field(loc,"m_biome")?.ToString() ?? "",Field(loc,"m_prefabName")?.ToString() ?? "location",true); else errors.Add("Location asset unavailable: "+Field(loc,"m_prefabName"));}
      catch(System.Exception e){errors.Add("location "+Field(loc,"m_prefabName")+": "+e.Message);} finally{if(loaded) t.GetMethod("Release").Invoke(asset,null);}
    }
    // This pass must follow the location pass, because dungeonThemes is filled only by generators
    // found in placed locations.
    foreach(var db in Resources.FindObjectsOfTypeAll<DungeonDB>()) foreach(var room in Values(Field(db,"m_rooms"))) { var on=Field(room,"m_enabled"); if(on is bool d && !d) continue; long theme=System.Convert.ToInt64(Field(room,"m_theme"));
      // A room matches a generator when their bit masks share any bit: a generator mask of 6 and a
      // room theme of 4 match, but a room theme of 1 does not. Distinct drops repeated identical
      // contexts.
      var contexts=dungeonThemes.Where(t=>(t.Item1 & theme)!=0).Distinct().ToArray(); if(contexts.Length==0) continue;
      var asset=Field(room,"m_prefab"); var t=asset?.GetType(); bool loaded=false;
      // A continue inside the try still runs the finally block, so an asset that was loaded is
      // always released.
      try{ if(asset==null) continue; t.GetMethod("Load").Invoke(asset,null); loaded=true; var root=t.GetProperty("Asset").GetValue(asset) as GameObject; if(!root) {errors.Add("Dungeon room asset unavailable"); continue;}
        foreach(var context in contexts) Inspect(root,context.Item2,"dungeon:"+root.name+"@"+context.Item3,true);
      }catch(System.Exception e){errors.Add("Dungeon room: "+e.Message);} finally{if(loaded) t.GetMethod("Release").Invoke(asset,null);}
    }
    var items=ObjectDB.instance.m_items.Where(i=>i && i.GetComponent<ItemDrop>()).Select(i=>{var data=i.GetComponent<ItemDrop>().m_itemData;return new{prefab=i.name,name=data.m_shared.m_name,description=data.m_shared.m_description,type=data.m_shared.m_itemType.ToString(),skill=data.m_shared.m_skillType.ToString(),maxQuality=data.m_shared.m_maxQuality,maxStack=data.m_shared.m_maxStackSize,food=data.m_shared.m_food,stamina=data.m_shared.m_foodStamina,eitr=data.m_shared.m_foodEitr,icon=data.GetIcon()!=null};}).ToArray();
    // Station levels and ingredient amounts are listed for each quality from 1 to the maximum, at
    // least one entry: an item with a maximum quality of 4 gets four values.
    var textRecipes=ObjectDB.instance.m_recipes.Where(r=>r && r.m_item).Select(r=>new{name=r.name,output=Ref(r.m_item),enabled=r.m_enabled,amount=r.m_amount,qualityMultiplier=r.m_qualityResultAmountMultiplier,oneIngredient=r.m_requireOnlyOneIngredient,upgradeOnly=r.m_noCraftOnlyUpgrade,station=Ref(r.m_craftingStation),repairStation=Ref(r.m_repairStation),stationLevels=Enumerable.Range(1,System.Math.Max(1,r.m_item.m_itemData.m_shared.m_maxQuality)).Select(q=>r.GetRequiredStationLevel(q)).ToArray(),requirements=r.m_resources.Where(x=>x?.m_resItem).Select(x=>new{item=Ref(x.m_resItem),amounts=Enumerable.Range(1,System.Math.Max(1,r.m_item.m_itemData.m_shared.m_maxQuality)).Select(q=>x.GetAmount(q)).ToArray(),recover=x.m_recover}).ToArray()}).ToArray();
    // Native buildable recipes live on Piece objects, not CraftingStation recipe lists.
    var textBuilds=roots.Select(p=>new{go=p,piece=p.GetComponent<Piece>()}).Where(x=>x.piece).Select(x=>new{prefab=x.go.name,name=x.piece.m_name,description=x.piece.m_description,enabled=x.piece.m_enabled,station=Ref(x.piece.m_craftingStation),requirements=(x.piece.m_resources??System.Array.Empty<Piece.Requirement>()).Where(r=>r?.m_resItem).Select(r=>new{item=Ref(r.m_resItem),amount=r.GetAmount(1),recover=r.m_recover}).ToArray()}).ToArray();
    // Every non-player Character prefab among the roots is listed, bosses flagged.
    var textCreatures=roots.Select(p=>new{go=p,character=p.GetComponent<Character>()}).Where(x=>x.character && !(x.character is Player)).Select(x=>new{prefab=x.go.name,name=x.character.m_name,boss=x.character.m_boss}).ToArray();
    var catalog=new {schema=1,game=Version.GetVersionString(false),items,recipes=textRecipes,pieces=textBuilds,creatures=textCreatures,sources,edges,errors,plugins=BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p=>new{guid=p.Metadata.GUID,version=p.Metadata.Version.ToString()}).ToArray(),scope="Direct native registries, enabled spawn lists, vegetation, loaded location assets and matching-theme dungeon rooms. Source edges are provenance, not an automatic claim of complete obtainability; world/event conditions still apply."};
    // Any existing catalog in the folder is overwritten.
    File.WriteAllText(Path.Combine(path,"native-catalog.json"),Newtonsoft.Json.JsonConvert.SerializeObject(catalog,Formatting.Indented));
    Plugin.Log.LogInfo("Codex accuracy capture: "+items.Length+" items, "+textRecipes.Length+" recipes, "+errors.Count+" capture errors.");

    // Formatting validation is non-mutating. It covers every registered recipe and creature.
    var failures=new System.Collections.Generic.List<string>(); int checks=0;
    // Every call counts as one check, whether it passes or fails.
    void Check(bool result,string message){checks++;if(!result)failures.Add(message);}
    foreach(var recipe in ObjectDB.instance.m_recipes.Where(r=>r && r.m_item)) {
      try {
        string text=NativeDetails.Recipe(recipe,null,false);
        Check(text.Contains(recipe.name),recipe.name+" identifies recipe");
        if(recipe.m_requireOnlyOneIngredient) Check(text.Contains("Choose ONE"),recipe.name+" alternatives");
        // Checks every quality boundary.
        for(int q=recipe.m_noCraftOnlyUpgrade?2:1;q<=System.Math.Max(1,recipe.m_item.m_itemData.m_shared.m_maxQuality);q++){
          // Upgrade-only recipes start at quality 2: with a maximum quality of 3 the text must
          // contain "Upgrade to quality 2" and "Upgrade to quality 3" but not "Craft quality 1".
          Check(text.Contains(q==1?"Craft quality 1":"Upgrade to quality "+q),recipe.name+" quality "+q);
          // The station level is expected only for qualities where the recipe reports a required
          // station.
          if(recipe.GetRequiredStation(q)) Check(text.Contains("(level "+recipe.GetRequiredStationLevel(q)+")"),recipe.name+" native station level "+q);
        }
      } catch(System.Exception e) {failures.Add(recipe.name+": "+e);}
    }
    // A known Material is not evidence of an acquisition source. Unknown edges expose nothing.
    var wood=new CodexEntry{Prefab="Wood",Name="Wood"};
    // With no other entries passed, no relationship is known, so the rendered text must show no
    // source or product lines.
    var woodText=NativeReference.Details(wood,new CodexEntry[0]);
    Check(!woodText.Contains(" from:") && !woodText.Contains(" produces:"),"Unknown endpoints are not revealed");
    // Each creature is rendered against an empty entry list, so the text must name the prefab and
    // must not reveal drops.
    foreach(var p in roots) { var ch=p.GetComponent<Character>(); if(ch && !(ch is Player)) {try{var text=NativeDetails.Creature(new CodexEntry{Prefab=p.name,Creature=ch},new CodexEntry[0]);Check(text.Contains("Native creature prefab"),p.name+" creature formatting");Check(!text.Contains("Known drop:"),p.name+" unknown drops remain hidden");}catch(System.Exception e) {failures.Add(p.name+": "+e);}}}
    // passed is true only when no check failed and no rendering threw.
    File.WriteAllText(Path.Combine(path,"native-detail-checks.json"),Newtonsoft.Json.JsonConvert.SerializeObject(new{checks,passed=failures.Count==0,failures,scope="Native recipe detail formatting for every registered recipe and spoiler-empty reference check; UI and multiplayer require separate acceptance."},Formatting.Indented));
  }
}
