/*
 * Draws the main menu inside the shared window: a banner, a character image with a caption button,
 * a play panel and a scrolling news panel, with tooltips drawn after the window closes. Only
 * "Start playing" is active; the other three buttons are drawn disabled and carry tooltips
 * prefixed "StartComingSoon:", which _handleTopbarTooltips turns into a "coming soon" label near
 * the mouse. Both banner buttons log the same event and open the same configured URL.
 */
using UnityEngine;

public class NewsState : MonoBehaviour
{
	public GUISkin guiSkin;
	public Texture2D characters;
	private Vector2 newsScroll = Vector2.zero;
	public Rect charactersRect = new Rect(0,0,900,600);
	
	public Rect greenlightBannerRect = new Rect(0,0,260,100);

	/// <summary>
	/// The tooltip text after the prefix is what the "coming soon" label shows.
	/// </summary>
	private GUIContent playBtnTxt = new GUIContent("Play", "StartComingSoon: Profile");
	private GUIContent trainingBtnTxt = new GUIContent("Training", "StartComingSoon: Training");
	private GUIContent leagueBtnTxt = new GUIContent("League",  "StartComingSoon: League");
	private GUIContent tournamentsBtnTxt = new GUIContent("Tournaments", "StartComingSoon: Tournaments");
	

	private void OnEnable()
	{
	}
	
	private void OnEnterState(string oldStateName)
	{
	}

	void OnExitState(string newStateName)
	{
	}
	
	private void OnGUI()
	{
		
		GUI.skin = guiSkin;
		NetworkGame.instance.beginWindow(true);

			//- Greenlight banner
			if(GUI.Button(greenlightBannerRect, "Help us get on steam!", "Greenlight banner"))
			{
				GA.API.Design.NewEvent("Player:OpenGreenlight");
				Application.OpenURL(Config.URL_greenlight);
			}

			//- char buttons
			charactersRect.width = characters.width; charactersRect.height = characters.height;
			// The rect takes the texture's pixel size each frame, so the image is drawn unscaled
			// and only the inspector x and y matter.
			GUI.DrawTexture(charactersRect, characters, ScaleMode.StretchToFill, true);
			// The caption button sits 35 pixels above the top of the image at a fixed x of 190.
			if(GUI.Button(new Rect(190,charactersRect.y-35,300,30), "Vote and help us get on Steam!", "Char Vignette"))
			{
				GA.API.Design.NewEvent("Player:OpenGreenlight");
				Application.OpenURL(Config.URL_greenlight);
			}

			//- first part - left and right panels
			GUILayout.BeginHorizontal();
				_drawButtons();
				GUILayout.FlexibleSpace();
				_drawNews();
			GUILayout.EndHorizontal();
			GUILayout.FlexibleSpace();
			NetworkGame.instance.drawFooter();
		NetworkGame.instance.endWindow();
		
		// Tooltips are handled after endWindow so the label paints over the window content.
		_handleTopbarTooltips();
	}
	
	private void _handleTopbarTooltips()
	{
	if(GUI.tooltip != string.Empty)
	{
		// Input.mousePosition counts y from the bottom of the screen, so y is flipped with
		// Screen.height minus mousePos.y, and the tooltip sits 10 right of and 15 below the
		// cursor.
		Vector2 mousePos = GUIUtility.ScreenToGUIPoint((Vector2)Input.mousePosition);
		if(GUI.tooltip.StartsWith("StartComingSoon:"))
		{
			// 16 is the length of "StartComingSoon:", so "StartComingSoon: League" becomes "
			// League - coming soon...".
			string text = GUI.tooltip.Substring(16);
			text += " - coming soon...";
			Rect toolTipRect = new Rect(mousePos.x + 10, Screen.height - mousePos.y + 15, 170, 35);
			// Clamping keeps the 170x35 tooltip inside the right and bottom edges; on a 1920-wide
			// screen with the cursor at x 1900, x becomes 1910 and is clamped to 1750.
			toolTipRect.x = Mathf.Min(Screen.width - toolTipRect.width, toolTipRect.x);
			toolTipRect.y = Mathf.Min(Screen.height - toolTipRect.height, toolTipRect.y);
			GUI.Label(toolTipRect, text, "tooltip");
			return;
		}

	}
	}

	private void _drawButtons()
	{
		GUILayout.BeginVertical("StartBtn Panel");
		
		GUILayout.Label("Play", "Panel header dark");
		GUILayout.FlexibleSpace();
		
		if(GUILayout.Button("Start playing", "StartBtn"))
		{
			GameState.instance.useState("serverList");
		}
		
		
		//- disable them for now
		GUI.enabled = false;
		if(GUILayout.Button(trainingBtnTxt, "StartBtn"))
		{
		}
		if(GUILayout.Button(leagueBtnTxt, "StartBtn"))
		{
		}
		if(GUILayout.Button(tournamentsBtnTxt, "StartBtn"))
		{
		}
		// Re-enabling GUI here keeps the news panel from being drawn greyed out.
		GUI.enabled = true;
		GUILayout.Space(15);
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
	}
	
	private void _drawNews()
	{
		GUILayout.BeginVertical("News Panel");
		//- header
		GUILayout.Label("Game news", "Panel header dark");

		
		
		// The scroll position is kept in a field so it carries over between frames.
		newsScroll = GUILayout.BeginScrollView(newsScroll);
		GUILayout.Label(NetworkGame.instance.newsText, "Paragraph");
		
		GUILayout.EndScrollView();
		
		GUILayout.EndVertical();
	}
}
