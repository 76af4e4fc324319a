using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RalreRia.SybeVia.CobOvenS1 {
/// <summary>
/// The cob oven's embedded art: "S1_Icon_CobOven" and "S1_Texture_Cob", each a gzipped raw
/// 512x512 RGBA32 image.
/// </summary>
public static class CobOvenVisuals {
  static Material cob;
  static Texture2D Read(string resource, TextureWrapMode wrap){
    using(Stream s=typeof(CobOvenVisuals).Assembly.GetManifestResourceStream(resource)){
      if(s==null) throw new Exception("Missing embedded image "+resource);
      using(var d=new GZipStream(s,CompressionMode.Decompress))
      using(var ms=new MemoryStream()){
        d.CopyTo(ms);
        byte[] b=ms.ToArray();
        if(b.Length!=512*512*4) throw new Exception("Invalid RGBA image "+resource);
        var tx=new Texture2D(512,512,TextureFormat.RGBA32,false);
        tx.name=resource; tx.filterMode=FilterMode.Bilinear; tx.wrapMode=wrap;
        tx.LoadRawTextureData(b); tx.Apply(false,true);
        return tx;
      }
    }
  }
  public static Sprite LoadIcon(){
    var sp=Sprite.Create(Read("S1_Icon_CobOven",TextureWrapMode.Clamp),new Rect(0,0,512,512),new Vector2(0.5f,0.5f),100f);
    sp.name="S1_Icon_CobOven";
    return sp;
  }
  /// <summary>
  /// Every material slot of the surface renderers becomes the cob material; particle renderers
  /// keep theirs. Returns how many material slots were replaced.
  /// </summary>
  public static int InstallAppearance(GameObject piece){
    if(piece==null) throw new InvalidOperationException("No oven prefab");
    if(cob==null){
      Shader shader=Shader.Find("Standard");
      if(shader==null) throw new InvalidOperationException("No available Unity surface shader");
      cob=new Material(shader); cob.name="S1_CobSurface";
      cob.mainTexture=Read("S1_Texture_Cob",TextureWrapMode.Repeat); cob.color=Color.white;
      if(cob.HasProperty("_Glossiness")) cob.SetFloat("_Glossiness",0.05f);
    }
    int replaced=0;
    foreach(var r in piece.GetComponentsInChildren<Renderer>(true)){
      if(r==null || r is ParticleSystemRenderer) continue;
      var mats=r.sharedMaterials;
      for(int i=0;i<mats.Length;i++){ mats[i]=cob; replaced++; }
      r.sharedMaterials=mats;
    }
    return replaced;
  }
}
}
