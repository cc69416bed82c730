/*
 * Weapon holds per-weapon tuning. BulletManager pre-creates 32 inactive bullets whose pool index
 * is their bulletID, so peers can refer to a bullet by number. shoot fires either a given ID or a
 * free slot it finds, then, for locally owned bullets when NetworkGame.instance exists, sends the
 * same ID to other peers. The hit callbacks look the bullet up by that ID.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class Weapon
{
	public string name = "weapon name";
	public float bulletSpeed = 15;
	public float reloadTime= 0.2f;

	public float recoilForce;
	public float hitForce;
	public float damage;
}


public class BulletManager : MonoBehaviour 
{
	public Weapon[] weaponSetting;
	public Transform bulletPrefab;

	

	public List<Bullet> bulletsPool = new List<Bullet>(); 
	public int lastIndex = 0;


	public AudioClip bulletShotSnd;
	public AudioClip bulletHitLevelSnd;

	/// <summary>
	/// Set in OnEnable and read by Bullet.shot, so the manager must be enabled before anything
	/// fires.
	/// </summary>
	public static BulletManager instance = null;

	void OnEnable()
	{
		instance = this;
	}
	
	void Start()
	{
		for( int i=0; i<32; i++ )
		{
			Transform t = (Transform)Instantiate( bulletPrefab, Vector3.zero, Quaternion.identity );
			t.name = "Bullet " + i;
			t.gameObject.SetActive( false );
			t.parent = this.transform;

			Bullet b = t.GetComponent< Bullet >();
			b.bulletID = i;
			bulletsPool.Add( b );
		}


	}
	
	public void shoot( Collider owner,
	                   int bulletID,
	                   Vector3 startPos,
	                   ShotDirection dir,
	                   int weaponIndex)
	{
		// With -1 the search runs from lastIndex to the end, then wraps to 0; e.g. lastIndex 30
		// with slots 30 and 31 active picks 0. A given ID is reused as is, even if that slot is
		// active.
		if( bulletID == -1 )
		{
			for( int i=lastIndex; i<bulletsPool.Count; i++ )
			{
				if( !bulletsPool[i].gameObject.activeSelf )
				{
					bulletID = i;
					break;
				}
			}
			if( bulletID == -1 )
			{
				for( int i=0; i<lastIndex; i++ )
				{
					if( !bulletsPool[i].gameObject.activeSelf )
					{
						bulletID = i;
						break;
					}
				}
			}
		}
		
		// All 32 active: an error is logged and nothing is fired.
		if( bulletID == -1 )
		{
			Debug.LogError( "Run out of bullets!" );
			return;
		}
		
		lastIndex = bulletID;

		Debug.Log( "Devo emettere il suono dello sparo" );
		

		Bullet b = bulletsPool[ bulletID ];
		b.shot( owner, startPos, dir, weaponIndex );
		
		if( owner != null && NetworkGame.instance != null ) // il server non invia le sue bullet perche' sono radunate per velocizzare le send
		{
			object[] paramsArray = new object[3];
			paramsArray[ 0 ] = b.bulletID;
			paramsArray[ 1 ] = startPos;
			paramsArray[ 2 ] = (int) dir;
			NetPlayer.myNetPlayer.networkView.RPC( "bullet", RPCMode.Others, paramsArray );
		}
		
	}
	
	
	/// <summary>
	/// IDs index straight into the pool, valid 0 to 31.
	/// </summary>
	public void onBulletHit( int bulletID, Vector3 hitPos,  NetworkViewID hitViewID )
	{
		bulletsPool[ bulletID ].onBulletHit( hitPos, hitViewID );
	}
	public void onBulletHitEnv( int bulletID, Vector3 hitPos )
	{
		bulletsPool[ bulletID ].onBulletHitEnv( hitPos );
	}

}
