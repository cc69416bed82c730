/*
 * A pooled projectile that travels along the X axis. shot reinitialises it with the speed from
 * BulletManager.weaponSetting and activates it. Only the peer that fired it, with a non-null
 * owner, checks for its first solid hit and broadcasts bulletHit or bulletHitEnv through the local
 * NetPlayer's networkView. onBulletHit and onBulletHitEnv, reached through BulletManager, turn it
 * into falling, tumbling debris. A lifetime countdown deactivates it, which frees its pool slot.
 */
using UnityEngine;




public class Bullet : MonoBehaviour {
	Collider _owner;
	/// <summary>
	/// A bullet shot with a null owner is a replica and never reports hits itself.
	/// </summary>
	bool isProxy = false;
	public ShotDirection direction = ShotDirection.RIGHT;
	private int weaponIndex;

	public bool alive = true;
	public int bulletID = -1;


	private float TTL = 10;

	public void shot( Collider owner, 
	                  Vector3 startPos, 
	                  ShotDirection dir,
	                  int weaponIndex )
	{
		this.weaponIndex = weaponIndex;

		direction = dir;
		alive = true;
		isProxy = owner == null;

		gameObject.SetActive( true );

		transform.position = startPos;
		transform.rotation = Quaternion.identity;

		rigidbody.position = startPos;
		rigidbody.rotation = Quaternion.identity;

		float bulletSpeed = BulletManager.instance.weaponSetting[ weaponIndex ].bulletSpeed;
		// A speed of 15 becomes a velocity of -15 on X for RIGHT.
		if( direction == ShotDirection.RIGHT )
			bulletSpeed *= -1;
		rigidbody.velocity = new Vector3( bulletSpeed, 0, 0 );

		rigidbody.useGravity = false;
		// As a trigger it passes through colliders; hits are handled only in OnTriggerEnter.
		collider.isTrigger = true;

		_owner = owner;


		rigidbody.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionZ;

		// Ten seconds of flight before Update deactivates it.
		TTL = 10;

	}

	void OnTriggerEnter( Collider other )
	{

		if( isProxy )
			return;
		// alive is cleared before sending, so only the first qualifying hit is reported.
		if( !alive )
			return;

		if( other == _owner )
			return;

		if( other.isTrigger )
			return;
		//player triggers are set to not triggers..
		if( other.CompareTag( "Bullet" ) )
			return;
		//bullet triggers are set to known tag

		alive = false;
		Debug.Log( "Bullet ha colpito " + other.name, other);

		int actorsLayerValue = LayerMask.NameToLayer( "actors" );
		// RPCMode.All includes this peer, so the bullet is stopped here by the same bulletHit
		// handling as everywhere else. The hit actor's NetPlayer parent holds the networkView.
		if( other.gameObject.layer == actorsLayerValue )
		{
			//sono un attore
			object[] paramsArray = new object[3];
			paramsArray[ 0 ] = bulletID;
			paramsArray[ 1 ] = rigidbody.position;
			// The hit collider's parent must carry a networkView; its viewID names the hit player.
			paramsArray[ 2 ] = other.transform.parent.networkView.viewID;
			NetPlayer.myNetPlayer.networkView.RPC( "bulletHit", RPCMode.All, paramsArray );
		}
		else
		{
			//sono parte dello scenario
			object[] paramsArray = new object[2];
			paramsArray[ 0 ] = bulletID;
			paramsArray[ 1 ] = rigidbody.position;
			NetPlayer.myNetPlayer.networkView.RPC( "bulletHitEnv", RPCMode.All, paramsArray );

		}
	}

	void Update()
	{
		TTL -= Time.deltaTime;
		if( TTL <= 0 )
		{
			gameObject.SetActive( false );
		}
	}

	public void onBulletHitEnv( Vector3 hitPos )
	{
		Debug.Log( "Ho colpito il livello" );
		_killBullet( hitPos );
	}

	public void onBulletHit( Vector3 hitPos, NetworkViewID netviewID )
	{
		NetPlayer hitNetPlayer = NetPlayer.findNetPlayer( netviewID );
		Debug.Log( string.Format( "Il player {0} e' stato colpito dal bullet", hitNetPlayer.profile.username ) );
	

		_killBullet( hitPos );
	}

	void _killBullet( Vector3 hitPos )
	{
		// A velocity of (-15,0,0) becomes (1.5,0,0.5); with gravity on, constraints cleared and
		// random spin, it falls for 2 s before deactivating.
		Vector3 nextVelocity = -rigidbody.velocity * 0.1f;
		nextVelocity.z = 0.5f;
		
		rigidbody.position = hitPos;
		rigidbody.velocity = nextVelocity;
		rigidbody.angularVelocity = new Vector3( Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f );
		
		rigidbody.useGravity = true;
		rigidbody.constraints = RigidbodyConstraints.None;
		
		TTL = 2;
	}
}
