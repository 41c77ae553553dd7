/*
 * Keeps the runtime lightmapping shaders as serialized, inspector-hidden references on a
 * ScriptableObject derived from a generic singleton base parameterized with this type.
 */
using UnityEngine;

public class RuntimeLightmappingManager : Drasario.Common.SingletonScriptableObject<RuntimeLightmappingManager> 
{
    [SerializeField, HideInInspector]
    public Shader renderZShader;

    [SerializeField, HideInInspector]
    public Shader createPositionShader;

    [SerializeField, HideInInspector]
    public Shader createDepthShader;

    [SerializeField, HideInInspector]
    public Shader extendDepthShader;

    [SerializeField, HideInInspector]
    public Shader createLightmapShader;

    /// <summary>
    /// Nothing here loads these shaders, so each must be assigned in the serialized asset.
    /// </summary>
    [SerializeField, HideInInspector]
    public Shader HBlurShader;
    [SerializeField, HideInInspector]
    public Shader VBlurShaderA;
    [SerializeField, HideInInspector]
    public Shader VBlurShaderR;
    [SerializeField, HideInInspector]
    public Shader VBlurShaderG;
    [SerializeField, HideInInspector]
    public Shader VBlurShaderB;
    [SerializeField, HideInInspector]
    public Shader VBlurBakeShader;

    /// <summary>
    /// Only forwards to the base OnEnable, which still has to run.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
    }
}
