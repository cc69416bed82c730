/*
 * Checks graphics support on each GUI pass, listing shadows, image effects, render textures and
 * shader level, and tinting any failing line red. When all four checks pass it switches to the
 * login state. Otherwise the list stays up with a Quit button that sets NetworkGame's quit flag.
 */
using UnityEngine;

public class HWCheckState : MonoBehaviour {

	public GUISkin guiSkin;
	
	public GameState _gameState;
	
	
	
	private void OnEnable() {
		
	}
	
	private void OnDisable() {
		
		StopAllCoroutines();
	}
	
	private void OnEnterState(string oldStateName) {
		
	}
	
	private void OnExitState(string newStateName) {
		
	}
	
	private void Update() {
		
	}
	
	
	private void OnGUI() {
		GUI.skin = guiSkin;
		

		NetworkGame.instance.beginWindow(true, string.Empty, false, true);

		_drawHWCheck();

		NetworkGame.instance.endWindow();
	}
	
	private void _drawHWCheck() {
		bool pass = true;
		
		GUILayout.FlexibleSpace();
		
		if (!SystemInfo.supportsShadows) {
			GUI.color = Color.red;
			pass = false;
		}
		GUILayout.Label("Shadows: " + SystemInfo.supportsShadows, "Small heading");
		// GUI.color is reset after each label so only the failing line is tinted.
		GUI.color = Color.white;
		
		if (!SystemInfo.supportsImageEffects) {
			GUI.color = Color.red;
			pass = false;
		}
		GUILayout.Label("Image effects: " + SystemInfo.supportsImageEffects, "Small heading");
		GUI.color = Color.white;
		
		if (!SystemInfo.supportsRenderTextures) {
			GUI.color = Color.red;
			pass = false;
		}
		GUILayout.Label("Render textures: " + SystemInfo.supportsRenderTextures, "Small heading");
		GUI.color = Color.white;
		
		// The level is the shader model times ten, so 30 means shader model 3.0 and a level of 20
		// fails.
		if (SystemInfo.graphicsShaderLevel < 30) {
			GUI.color = Color.red;
			pass = false;
		}
		GUILayout.Label("Shader model: " + SystemInfo.graphicsShaderLevel, "Small heading");
		GUI.color = Color.white;
		
		GUILayout.Space(10);
		
		GUILayout.BeginHorizontal();
		
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("Quit", GUILayout.Width(100))) {
			NetworkGame.instance._mustQuit = true;
		}
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();
		
		// The switch happens in the same pass that drew the list, so a passing machine sees it for
		// at most a frame.
		if (pass) {
			_gameState.useState("login");
		}
	}
	
}
