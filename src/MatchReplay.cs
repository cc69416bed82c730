/*
 * Collects timed samples for a match replay while the game is in InGameState. FixedUpdate advances
 * sample_time by the physics step and appends a ReplaySample every half second. It also copies the
 * list's count and capacity into public fields. reset clears the samples. PlayerSample packs
 * position into shorts and rotation into a byte through Utils.
 */
using UnityEngine;
using System.Collections.Generic;

internal class PlayerSample {
	short _posX;
	short _posZ;
	byte _rotY;
	public float posX {
		get { return Utils.decodePlayerPos(_posX); }
		set { _posX = Utils.encodePlayerPos(value); }
	}
	public float posZ {
		get { return Utils.decodePlayerPos(_posZ); }
		set { _posZ = Utils.encodePlayerPos(value); }
	}
	public float rotY {
		get { return Utils.byte2float(_rotY, 0, 360); }
		set { _rotY = Utils.float2byte(value, 0, 360); }
	}
}

internal class ReplaySample
{
	public float time;
	public PlayerSample[] players;
	public ReplaySample(int nPlayers) {
		players = new PlayerSample[nPlayers];
		
	}
}

public class MatchReplay : MonoBehaviour {

	public int samples_total = 0;
	public int samples_capacity = 0;

	public float sample_time = 0f;
	
	List<ReplaySample> samples = new List<ReplaySample>();
	
	void FixedUpdate() {
	
		if(GameState.instance.currentState is InGameState) {
			
			sample_time += Time.fixedDeltaTime;
			
			// The first sample is taken immediately, and each later one at the first step at least
			// 0.5 s after the previous sample's time.
			if(samples.Count == 0 || sample_time >= samples[samples.Count-1].time+0.5f) { // add in 0.5 secs
			
				// create new sample
				ReplaySample sample = new ReplaySample(1);
				sample.time = sample_time;
				samples.Add(sample);
				
				samples_total = samples.Count;
				samples_capacity = samples.Capacity;
			}
			
		}
	}
	
	public void reset() {
		Debug.Log("replay reset");
		sample_time = 0f;
		
		// samples_capacity keeps its value because List.Clear does not shrink the capacity.
		samples_total = 0;
		samples.Clear();
	}
	
	public void saveToDisk() {
		Debug.LogWarning("TODO: save the replay to disk");
	}
	
}
