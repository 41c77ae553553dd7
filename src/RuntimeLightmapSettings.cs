/*
 * Holds the runtime lightmap settings as a serializable plain class, each value in a hidden
 * serialized field with a public property that reads and writes that field directly. The
 * FormerlySerializedAs attributes let Unity load data saved under the old unprefixed field names
 * into the renamed underscore fields, so older assets keep their values.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// SerializeField's are here for backward compatibility with the inspecter stuff we were using
/// they are deprecated now - just used for converting old data to the new structure
/// </summary>
[Serializable]
public class RuntimeLightmapSettings
{
    /// <summary>
    /// Private, unlike the other backing fields, so outside code reaches it only through
    /// LightmapSize; SerializeField still makes Unity store it.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("LightmapSize")]
    private int _lightmapSize = 1024;
    /// <summary>
    /// Like every property here, it does no validation or clamping, so zero or negative values are
    /// stored as given.
    /// </summary>
    public int LightmapSize { get { return _lightmapSize; } set { _lightmapSize = value; } }

    /// <summary>
    /// The 2048 default is twice the 1024 lightmap default; initializers apply only when no
    /// serialized value exists for the field.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("DepthTextureSize")]
    public int _depthTextureSize = 2048;
    public int DepthTextureSize { get { return _depthTextureSize; } set { _depthTextureSize = value; } }


    /// <summary>
    /// Public and serialized, so code can set this field directly and skip the property; both paths
    /// write the same value.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("ShadowsDepthBias")]
    public float _shadowsDepthBias = 0.003f;
    public float ShadowsDepthBias { get { return _shadowsDepthBias; } set { _shadowsDepthBias = value; } }


    [SerializeField, HideInInspector]
    [FormerlySerializedAs("ShadowsNormalBias")]
    public float _shadowsNormalBias = 0.9f;
    public float ShadowsNormalBias { get { return _shadowsNormalBias; } set { _shadowsNormalBias = value; } }


    /// <summary>
    /// Defaults to 0.006, double the 0.003 general shadow depth bias above.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("BillboardShadowsDepthBias")]
    public float _billboardShadowsDepthBias = 0.006f;
    public float BillboardShadowsDepthBias { get { return _billboardShadowsDepthBias; } set { _billboardShadowsDepthBias = value; } }


    [SerializeField, HideInInspector]
    [FormerlySerializedAs("FakeAoEnabled")]
    public bool _fakeAoEnabled = true;
    public bool FakeAoEnabled { get { return _fakeAoEnabled; } set { _fakeAoEnabled = value; } }




    [SerializeField, HideInInspector]
    [FormerlySerializedAs("IgnoreExtra")]
    public bool _ignoreExtra = true;
    public bool IgnoreExtra { get { return _ignoreExtra; } set { _ignoreExtra = value; } }





    /// <summary>
    /// The fake AO factors are stored apart from FakeAoEnabled; nothing in this class links them to
    /// that flag or checks their range.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("FakeAoScaleFactor")]
    public float _fakeAoScaleFactor = 1.0f;
    public float FakeAoScaleFactor { get { return _fakeAoScaleFactor; } set { _fakeAoScaleFactor = value; } }

    [SerializeField, HideInInspector]
    [FormerlySerializedAs("FakeAoLightTranslationFactor")]
    public float _fakeAoLightTranslationFactor = 0.5f;
    public float FakeAoLightTranslationFactor { get { return _fakeAoLightTranslationFactor; } set { _fakeAoLightTranslationFactor = value; } }




    [SerializeField, HideInInspector]
    [FormerlySerializedAs("Blur")]
    public bool _blur = true;
    public bool Blur { get { return _blur; } set { _blur = value; } }


    [SerializeField, HideInInspector]
    [FormerlySerializedAs("AtlasResolution")]
    public float _atlasResolution = 0.002f;
    public float AtlasResolution { get { return _atlasResolution; } set { _atlasResolution = value; } }

    [SerializeField, HideInInspector]
    [FormerlySerializedAs("AtlasPadding")]
    public int _atlasPadding = 1;
    public int AtlasPadding { get { return _atlasPadding; } set { _atlasPadding = value; } }


    [SerializeField, HideInInspector]
    [FormerlySerializedAs("ForceDeform")]
    public bool _forceDeform = true;
    public bool ForceDeform { get { return _forceDeform; } set { _forceDeform = value; } }




    /// <summary>
    /// A Unity object reference that defaults to null and is kept separate from EnableDebugTexture,
    /// so the flag can be true while no texture is assigned.
    /// </summary>
    [SerializeField, HideInInspector]
    [FormerlySerializedAs("DebugTexture")]
    public Texture2D _debugTexture = null;
    public Texture2D DebugTexture { get { return _debugTexture; } set { _debugTexture = value; } }

    [SerializeField, HideInInspector]
    [FormerlySerializedAs("EnableDebugTexture")]
    public bool _enableDebugTexture = false;
    public bool EnableDebugTexture { get { return _enableDebugTexture; } set { _enableDebugTexture = value; } }
}
