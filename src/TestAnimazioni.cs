/*
 * Debug panel that copies its sliders, toggles and button into Animator parameters on every GUI
 * pass; the movement sliders range from -1 to 1, and layer 1 has weight zero while dead.
 */
using UnityEngine;

public class TestAnimazioni : MonoBehaviour {
	
	public Animator anim;
	public bool dead;
	public float FrontBack;
	public float RightLeft;
	public bool usingKnife;
	public bool staticChar;
	
	void OnGUI(){
		// Reset on each pass, so KnifeAtk1 is true only in the pass where the button reports a
		// click and false again in the next.
		bool knifeAtk = false;
		GUILayout.BeginArea(new Rect(10,10,100,500));
		FrontBack = GUILayout.HorizontalSlider(FrontBack,-1,1);
		RightLeft = GUILayout.HorizontalSlider(RightLeft,-1,1);
		staticChar = GUILayout.Toggle(staticChar, "Static character");
		usingKnife = GUILayout.Toggle(usingKnife, "Using knife");
		dead = GUILayout.Toggle(dead, "Dead");
		knifeAtk = GUILayout.Button("Knife atk");	
		GUILayout.EndArea();
		

		
		anim.SetBool("Dead",dead);
		anim.SetFloat("FrontBack",FrontBack);
		anim.SetFloat("RightLeft",RightLeft);
		anim.SetBool("UsingKnife",usingKnife);
		anim.SetBool("KnifeAtk1",knifeAtk);
		anim.SetBool("Static",staticChar);
		
		if(dead){
			anim.SetLayerWeight(1,0.0f);
		}else{
			anim.SetLayerWeight(1,1.0f);
		}
		

			
	}
}
