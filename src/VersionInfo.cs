/*
 * Holds a revision number and micro value set on a component.
 */
using UnityEngine;

public class VersionInfo : MonoBehaviour {
	public int revisionNumber;
	public int micro;
}	
