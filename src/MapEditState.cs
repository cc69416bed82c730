/*
 * Switches between a map-list menu and an edit mode using a serialized two-value enum. In menu
 * mode the list is drawn inside the shared window, and "New map" switches to edit mode and loads
 * the "emptyMap" scene. In edit mode only a "Save and exit" button is drawn, which sets the mode
 * back to menu. Leaving this game state loads the "_empty" scene.
 */
using UnityEngine;

public class MapEditState : MonoBehaviour
{
	public GUISkin guiSkin;

	[SerializeField]
	private State _state; 
	
	private enum State
	{
		MENU_STATE,
		EDIT_STATE
	}
	
	private void OnEnable()
	{
	}
	
	private void OnEnterState(string oldStateName)
	{
	}

	void OnExitState(string newStateName)
	{
		Application.LoadLevel("_empty");
	}
	
	private void OnGUI()
	{
		GUI.skin = guiSkin;
		
		if(_state == State.MENU_STATE)
		{
			NetworkGame.instance.beginWindow(true);
				GUILayout.Label("Map edit state");
				_drawMyMaps();
			NetworkGame.instance.endWindow();
		}
		else
		{
			if(GUILayout.Button("Save and exit"))
			{
				_saveAndExit();
			}
		}
	}
	
	private void _drawMyMaps()
	{
		GUILayout.Label("My maps list");
		if(GUILayout.Button("New map"))
		{
			Debug.Log("Devo creare una nuova mappa e caricarla");
			_newMap();
		}
		if (GUILayout.Button("Load selected"))
		{
			Debug.Log("Devo caricare la mappa dal file xml");
		}
	}
	
	private void _newMap()
	{
		_state = State.EDIT_STATE;
		Application.LoadLevel("emptyMap");
	}
	
	private void _saveAndExit()
	{
		_state = State.MENU_STATE;
	}
}
