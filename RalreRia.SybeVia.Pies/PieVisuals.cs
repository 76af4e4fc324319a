using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using UnityEngine;
namespace RalreRia.SybeVia.Pies {
/// <summary>
/// Pie art embedded in this assembly: icons "SybeVia_Icon_KEY" are gzipped raw 512x512 RGBA32;
/// models "SybeVia_Model_KEY" are gzipped vertex count, float xyz vertices, index count, int
/// indices. KEY is "cooked_" or "uncooked_" plus the pie's asset name.
/// </summary>
public static class PieVisuals{
 static readonly Dictionary<string,Sprite> Icons=new Dictionary<string,Sprite>();
 static byte[] Unpack(string resource){
  using(Stream s=typeof(PieVisuals).Assembly.GetManifestResourceStream(resource)){
   if(s==null)throw new Exception("Missing pie resource: "+resource);
   using(GZipStream d=new GZipStream(s,CompressionMode.Decompress))using(MemoryStream ms=new MemoryStream()){d.CopyTo(ms);return ms.ToArray();}
  }
 }
 /// <summary>
 /// One sprite is cached per key. The data must unpack to exactly 512x512 RGBA32, or it throws.
 /// </summary>
 public static Sprite ReadIcon(string key){
  Sprite cached;if(Icons.TryGetValue(key,out cached))return cached;
  byte[] b=Unpack("SybeVia_Icon_"+key);
  if(b.Length!=512*512*4)throw new Exception("Invalid pie icon RGBA: "+key);
  Texture2D tx=new Texture2D(512,512,TextureFormat.RGBA32,false);tx.name="SybeVia_R34_"+key;tx.filterMode=FilterMode.Bilinear;tx.wrapMode=TextureWrapMode.Clamp;
  tx.LoadRawTextureData(b);tx.Apply(false,true);
  Sprite sp=Sprite.Create(tx,new Rect(0,0,512,512),new Vector2(0.5f,0.5f),100f);sp.name="SybeVia_R34_"+key;
  Icons[key]=sp;return sp;
 }
 static Mesh ReadModel(string key){
  using(BinaryReader br=new BinaryReader(new MemoryStream(Unpack("SybeVia_Model_"+key)))){
   int vertexCount=br.ReadInt32();if(vertexCount<=0||vertexCount>250000)throw new Exception("Invalid pie model vertex count "+vertexCount);
   Vector3[] vertices=new Vector3[vertexCount];for(int i=0;i<vertexCount;i++)vertices[i]=new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle());
   int indexCount=br.ReadInt32();if(indexCount<=0||indexCount%3!=0||indexCount>1200000)throw new Exception("Invalid pie model index count "+indexCount);
   int[] indices=new int[indexCount];for(int i=0;i<indexCount;i++)indices[i]=br.ReadInt32();
   Mesh mesh=new Mesh();mesh.name="SybeVia_R34_"+key;mesh.vertices=vertices;mesh.triangles=indices;mesh.RecalculateNormals();mesh.RecalculateBounds();
   return mesh;
  }
 }
 /// <summary>
 /// Hangs the pie model under "SybeVia_R34_KEY" (the holder the oven display looks for) and hides
 /// the template's own renderers. A prefab that already has the holder is left as it is.
 /// </summary>
 public static void Install(GameObject prefab,string key){
  if(prefab==null)throw new Exception("No pie prefab");
  if(prefab.transform.Find("SybeVia_R34_"+key)!=null)return;
  Mesh mesh=ReadModel(key);
  GameObject holder=new GameObject("SybeVia_R34_"+key);holder.transform.SetParent(prefab.transform,false);
  holder.layer=prefab.layer;
  holder.AddComponent<MeshFilter>().sharedMesh=mesh;
  Shader shader=Shader.Find("Standard");if(shader==null)throw new Exception("No available Unity surface shader");
  Material m=new Material(shader);m.name="SybeVia_R34_"+key;m.mainTexture=ReadIcon(key).texture;m.color=Color.white;
  holder.AddComponent<MeshRenderer>().sharedMaterial=m;
  foreach(Renderer r in prefab.GetComponentsInChildren<Renderer>(true))if(r!=null&&!r.transform.IsChildOf(holder.transform))r.enabled=false;
 }
}
}
