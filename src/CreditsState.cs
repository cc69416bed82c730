/*
 * Draws a fixed credits page inside the shared window, with the footer below it; the state hooks
 * do nothing apart from stopping coroutines on disable.
 */
using UnityEngine;

public class CreditsState : MonoBehaviour {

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
		

		// The credits block is framed by flexible spaces, so it sits centred in the window above
		// the footer.
		_drawCredits();
		
		NetworkGame.instance.drawFooter();
		
		NetworkGame.instance.endWindow();
	}
	
	
	private void _drawCredits() {
		GUILayout.FlexibleSpace();
		
		GUILayout.Label("Of Guards And Thieves (c) 2013 Northwind Studio", "Credits title");
		
		GUILayout.BeginHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.BeginVertical();
		
		GUILayout.Space(40);
		
		GUILayout.BeginHorizontal();
		// Each row pairs a name label with a role label, styled as a left and a right column.
		GUILayout.Label("Jane Doe", "Credits author left");
		GUILayout.Label("Programming, game design", "Credits author right");
		GUILayout.EndHorizontal();
		
		GUILayout.BeginHorizontal();
		GUILayout.Label("John Roe", "Credits author left");
		GUILayout.Label("2D/3D art, game design", "Credits author right");
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.EndVertical();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
	}
	
}
