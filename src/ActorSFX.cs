/*
 * Plays an actor's sound effects with random volume and pitch per play. One-off sounds use the
 * object's main AudioSource; gunshots and stabs layer two clips on two extra sources that Start
 * adds. Every play method returns early when the main source is disabled, which Start does on a
 * dedicated server. Start has to have run before playGunshot or playStab, since they use the added
 * sources.
 */
using UnityEngine;

public class ActorSFX : MonoBehaviour {

	public AudioClip sfx_click;
	public AudioClip sfx_footsteps;
	public AudioClip sfx_reload;
	public AudioClip sfx_nobullets;
	public AudioClip sfx_gunshot;
	public AudioClip sfx_gunshot1;
	public AudioClip sfx_gunshot2;
	public AudioClip sfx_stab_swoosh;
	public AudioClip sfx_stab_hit;

	/// <summary>
	/// Separate sources let two layered clips get their own pitch without touching the main
	/// source's pitch.
	/// </summary>
	private AudioSource shotgun_src1;
	private AudioSource shotgun_src2;

	// Use this for initialization
	void Start () {

		if( GameState.instance.dedicatedServer )
		{
			audio.enabled = false;
		}


		// code to generate additional audio sources on the fly and play a single gunshot sfx at only one or two fo them
		shotgun_src1 = gameObject.AddComponent<AudioSource>();
		shotgun_src1.playOnAwake = false;

		shotgun_src2 = gameObject.AddComponent<AudioSource>();
		shotgun_src2.playOnAwake = false;
	}

	public void playSnd(AudioClip clip, float vol)
	{
		if( !audio.enabled )
			return;

		audio.PlayOneShot( clip, vol );
	}


	public void playFootstep()
	{
		if( !audio.enabled )
			return;

		// Volume ends up 0.2 to 0.32; the 0.9 to 1.1 pitch stays on the shared source for later
		// clips.
		float val = 0.5f + Random.value * 0.3f;
		audio.pitch = 0.9f + Random.value * 0.2f;
		audio.PlayOneShot( sfx_footsteps, val*0.4f );

	}

	public void playGunshot()
	{
		if( !audio.enabled )
			return;

		bool useOneGunshot = false;

		if( useOneGunshot )
		{
			float val = 0.5f + Random.value * 0.3f;
			audio.pitch = 0.9f + Random.value * 0.2f;
			audio.PlayOneShot( sfx_gunshot, val*0.7f );
		}
		else
		{
			// Two clips layered at volumes 0.5 to 0.8 and 0.6 to 0.9, each with pitch 0.85 to
			// 1.15.
			float vol = 1;

			float val = 0.5f + Random.value * 0.3f;
			shotgun_src1.pitch = 0.85f + Random.value * 0.3f;
			shotgun_src1.PlayOneShot( sfx_gunshot1, val*vol );

			val = 0.6f + Random.value * 0.3f;
			shotgun_src2.pitch = 0.85f + Random.value * 0.3f;
			shotgun_src2.PlayOneShot( sfx_gunshot2, val*vol );
		}
	}


	public void playStab( bool hit )
	{
		if( !audio.enabled )
			return;

		float vol = 1;

		// Swoosh plays at 0.125 to 0.2; the hit clip at 0.8 to 1.0, or 0.08 to 0.1 on a miss.
		float swooshVolume = 0.5f + Random.value * 0.3f;
		swooshVolume *= 0.25f;
		shotgun_src1.pitch = 0.85f + Random.value * 0.3f;
		shotgun_src1.PlayOneShot( sfx_stab_swoosh, swooshVolume*vol );

		float hitVolume = 0.8f + Random.value * 0.2f;
		if( !hit )
			hitVolume *= 0.1f;
		shotgun_src2.pitch = 0.85f + Random.value * 0.3f;
		shotgun_src2.PlayOneShot( sfx_stab_hit, hitVolume*vol );
	}


	public void playReload( bool isLocal )
	{
		if( !audio.enabled )
			return;

		float val = 0.5f + Random.value * 0.3f;
		audio.pitch = 0.9f + Random.value * 0.2f;
		// Local reloads play at 0.25 to 0.4, remote ones at 0.1 to 0.16.
		audio.PlayOneShot( sfx_reload, val*(isLocal?0.5f:0.2f) );
		
	}

	public void playNoBullets( bool isLocal )
	{
		if( !audio.enabled )
			return;

		float val = 0.5f + Random.value * 0.3f;
		// Pitch goes back to 1 so this clip is not shifted by an earlier random pitch.
		audio.pitch = 1;
		audio.PlayOneShot( sfx_nobullets, val*(isLocal?1.0f:0.3f) );
		
	}

}
