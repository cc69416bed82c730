using UnityEngine;

/// <summary>
/// Draws a centred text line at the bottom of the screen with a one-pixel black outline, made by
/// drawing the text four times at diagonal offsets in black before the grey copy. Start disables
/// the component on a dedicated server. drawGUI has to be called from another component's GUI pass.
/// </summary>
public class Watermark : MonoBehaviour
{
    public GUIStyle style_website;

    private string text;

    public VersionInfo versionInfoPrefab;
    private Rect watermarkRect = new Rect(0,0, 300, 17);
    private Rect bgRect1 = new Rect(0,0,0,0);
    private Rect bgRect2 = new Rect(0, 0, 0, 0);
    private Rect bgRect3 = new Rect(0, 0, 0, 0);
    private Rect bgRect4 = new Rect(0, 0, 0, 0);
    private int lastW;
    private int lastH;

    // Use this for initialization
    void Start()
    {
        if(GameState.instance != null && GameState.instance.dedicatedServer)
        {
            enabled = false;
            return;
        }

        text = "Of Guards And Thieves (beta)       www.norlara.com";
    }

    private void _onScreenSizeChanged()
    {
        lastW = Screen.width;
        lastH = Screen.height;
        
        // For a 1280x720 screen the 300x17 rect lands at x 490, y 703.
        watermarkRect.y = Screen.height - watermarkRect.height;
        watermarkRect.x = (Screen.width - watermarkRect.width) / 2;

        bgRect1 = watermarkRect;
        bgRect1.x += 1;
        bgRect1.y += 1;

        bgRect2 = watermarkRect;
        bgRect2.x -= 1;
        bgRect2.y += 1;

        bgRect3 = watermarkRect;
        bgRect3.x += 1;
        bgRect3.y -= 1;

        bgRect4 = watermarkRect;
        bgRect4.x -= 1;
        bgRect4.y -= 1;
    }

    public void drawGUI()
    {
        // lastW and lastH start at 0, so the first call always lays out the rects.
        if(Screen.width != lastW || Screen.height != lastH)
        {
            _onScreenSizeChanged();
        }

        GUI.color = Color.black;
        GUI.Label(bgRect1, text, style_website);
        GUI.Label(bgRect2, text, style_website);
        GUI.Label(bgRect3, text, style_website);
        GUI.Label(bgRect4, text, style_website);

        GUI.color = Color.grey;
        GUI.Label(watermarkRect, text, style_website);

        GUI.color = Color.white;
    }
}
