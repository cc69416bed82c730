/*
 * Shows another player's avatar. loadCharacterModel swaps in a scaled copy of a model and gives it
 * the shared animator controller. Each shot sets a short timer that Update uses to show the muzzle
 * light and bullet trail, and spotlightEnabled switches both lights together.
 */
using UnityEngine;

/// <summary>
/// Another player's avatar, moved by its NetPlayer from the network. It shows the same lights,
/// muzzle flash, blood and model as LocalPlayer, and sends nothing.
/// </summary>
public class RemotePlayer : MonoBehaviour {

	public Light spotlight;
	public Light pointlight;
	
	public Material mat_guard;
	public Material mat_guard_outline;
	public Material mat_thief;
	public Material mat_thief_outline;

	public Light muzzleFlashLight;
	public float muzzleTime;
	public LineRenderer bulletTrail;
	public Transform blood;
	public float model_scaling = 1.2f;
	public SkinnedMeshRenderer playerSkinnedMesh;
	public RuntimeAnimatorController animController;

	public void showMuzzleFlash (Vector3 bulletHitPos) {
		// Update shows the light and trail while this stays above zero, so each shot flashes for
		// 0.05 seconds, about three frames at 60 fps.
		muzzleTime = 0.05f;
		
		Vector3 bulletStartPos = transform.position + new Vector3(0,1.5f,0);
		bulletTrail.SetPosition(0, bulletStartPos);
		bulletTrail.SetPosition(1, bulletHitPos);
	}
	
	public void useMaterialRecursive(Material mat) {
		// The model root is the mesh's parent, the instance loadCharacterModel created, so every
		// skinned mesh in that model gets the material.
		Transform characterModel = playerSkinnedMesh.transform.parent;
		SkinnedMeshRenderer[] renderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>();
		foreach(SkinnedMeshRenderer rend in renderers) {
			rend.material = mat;
		}
	}

	public void loadCharacterModel(Transform model) {
		
		// The old model is removed through the mesh's parent, its instantiated root, so loading
		// another class does not leave two models on the avatar.
		if(playerSkinnedMesh!=null) {
			Destroy(playerSkinnedMesh.transform.parent.gameObject);
			playerSkinnedMesh = null;
		}
		
		Transform characterModel = Instantiate(model, Vector3.zero, Quaternion.identity) as Transform;
		characterModel.parent = transform;
		characterModel.localPosition = Vector3.zero;
		characterModel.localRotation = Quaternion.identity;
		characterModel.localScale = new Vector3(model_scaling,model_scaling,model_scaling);
		playerSkinnedMesh = characterModel.GetComponentInChildren<SkinnedMeshRenderer>();
		Animator anim = characterModel.GetComponent<Animator>();
		// Root motion is off so animations do not move the avatar; its position is set from the
		// network.
		anim.applyRootMotion = false;
		anim.runtimeAnimatorController = animController;
	}
	
	void Update () {
		muzzleFlashLight.enabled = (muzzleTime > 0f);
		bulletTrail.enabled = (muzzleTime > 0f);
		if(muzzleTime > 0f) {
			muzzleTime -= Time.deltaTime;
		}
	}
	
	/// <summary>
	/// Only the lights: the owner's LocalPlayer plays the click and reports the change.
	/// </summary>
	public bool spotlightEnabled {
		get { return spotlight.enabled; }
		set {
			spotlight.enabled = value;
			pointlight.enabled = value;
		}
	}
}
