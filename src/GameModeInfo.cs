/*
 * Per-mode data set in the Unity inspector: acronim, English name and description, match duration
 * and locked flag.
 */
using UnityEngine;

public class GameModeInfo : MonoBehaviour {
    public string acronim = string.Empty;
    public string name_en = string.Empty;
    [Multiline]public string description_en = "No description";
    public int matchDuration = 300;
    public bool locked = true;
}
