/*
 * Lets a character fade and hide by controlling every Renderer under its transform, which are
 * collected once in Start. The visible setter toggles all of them. The opacity setter creates
 * transparent copies of each renderer's material the first time a value other than 1 is set. It
 * then swaps between the original and transparent materials and writes alpha, optionally tinted,
 * into the transparent ones.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterOpacityControl : MonoBehaviour {
    /// <summary>
    /// oldMaterials and transparentMaterials stay index-aligned with renderers; entry i belongs to
    /// renderer i.
    /// </summary>
    private List<Material> oldMaterials;
    private List<Material> transparentMaterials;
    private List<Renderer> renderers = new List<Renderer>();
    public float opacityVal = 1.0f;
    public Color tintColor;
    public float tintFactor = 0.0f;

    private static string defaultShaderName = "Transparent/Diffuse";
	// Use this for initialization
	void Start () {
        // The renderer list is empty until Start runs, so visible and opacity have nothing to act
        // on before then.
        recursiveAddRenderers(this.transform);
	
	}
	
    public bool visible {
        set {
            foreach(Renderer rend in this.renderers) {
                rend.enabled = value;
            }
        }
    }
    public float opacity {
        get {
            return opacityVal;
        }
        set {
            // Repeating the current value does nothing, including re-applying the tint.
            if(value == opacityVal) {
                return;
            }
            // Transparent materials are built lazily, and only once, on the first change away from
            // full opacity.
            if(transparentMaterials == null) {
                //no need for transparency calculations yet
                if(value == 1.0f) {
                    return;
                }
                transparentMaterials = new List<Material>();
                oldMaterials = new List<Material>();
                foreach(Renderer rend in this.renderers) {
                    // Looks for a shader named "Transparent/" plus the current shader's name. For
                    // example, "Diffuse" maps to "Transparent/Diffuse". If none is found, it falls
                    // back to defaultShaderName.
                    string transparentShaderName = "Transparent/" + rend.material.shader.name;
                    Shader transparentShader = Shader.Find(transparentShaderName);
                    if(transparentShader == null) {
                        Debug.Log("Shader "+transparentShaderName+" not found, defaulting to "+defaultShaderName);
                        transparentShader = Shader.Find(defaultShaderName);
                    }
                    Material mat = new Material(transparentShader);
                    Material old = rend.material;
                    mat.mainTexture = old.mainTexture;
                    mat.mainTextureScale = old.mainTextureScale;
                    mat.mainTextureOffset = old.mainTextureOffset;
                    // Main and bump textures are copied along with their scale and offset, so the
                    // swapped material keeps the same look.
                    mat.SetTexture("_MainTex",old.GetTexture("_MainTex"));
                    mat.SetTextureOffset("_MainTex",old.GetTextureOffset("_MainTex"));
                    mat.SetTextureScale("_MainTex",old.GetTextureScale("_MainTex"));
                    mat.SetTexture("_BumpMap",old.GetTexture("_BumpMap"));
                    mat.SetTextureOffset("_BumpMap",old.GetTextureOffset("_BumpMap"));
                    mat.SetTextureScale("_BumpMap",old.GetTextureScale("_BumpMap"));
                    rend.material = mat;
                    transparentMaterials.Add(mat);
                    oldMaterials.Add(old);
                }
            }
            // Returning to 1 restores the original materials; the transparent ones are kept for
            // the next fade.
            if(value == 1.0f) {
                for(int i=0;i<this.renderers.Count;i++) {
                    this.renderers[i].material = this.oldMaterials[i];
                }
            }   else {

                // Transparent materials are swapped in only when leaving full opacity; at lower
                // values they are already in place.
                if(this.opacityVal == 1) {
                    for(int i=0;i<this.renderers.Count;i++) {
                        this.renderers[i].material = this.transparentMaterials[i];
                    }
                }
                foreach(Material mat in this.transparentMaterials) {
                    Color color = mat.color;
                    // Tint is applied only when tintFactor is positive, blending the material's
                    // current colour toward tintColor.
                    if(this.tintFactor > 0) {
                        color = Color.Lerp(color, this.tintColor, tintFactor);                        
                    }
                    color.a = value;
                    mat.color = color;
                }
            }
            this.opacityVal = value;
        }
    }

    private void recursiveAddRenderers(Transform current) {
        Renderer rend = current.GetComponent<Renderer>();
        if(rend!=null) {
            this.renderers.Add(rend);
        }
        int nChildren = current.childCount;
        for(int i=0;i<nChildren;i++) {
            recursiveAddRenderers(current.GetChild(i));
        }
    }

}
