/*
 * Drives a networked character's physics movement, facing, floor snapping and animator parameters.
 * FixedUpdate pushes the Rigidbody along movDir, caps its speed, plays footsteps through ActorSFX
 * and then updates the animator. Update eases the yaw toward rotYTarget and snaps the height to
 * the floor found by a downward raycast. Start expects a NetPlayer on the parent, whose hp and
 * weaponType feed the animator. doKnifeAttack starts a short countdown that keeps the knife-attack
 * flag on for five physics steps.
 */
using UnityEngine;

public class Actor : MonoBehaviour 
{
	public Vector3 movDir = Vector3.zero;
	public SafeFloat movForce = new SafeFloat( 100f );
	public SafeFloat maxSpeed = new SafeFloat( 5f );

	/// <summary>
	/// Yaw target in degrees; rotYSpeed is the SmoothDampAngle smooth time and dirVel the velocity
	/// state that call carries between frames.
	/// </summary>
	public SafeFloat rotYTarget = new SafeFloat( 0 );
	public SafeFloat rotYSpeed = new SafeFloat( 0.075f );
	private float dirVel;
	
	/// <summary>
	/// When true the force is cut to 7.5% of movForce (100 becomes 7.5), while maxSpeed stays the
	/// same.
	/// </summary>
	public bool slowdown = false;

	public int inLight = 0;


	public Animator myAnimator;
	public bool isRemote = false;
	private NetPlayer netPlayer;
	private float frontBack = 0;
	private float rightLeft = 0;

	/// <summary>
	/// Physics steps left during which KnifeAtk1 stays true; doKnifeAttack sets it to 5 and each
	/// _handleAnimations call lowers it by one.
	/// </summary>
	private int showKnifeAtk = 0;

	//per il bullet system
	private RaycastHit _floorRaycastHit;
	/// <summary>
	/// Keeps the last hit height, so a missed raycast reuses the previous floor (0 before any hit).
	/// </summary>
	private float _floorY;
	public LayerMask floorLayerMask;
	public float floorOffset = 0;

	private Ray _floorRay = new Ray( Vector3.zero, new Vector3( 0, -1, 0 ) );
	#region standard unity functions
	void Start()
	{
		// netPlayer is dereferenced in _handleAnimations without a null check, so the parent must
		// carry a NetPlayer.
		netPlayer = transform.parent.GetComponent< NetPlayer >();
		
		myAnimator = GetComponentInChildren< Animator >();

		//stabilizzo l'oggetto per impedire che possa ruotare
		rigidbody.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionY;

	}

	Vector3 lastFootstepPos = Vector3.zero;
	void OnEnable()
	{
		// Snapping and resetting the footstep anchor here measures walking distance from the
		// enabled position, not from where the actor last was.
		_placeOnFloor( false );
		lastFootstepPos = transform.position;
	}


	void FixedUpdate()
	{


		//fa passi
		float dist = ( transform.position - lastFootstepPos ).magnitude;

		// At maxSpeed 5 units/s this threshold is crossed about every 0.3 s.
		if( dist > 1.5f ) // step ogni tot metri
		{
			lastFootstepPos = transform.position; // aggiorno last Step

			ActorSFX actorSFX = GetComponent<ActorSFX>();

			actorSFX.playFootstep();

		}


		// With velocity zero or movDir zero the dot is 0, so drag becomes 20 and the actor stops
		// quickly; moving roughly along the input keeps drag at 10.
		float movDirDot = Vector3.Dot( rigidbody.velocity.normalized, movDir );
		rigidbody.drag = movDirDot < 0.3 ? 20 : 10;
		if( slowdown )
			rigidbody.AddForce( movDir * movForce.val * 0.075f );
		else
			rigidbody.AddForce( movDir * movForce.val );
		

		float speed = rigidbody.velocity.magnitude;
		if( speed > maxSpeed.val )
		{
			rigidbody.velocity = rigidbody.velocity.normalized * maxSpeed.val;
			speed = maxSpeed.val;
		}
		
		
		_handleAnimations();
	}
	
	void _handleAnimations()
	{
		if( myAnimator == null )
			myAnimator = GetComponentInChildren< Animator >();
		if( myAnimator == null )
			return;
			
		// deltaHeading is then wrapped into 0..360, e.g. heading 30 and yaw 350 give -320, which
		// becomes 40.
		float heading = Utils.computeActorHeading( rigidbody.velocity.normalized );
		float deltaHeading = heading - rigidbody.rotation.eulerAngles.y;
		if( deltaHeading < 0 )
			deltaHeading += 360;
		if( deltaHeading < 0 )
			deltaHeading += 360;
		if( deltaHeading > 360 )
			deltaHeading -= 360;
		if( deltaHeading > 360 )
			deltaHeading -= 360;
		
		if( rigidbody.velocity.magnitude > 0.01f )
		{
			// Delta 0 gives FrontBack 1 and RightLeft 0; delta 90 gives 0 and 1. With 0.02 s steps
			// the blend covers 14% of the gap per step.
			float targetFrontBack = Mathf.Cos( Mathf.Deg2Rad * deltaHeading );
			frontBack = Mathf.Lerp( frontBack, targetFrontBack , 7 * Time.fixedDeltaTime  );
			
			float targetRightLeft = Mathf.Sin( Mathf.Deg2Rad * deltaHeading );
			rightLeft = Mathf.Lerp( rightLeft, targetRightLeft, 7 * Time.fixedDeltaTime );
		}
		else
		{
			// Decay is 25% per step regardless of the physics step length.
			frontBack = Mathf.Lerp( frontBack, 0, 0.25f  );
			rightLeft = Mathf.Lerp( rightLeft, 0, 0.25f );
		}
		
		myAnimator.SetFloat( "FrontBack", frontBack );
		myAnimator.SetFloat( "RightLeft", rightLeft );
		
		
		myAnimator.SetBool( "Dead", netPlayer.hp <= 0 );
		
		myAnimator.SetBool( "UsingKnife", netPlayer.weaponType == PlayerWeapon.WeaponType.KNIFE );
		myAnimator.SetBool( "Static", movDir.magnitude < 0.01f );
		
		myAnimator.SetBool( "KnifeAtk1", showKnifeAtk > 0 );
		showKnifeAtk = Mathf.Max( 0, showKnifeAtk - 1 );
		
		// The knife layer is fully on only while alive and holding the knife.
		if( netPlayer.hp <= 0 )
			myAnimator.SetLayerWeight(1, 0);
		else if( netPlayer.weaponType == PlayerWeapon.WeaponType.KNIFE )
			myAnimator.SetLayerWeight(1, 1);
		else
			myAnimator.SetLayerWeight(1, 0);
	}
	
	public void doKnifeAttack()
	{
		showKnifeAtk = 5;
	}
	
	void Update()
	{
		float y = transform.eulerAngles.y;
		y = Mathf.SmoothDampAngle( y, rotYTarget.val, ref dirVel, rotYSpeed.val );
		transform.eulerAngles = new Vector3( 0, y, 0 );

		_placeOnFloor( false );

	}
	
	#endregion
	void _computeFloorHeight()
	{
		Vector3 origin = rigidbody.position;
		// Starting one unit up keeps the ray above the floor even when the actor sits on it; the
		// cast reaches 100 units and only hits floorLayerMask layers.
		origin.y ++;
		_floorRay.origin = origin;

		if( Physics.Raycast( _floorRay, out _floorRaycastHit, 100, floorLayerMask ) )
		{
			_floorY = _floorRaycastHit.point.y;
		}
	}
	void _placeOnFloor( bool smooth )
	{
		_computeFloorHeight();

		Vector3 p = rigidbody.position;

		// Smooth mode closes 25% of the gap per call; otherwise the height jumps to the floor plus
		// floorOffset.
		if( smooth )
			p.y = Mathf.Lerp(  p.y, _floorY + floorOffset, 0.25f );
		else
			p.y = _floorY + floorOffset;

		// Height is written directly because Start freezes Y for the physics simulation.
		rigidbody.position = p;
	}
}
