/*
 * Every frame, holding Fire1 requests scene index 1 and holding Fire2 switches to 1600x900
 * fullscreen, then a garbage collection and an unload of unused assets are forced; OnGUI draws red
 * instructions 300 pixels down, and the component also runs in the editor.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasario.Common
{
    [ExecuteInEditMode]
    public class LoadLevel : MonoBehaviour
    {
	    void Update()
	    {
		    if( Input.GetButton( "Fire1" ) )
			    SceneManager.LoadScene(1);

		    if( Input.GetButton( "Fire2" ) )
			    Screen.SetResolution( 1600, 900, true );

		    GC.Collect();
		    Resources.UnloadUnusedAssets();
	    }

	    void OnGUI()
	    {
		    GUI.color = Color.red;
		    GUILayout.Space (300);
		    GUILayout.BeginVertical();
		    GUILayout.Label( "Press Fire1 button to load scene" );
		    GUILayout.Label( "Press Fire2 button to set the screen in 1600x900" );
		    GUILayout.EndVertical();
	    }
    }
}
