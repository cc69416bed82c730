using UnityEngine;

/// <summary>
/// Test screen that writes typed numbers into a SafeFloat and a SafeInt and shows the value read
/// back next to its four stored bytes.
/// </summary>
public class SafeNumbersTest : MonoBehaviour


{
	public SafeFloat mySafeFloat = new SafeFloat (0.0f);
	public SafeInt mySafeInt = new SafeInt (42);

	string floatInputText="0";
	string intInputText="0";

	void OnGUI()
	{	
		GUILayout.Label ("Get value: "+mySafeFloat.val);
		GUILayout.Label("b0: "+mySafeFloat.b0);
		GUILayout.Label("b1: "+mySafeFloat.b1);
		GUILayout.Label("b2: "+mySafeFloat.b2);
		GUILayout.Label("b3: "+mySafeFloat.b3);

		floatInputText = GUILayout.TextField(floatInputText); 
		// This parses on every GUI event. Text that is not a number, including an empty field,
		// leaves the stored value as it was.
		float f;
		if (float.TryParse( floatInputText, out f )) mySafeFloat.val = f;

		GUILayout.Space (50);


		GUILayout.Label ("Get value: "+mySafeInt.val);
		GUILayout.Label("b0: "+mySafeInt.b0);
		GUILayout.Label("b1: "+mySafeInt.b1);
		GUILayout.Label("b2: "+mySafeInt.b2);
		GUILayout.Label("b3: "+mySafeInt.b3);

		intInputText = GUILayout.TextField(intInputText); 
		int i;
		if (int.TryParse( intInputText, out i )) mySafeInt.val = i;




	}

}
