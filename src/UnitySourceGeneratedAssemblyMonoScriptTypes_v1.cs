using UnityEngine;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("Unity.MonoScriptGenerator.MonoScriptInfoGenerator",null)]
internal partial class UnitySourceGeneratedAssemblyMonoScriptTypes_v1
{
    struct MonoScriptData
    {
        public byte[] FilePathsData;
        public byte[] TypesData;
        public int TotalTypes;
        public int TotalFiles;
        public bool IsEditorOnly;
    }
}
