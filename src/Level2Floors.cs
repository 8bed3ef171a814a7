/*
 * Restyles the casino's four floors while the second level runs in the casino scene, and puts them
 * back afterwards. Tick is polled by the caller and, at most once a second, picks up CasinoFloor
 * objects it has not handled yet. Apply records each touched renderer's property block and enabled
 * flag and each light's color before overriding them, then builds framed panels under a child
 * object of the floor. Every mesh, material and texture created is cached and listed in assets, so
 * Reset can restore each recorded value and destroy each created object in one pass.
 * RemixNativePools is a separate static, server-only step on the stamp manager's per-floor table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Mirror;

namespace Level2Casino {
    internal sealed class Level2Floors : IDisposable {
        /// <summary>
        /// assets owns every Mesh, Material and Texture2D this class creates; Reset destroys them
        /// all, so nothing created here may be shared outside it.
        /// </summary>
        private readonly Action<string> log; private readonly List<Floor> floors = new List<Floor>(); private readonly List<UnityEngine.Object> assets = new();
        /// <summary>
        /// art is keyed by floor*10+variant, so floor 2 variant 1 is key 21; frames is keyed by
        /// floor index alone.
        /// </summary>
        private readonly Dictionary<int, Material> art = new(); private readonly Dictionary<int, Material> frames = new();
        /// <summary>
        /// sceneHandle -1 means no scene is tracked; nextScan is an unscaled-time deadline; applied
        /// is true while at least one floor is tracked.
        /// </summary>
        private Mesh panelMesh, frameMesh; private float nextScan; private int sceneHandle = -1; private bool applied;
        private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Reflection lookup of a non-public field; if it is absent this stays null and
        /// RemixNativePools returns false.
        /// </summary>
        private static readonly FieldInfo FloorLookup = typeof(StampManager).GetField("_lootTableByFloor", Fields);
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color"), CustomColor = Shader.PropertyToID("_Color_Base"), EmissionColor = Shader.PropertyToID("_EmissionColor");
        internal Level2Floors(Action<string> log) { this.log = log; }
        /// <summary>
        /// Meant to be called repeatedly; level2Active is supplied by the caller and is the only
        /// outside switch.
        /// </summary>
        internal void Tick(bool level2Active) {
            var scene = SceneManager.GetActiveScene();
            // Leaving the level or the loaded casino scene undoes everything, and the guard keeps
            // this from calling Reset every frame once nothing is applied.
            if (!level2Active || scene.name != "CasinoScene" || !scene.isLoaded) { if (applied || floors.Count > 0) Reset(); return; }
            // A reloaded scene has a new handle, and the old records point at destroyed objects,
            // so they are cleared before the new scene is tracked.
            if (sceneHandle != scene.handle) { Reset(); sceneHandle = scene.handle; }
            // Uses unscaled time so scanning continues when timeScale is 0; a scan at 10.3 s sets
            // the next one for 11.3 s.
            if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + 1f;
            // Inactive floors are included so they are restyled before they are shown.
            var natives = UnityEngine.Object.FindObjectsByType<CasinoFloor>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Sorting makes floors get applied and logged in index order.
            Array.Sort(natives, (a,b)=>a.floorIndex.CompareTo(b.floorIndex));
            foreach (var native in natives) {
                // Only indices 1 to 4 in the active scene are handled; floors from other loaded
                // scenes are skipped.
                if (native == null || native.gameObject.scene != scene || native.floorIndex < 1 || native.floorIndex > 4) continue;
                // Reference match against tracked floors, so each native floor is applied once
                // while floors that appear later are still picked up.
                bool present=false; foreach(var f in floors) if(f.Native==native){present=true;break;}
                if (present) continue;
                var floor = new Floor { Native = native }; floors.Add(floor);
                // A failed Apply is logged but the floor stays tracked, so it is not retried every
                // scan and whatever it recorded is still restored by Reset.
                try { Apply(floor); } catch (Exception e) { log?.Invoke("Level 2 floor appearance held: " + e.Message); }
            }
            applied = floors.Count > 0;
        }
        /// <summary>
        /// Returns true only when all four floors appear exactly once with non-null pools; any
        /// duplicate index or null pool returns false before any write, so the table is either
        /// fully remapped or left untouched.
        /// </summary>
        internal static bool RemixNativePools(StampManager manager) {
            if (!NetworkServer.active || manager == null || manager.gameObject.scene.name != "CasinoScene" || FloorLookup == null) return false;
            if (!(FloorLookup.GetValue(manager) is System.Collections.IDictionary table)) return false;
            // Arrays of length 5 are indexed directly by floorIndex; slot 0 stays empty.
            var floors = new CasinoFloor[5]; var pools = new object[5];
            foreach (System.Collections.DictionaryEntry entry in table) {
                // Keys that are not CasinoFloor or are out of range are skipped and keep their
                // pool.
                if (!(entry.Key is CasinoFloor floor) || floor == null || floor.floorIndex < 1 || floor.floorIndex > 4) continue;
                if (floors[floor.floorIndex] != null || entry.Value == null) return false;
                floors[floor.floorIndex] = floor; pools[floor.floorIndex] = entry.Value;
            }
            for (int floor = 1; floor <= 4; floor++) if (floors[floor] == null || pools[floor] == null) return false;
            // Pools come from the snapshot, not the table, so writing floor 1's entry cannot
            // change what floor 2 reads.
            for (int floor = 1; floor <= 4; floor++) table[floors[floor]] = pools[Level2FloorPlan.SourcePool(floor)];
            return true;
        }
        private void Apply(Floor floor) {
            // Includes renderers on inactive children.
            var colors = Colors(floor.Native.floorIndex); var renderers = floor.Native.GetComponentsInChildren<Renderer>(true);
            Material source = null;
            foreach (var renderer in renderers) {
                // Skips non-mesh renderers and anything under a game, NPC or networked object, so
                // gameplay and synchronized objects keep their look.
                if (renderer == null || !(renderer is MeshRenderer) || renderer.GetComponentInParent<GameBase>() != null || renderer.GetComponentInParent<NPC>() != null || renderer.GetComponentInParent<NetworkIdentity>() != null) continue;
                string path = RelativePath(renderer.transform, floor.Native.transform);
                if (path.IndexOf("NPC",StringComparison.OrdinalIgnoreCase)>=0 || path.IndexOf("Npc",StringComparison.Ordinal)>=0 || path.IndexOf("Cosmetics",StringComparison.Ordinal)>=0 || path.IndexOf("ObjectStamp",StringComparison.Ordinal)>=0) continue;
                if (renderer.GetComponent<TMPro.TMP_Text>() != null) continue;
                // Renderers that match no keyword rule are neither changed nor recorded.
                string name=renderer.name; if(!TintFor(path,name,colors,out var color)) continue;
                // The first usable material of any tinted renderer becomes the fallback source for
                // generated materials; if none is found no gallery is built.
                var materials=renderer.sharedMaterials; if(source==null) foreach(var m in materials)if(m!=null&&m.shader!=null){source=m;break;}
                // The original block is captured before any change, and the enabled flag before
                // the hiding below, so Reset restores both.
                var original=new MaterialPropertyBlock(); renderer.GetPropertyBlock(original); floor.Surfaces.Add(new Surface{Renderer=renderer,Original=original,WasEnabled=renderer.enabled});
                // Starts from the current block so other overrides survive; all three color names
                // are set because shaders differ in which one they read.
                var tint=new MaterialPropertyBlock(); renderer.GetPropertyBlock(tint); tint.SetColor(BaseColor,color); tint.SetColor(ColorId,color); tint.SetColor(CustomColor,color);
                // Emission is 65% of the accent; an accent of (.20, .91, .95) gives about (.13,
                // .59, .62).
                if(name.IndexOf("Neon",StringComparison.OrdinalIgnoreCase)>=0)tint.SetColor(EmissionColor,colors.Accent*.65f);
                renderer.SetPropertyBlock(tint);
                // Grunge and Balloon renderers are hidden only when they carry no collider and are
                // not networked, so nothing that blocks movement becomes invisible.
                if(name.IndexOf("Grunge",StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("Balloon", StringComparison.OrdinalIgnoreCase)>=0) { if (renderer.GetComponent<Collider>() == null && renderer.GetComponentInParent<NetworkIdentity>() == null) renderer.enabled = false; }
            }
            // Each light's color is saved, then moved 62% toward the palette light; a channel of
            // 1.0 toward .65 becomes about .78.
            foreach (var light in floor.Native.GetComponentsInChildren<Light>(true)) { if (light == null || light.GetComponentInParent<NetworkIdentity>() != null) continue; floor.Lamps.Add(new Lamp { Light = light, Color = light.color }); light.color = Color.Lerp(light.color, colors.Light, .62f); }
            // Parented with worldPositionStays false, so mount positions are local to the floor;
            // Reset destroys this object and everything under it.
            floor.Decor = new GameObject("Level 2 " + Level2FloorPlan.Name(floor.Native.floorIndex) + " Wall Gallery"); floor.Decor.transform.SetParent(floor.Native.transform, false);
            if (source != null) BuildGallery(floor, source, colors);
            log?.Invoke("Level 2 " + Level2FloorPlan.Name(floor.Native.floorIndex) + ": " + floor.Surfaces.Count + " native surfaces restyled; " + floor.Lamps.Count + " native lights; baseline colliders and navigation retained.");
        }
        /// <summary>
        /// The first matching rule wins, so order matters: "Wall_Trim" gets the wall color, not the
        /// accent. The path includes the renderer's own name, so "Floor_Roof" skips the floor rule
        /// and matches the roof rule, which lightens the wall color 20% toward white.
        /// </summary>
        private static bool TintFor(string path, string name, Palette palette, out Color color) {
            color=Color.white;
            if(name.IndexOf("Grunge",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Balloon",StringComparison.OrdinalIgnoreCase)>=0){color=palette.Accent;return true;}
            if(path.IndexOf("Walls",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Wall",StringComparison.OrdinalIgnoreCase)>=0){color=palette.Wall;return true;}
            if(name.IndexOf("Floor",StringComparison.OrdinalIgnoreCase)>=0&&name.IndexOf("Roof",StringComparison.OrdinalIgnoreCase)<0){color=palette.Floor;return true;}
            if(path.IndexOf("Roof",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Ceiling",StringComparison.OrdinalIgnoreCase)>=0){color=Color.Lerp(palette.Wall,Color.white,.2f);return true;}
            if(name.IndexOf("Trim",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Rail",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Neon",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Light",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Sculpture",StringComparison.OrdinalIgnoreCase)>=0){color=palette.Accent;return true;}
            if(name.IndexOf("Chair",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Couch",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Sofa",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Front_Desk",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Bar_Table",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Bench",StringComparison.OrdinalIgnoreCase)>=0){color=palette.Textile;return true;}
            return false;
        }
        /// <summary>
        /// Builds at most eight frames per floor; count rises only for frames actually built, so
        /// names stay contiguous and variants cycle 0, 1, 2.
        /// </summary>
        private void BuildGallery(Floor floor, Material source, Palette palette) {
            int count=0;
            foreach (var mount in GalleryMounts(floor.Native.floorIndex)) {
                // A mount is skipped when its wall path is missing under the floor or lacks a
                // MeshRenderer; the wall is only checked for existence and is not used for
                // placement.
                var surface=floor.Native.transform.Find(mount.Source); if(surface==null||surface.GetComponent<MeshRenderer>()==null||!Finite(mount.Position)) continue;
                var group=new GameObject("Framed "+Level2FloorPlan.Name(floor.Native.floorIndex)+" Artwork "+(count+1));
                group.transform.SetParent(floor.Decor.transform,false);
                // LookRotation turns local +Z to the mount normal; the unit panel is scaled to 2.4
                // by 2.8 in the floor's local space.
                group.transform.localPosition=mount.Position; group.transform.localRotation=Quaternion.LookRotation(mount.Normal,Vector3.up); group.transform.localScale=new Vector3(2.4f,2.8f,1f);
                AddMesh(group.transform,"Gallery Artwork",PanelMesh(),ArtMaterial(source,palette,floor.Native.floorIndex,count%3),Vector3.zero);
                // The frame sits .014 along the normal from the artwork.
                AddMesh(group.transform,"Gallery Frame",FrameMesh(),FrameMaterial(source,palette,floor.Native.floorIndex),new Vector3(0,0,.014f));
                if(++count>=8)return;
            }
        }
        /// <summary>
        /// Positions and facing normals are in floor-local space, each paired with the wall path it
        /// depends on; floor 4 and any other index use the default list, whose eight entries match
        /// the cap in BuildGallery.
        /// </summary>
        private static GalleryMount[] GalleryMounts(int floor) {
            switch(floor) {
            case 1: return new []{new GalleryMount(42.98142f,3.8f,31.95404f,-.70711f,0,-.7071f,"Baked_F1/Base_Model/Walls-Outer/SM_Buildings_Wall_5x3_01 (9)"),new GalleryMount(31.95404f,3.8f,42.98155f,-.70711f,0,-.7071f,"Baked_F1/Base_Model/Walls-Outer/SM_Buildings_Wall_5x3_01 (9)")};
            case 2: return new []{new GalleryMount(.17542f,3.79845f,41.01172f,.98331f,-.02387f,.18036f,"Baked_F2/Base_Model/Floor and Ceiling/TestScale01_B/SM_Walls_F2"),new GalleryMount(50.03014f,3.79844f,41.01015f,-.98743f,-.02397f,.15622f,"Baked_F2/Base_Model/Floor and Ceiling/TestScale01_B/SM_Walls_F2")};
            case 3: return new []{new GalleryMount(46.32126f,3.8f,9,-1,0,0,"Baked_F3/Base_Model/Floor and Ceiling/TestScale02/pasted__Level02_GRP/SM_Floor3_Floor/polySurface202"),new GalleryMount(1.71595f,3.8f,32.05776f,.45855f,0,.88867f,"Baked_F3/Base_Model/Floor and Ceiling/TestScale02/pasted__Level02_GRP/SM_Floor3_Floor/polySurface202"),new GalleryMount(48.28404f,3.8f,32.05776f,-.45855f,0,.88867f,"Baked_F3/Base_Model/Floor and Ceiling/TestScale02/pasted__Level02_GRP/SM_Floor3_Floor/polySurface202")};
            default: return new []{new GalleryMount(9,3.8f,-.12975f,0,0,1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(9.01047f,3.8f,49.5963f,.1611f,0,-.98694f,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(18,3.8f,-.12975f,0,0,1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(18.00004f,3.8f,49.82768f,.00058f,0,-1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(32,3.8f,-.12975f,0,0,1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(31.99996f,3.8f,49.82769f,-.00057f,0,-1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(41,3.8f,-.12975f,0,0,1,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor"),new GalleryMount(40.98953f,3.8f,49.59956f,-.1611f,0,-.98694f,"Base_Model/Floor and Ceiling/TestScale03/polySurface203/SM_Walls_4thFloor")};
            }
        }
        /// <summary>
        /// Mesh and material are shared, not copied; shadows and probes are off on the generated
        /// panels.
        /// </summary>
        private static void AddMesh(Transform parent,string name,Mesh mesh,Material material,Vector3 offset){var go=new GameObject(name);go.transform.SetParent(parent,false);go.transform.localPosition=offset;go.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;renderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;}
        /// <summary>
        /// Built lazily once and shared by every panel: a unit quad centered on the origin with UVs
        /// covering the whole texture.
        /// </summary>
        private Mesh PanelMesh(){if(panelMesh!=null)return panelMesh;panelMesh=MeshOf("Level 2 Gallery Plane",new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(.5f,.5f,0),new Vector3(-.5f,.5f,0)},new[]{0,1,2,0,2,3},new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)});return panelMesh;}
        /// <summary>
        /// Four strips form a ring from .48 to .53 around the panel's ±.5 edges, so the frame
        /// covers .02 inside each edge and extends .03 beyond.
        /// </summary>
        private Mesh FrameMesh(){if(frameMesh!=null)return frameMesh;var vertices=new List<Vector3>();var triangles=new List<int>();var uv=new List<Vector2>();Quad(vertices,triangles,uv,-.53f,-.53f,.53f,-.48f);Quad(vertices,triangles,uv,-.53f,.48f,.53f,.53f);Quad(vertices,triangles,uv,-.53f,-.48f,-.48f,.48f);Quad(vertices,triangles,uv,.48f,-.48f,.53f,.48f);frameMesh=MeshOf("Level 2 Fine Gallery Frame",vertices.ToArray(),triangles.ToArray(),uv.ToArray());return frameMesh;}
        /// <summary>
        /// Appends four corners from (x1,y1) around to (x1,y2) and two triangles offset by the
        /// current vertex count; each strip gets full 0 to 1 UVs.
        /// </summary>
        private static void Quad(List<Vector3> vertices,List<int> triangles,List<Vector2> uv,float x1,float y1,float x2,float y2){int i=vertices.Count;vertices.Add(new Vector3(x1,y1,0));vertices.Add(new Vector3(x2,y1,0));vertices.Add(new Vector3(x2,y2,0));vertices.Add(new Vector3(x1,y2,0));uv.Add(new Vector2(0,0));uv.Add(new Vector2(1,0));uv.Add(new Vector2(1,1));uv.Add(new Vector2(0,1));triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3});}
        /// <summary>
        /// Registered in assets so Reset destroys it; the cached fields are nulled there and
        /// rebuilt on next use.
        /// </summary>
        private Mesh MeshOf(string name,Vector3[] vertices,int[] triangles,Vector2[] uv){var mesh=new Mesh{name=name,vertices=vertices,triangles=triangles,uv=uv};mesh.RecalculateBounds();mesh.RecalculateNormals();mesh.RecalculateTangents();assets.Add(mesh);return mesh;}
        /// <summary>
        /// One frame material per floor; metallic is .15 on floor 3 and .7 elsewhere.
        /// </summary>
        private Material FrameMaterial(Material source,Palette palette,int floor){if(frames.TryGetValue(floor,out var m))return m;m=CleanMaterial(source,"Level 2 "+Level2FloorPlan.Name(floor)+" Gallery Frame");Colorize(m,palette.Accent);if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",floor==3?.15f:.7f);if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",.48f);frames[floor]=m;return m;}
        /// <summary>
        /// Base color is white so the texture shows unchanged, and the same texture drives a faint
        /// emission at 0.12.
        /// </summary>
        private Material ArtMaterial(Material source,Palette palette,int floor,int variant){int key=floor*10+variant;if(art.TryGetValue(key,out var m))return m;m=CleanMaterial(source,"Level 2 "+Level2FloorPlan.Name(floor)+" Artwork "+variant);Colorize(m,Color.white);var texture=Artwork(palette,floor,variant);assets.Add(texture);foreach(var id in new[]{"_BaseMap","_MainTex"})if(m.HasProperty(id))m.SetTexture(id,texture);if(m.HasProperty("_EmissionMap")){m.SetTexture("_EmissionMap",texture);}if(m.HasProperty("_EmissionColor")){m.SetColor("_EmissionColor",Color.white*.12f);m.EnableKeyword("_EMISSION");}art[key]=m;return m;}
        private Material CleanMaterial(Material source,string name) {
            // Prefers URP Lit, then Standard; the source material is copied only when neither is
            // found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit"); if (shader == null) shader = Shader.Find("Standard");
            Material material = shader != null ? new Material(shader) : new Material(source); material.name = name; assets.Add(material);
            foreach(var id in new[]{"_BaseMap","_MainTex","_EmissionMap"})if(material.HasProperty(id))material.SetTexture(id,null);
            // These properties and keywords only matter on shaders that define them; on others the
            // calls have no effect.
            foreach(var id in new[]{"_MovingLights","_EmissionIntensity","_Scrolling_Speed","_Triplanar"})if(material.HasProperty(id))material.SetFloat(id,0); material.DisableKeyword("_MOVINGLIGHTS_ON"); material.DisableKeyword("_TRIPLANAR_ON");
            // A _Cull value of 0 means culling off, so both faces of the flat quads render.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull",0); return material;
        }
        private static void Colorize(Material material,Color color){foreach(var id in new[]{"_BaseColor","_Color","_Color_Base"})if(material.HasProperty(id))material.SetColor(id,color);}
        /// <summary>
        /// Fills a 192 by 224 texture pixel by pixel, one pattern per floor index and shifted by
        /// variant.
        /// </summary>
        private static Texture2D Artwork(Palette p,int floor,int variant) {
            const int w=192,h=224;var data=new Color[w*h];
            // u and v sample pixel centers; grain ranges over ±.0125 and only positive values
            // blend toward ink. uu shifts the pattern horizontally by -.055, 0 or +.055 for
            // variants 0, 1 and 2.
            for(int y=0;y<h;y++)for(int x=0;x<w;x++){float u=(x+.5f)/w,v=(y+.5f)/h;Color c=p.Paper;float grain=(((x*17+y*31+variant*13)%29)/28f-.5f)*.025f;c=Color.Lerp(c,p.Ink,Math.Max(0,grain));float uu=u+(variant-1)*.055f;
                // Floor 1 draws arcs every .1 of distance above v = .34, evenly spaced vertical
                // lines below it, and a small ink diamond near the top center.
                if(floor==1){float cx=(uu-.5f)*1.18f,cy=v-.34f,d=Mathf.Sqrt(cx*cx+cy*cy);float a=Math.Abs((d*10)%1-.5f);if(v>.34f&&a<.035f&&d<.63f)c=p.Accent;if(v<.34f&&Math.Abs((uu*12)%1-.5f)<.035f&&uu>.13f&&uu<.87f)c=p.Accent;if(Math.Abs(u-.5f)+Math.Abs(v-.78f)*.6f<.08f)c=p.Ink;}
                else if(floor==2){if(Math.Abs((u*14)%1-.5f)<.012f||Math.Abs((v*16)%1-.5f)<.012f)c=Color.Lerp(p.Paper,p.Accent,.18f);float r=Mathf.Sqrt((uu-.5f)*(uu-.5f)+(v-.56f)*(v-.56f));if(Math.Abs((r*8)%1-.5f)<.034f&&r<.48f)c=r<.25f?p.Accent:p.Textile;if(Math.Abs(v-(.23f+(u-.5f)*.55f))<.012f)c=p.Accent;if(Math.Abs(v-(.18f-(u-.5f)*.55f))<.014f)c=p.Textile;}
                else if(floor==3){float wave=.48f+.09f*Mathf.Sin(v*5+variant*.5f);if(Math.Abs(u-wave)<.008f&&v>.13f&&v<.88f)c=p.Ink;for(int i=0;i<7;i++){float rowY=.21f+i*.092f,side=i%2==0?1:-1;float bx=.48f+.09f*Mathf.Sin(rowY*5+variant*.5f)+side*.13f,dx=(u-bx)*side,dy=(v-rowY)*1.6f-dx*.48f;if(dx*dx/.023f+dy*dy/.0075f<1)c=i%3==0?p.Accent:p.Ink;if(Math.Abs(dy)<.003f&&Math.Abs(dx)<.115f)c=p.Paper;}}
                else {float dx=Math.Abs(u-.5f),dy=Math.Abs(v-.5f),edge=Math.Max(dx,dy*.85f);if(edge>.25f&&edge<.27f||edge>.34f&&edge<.35f)c=p.Accent;float dr=Mathf.Sqrt((u-.5f)*(u-.5f)+(v-.5f)*(v-.5f));if(dr>.16f&&dr<.175f||dr<.035f)c=p.Textile;if((Math.Abs(u-.5f)<.01f&&Math.Abs(v-.5f)<.135f)||(Math.Abs(v-.5f)<.01f&&Math.Abs(u-.5f)<.135f))c=p.Accent;float corner=Math.Min(Math.Abs(u-.14f),Math.Abs(u-.86f)),cornerY=Math.Min(Math.Abs(v-.14f),Math.Abs(v-.86f));if(corner*corner+cornerY*cornerY<.0005f)c=p.Accent;}
                // The outer border is ink, about 8 pixels on each side; data is row-major, and
                // SetPixels reads it from the bottom-left.
                if(u<.04f||u>.96f||v<.035f||v>.965f)c=p.Ink;data[y*w+x]=c;}
            // Apply(true, true) builds mipmaps and releases the CPU copy, so the texture cannot be
            // read back afterwards; clamping stops edge bleed.
            var texture=new Texture2D(w,h,TextureFormat.RGBA32,true){name="Level 2 gallery art "+floor+"-"+variant,wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};texture.SetPixels(data);texture.Apply(true,true);return texture;
        }
        /// <summary>
        /// Floor 4 and any other index fall to the default palette.
        /// </summary>
        static Palette Colors(int floor) {
            switch(floor){
            case 1:return new Palette{Wall=C(.38f,.37f,.34f),Floor=C(.40f,.38f,.34f),Accent=C(.88f,.69f,.37f),Textile=C(.52f,.42f,.30f),Light=C(1f,.82f,.55f),Ink=C(.08f,.09f,.10f),Paper=C(.73f,.61f,.40f)};
            case 2:return new Palette{Wall=C(.41f,.35f,.66f),Floor=C(.44f,.39f,.64f),Accent=C(.20f,.91f,.95f),Textile=C(.71f,.32f,.89f),Light=C(.65f,.80f,1f),Ink=C(.06f,.05f,.14f),Paper=C(.025f,.055f,.11f)};
            case 3:return new Palette{Wall=C(.74f,.85f,.63f),Floor=C(.67f,.57f,.43f),Accent=C(.64f,.72f,.38f),Textile=C(.32f,.57f,.41f),Light=C(.90f,1f,.79f),Ink=C(.09f,.27f,.17f),Paper=C(.90f,.87f,.73f)};
            default:return new Palette{Wall=C(.60f,.67f,.73f),Floor=C(.44f,.48f,.55f),Accent=C(.74f,.79f,.84f),Textile=C(.53f,.20f,.28f),Light=C(.82f,.91f,1f),Ink=C(.12f,.16f,.20f),Paper=C(.27f,.31f,.35f)};
            }
        }
        private static Color C(float r,float g,float b)=>new Color(r,g,b,1);
        private static bool Finite(Vector3 value)=>!float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&!float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.z);
        /// <summary>
        /// Collects names walking upward and reverses them; the result includes the child's own
        /// name but not the parent's, and walks to the root if parent is not an ancestor.
        /// </summary>
        private static string RelativePath(Transform child, Transform parent) { var stack=new List<string>(); while(child!=null&&child!=parent){stack.Add(child.name);child=child.parent;}stack.Reverse();return string.Join("/",stack.ToArray()); }
        /// <summary>
        /// Restores what Apply recorded and destroys created objects, whose destruction Unity
        /// defers to the end of the frame; sceneHandle and nextScan are cleared so the next
        /// qualifying Tick rescans at once.
        /// </summary>
        internal void Reset() { foreach(var floor in floors){foreach(var surface in floor.Surfaces)if(surface.Renderer!=null){surface.Renderer.SetPropertyBlock(surface.Original);surface.Renderer.enabled=surface.WasEnabled;}foreach(var lamp in floor.Lamps)if(lamp.Light!=null)lamp.Light.color=lamp.Color;if(floor.Decor!=null)UnityEngine.Object.Destroy(floor.Decor);}floors.Clear();foreach(var asset in assets)if(asset!=null)UnityEngine.Object.Destroy(asset);assets.Clear();art.Clear();frames.Clear();panelMesh=frameMesh=null;applied=false;sceneHandle=-1;nextScan=0; }
        public void Dispose() { Reset(); }
        /// <summary>
        /// Plain records: Surface and Lamp hold the values Reset restores, Floor groups them per
        /// native floor, and GalleryMount pairs a local position and normal with a wall path.
        /// </summary>
        private sealed class Surface{public Renderer Renderer;public MaterialPropertyBlock Original;public bool WasEnabled;}private sealed class Lamp{public Light Light;public Color Color;}private sealed class Floor{public CasinoFloor Native;public GameObject Decor;public readonly List<Surface> Surfaces=new List<Surface>();public readonly List<Lamp> Lamps=new List<Lamp>();}private sealed class Palette{public Color Wall, Floor, Accent, Textile, Light, Ink, Paper;}private sealed class GalleryMount{public Vector3 Position,Normal;public string Source;internal GalleryMount(float x,float y,float z,float nx,float ny,float nz,string source){Position=new Vector3(x,y,z);Normal=new Vector3(nx,ny,nz);Source=source;}}
    }
}
