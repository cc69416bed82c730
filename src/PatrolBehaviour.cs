using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Guard bot. Once a second it rebuilds the list of lit enemies within 20 units and faces the first
/// one; otherwise it walks a navmesh path to a random POI. Movement and heading are applied every
/// physics step.
/// </summary>
public class PatrolBehaviour : MonoBehaviour
{
  //target in the navigation.
  public GuardPOI _targetPOI;
  private Actor _actor;
  private GuardVision _vision;
  private NetPlayer enemy;

  //my net player
  private NetPlayer _myNetPlayer;

  //POI list
  public List<GuardPOI> _poiList = new List<GuardPOI>();

  //waypoints to the POI
  private List<Vector3> _waypointsToPOI = new List<Vector3>();
  private List<NetPlayer> _enemyList = new List<NetPlayer>();
  public LayerMask navMeshMask;

  public float randomLookAngle1;
  public float randomLookAngle2;


  //called when the bot is enabled
  private void OnEnable()
  {
    _actor = GetComponent<Actor>();
    _vision = GetComponentInChildren<GuardVision>();
    _myNetPlayer = transform.parent.GetComponent<NetPlayer>();

    // The local PlayerInput is switched off while the bot drives, and OnDisable switches it back
    // on.
    PlayerInput pi = FindObjectOfType(typeof(PlayerInput)) as PlayerInput;
    pi.enabled = false;

    _targetPOI = null;

    //populate POI list
    GuardPOI[] poiArray = FindObjectsOfType(typeof(GuardPOI)) as GuardPOI[];
    // Clearing before AddRange keeps a re-enable from listing each POI twice.
    _poiList.Clear();
    _poiList.AddRange(poiArray);

    //start thinking ..don't do it at every frame
    StartCoroutine(think());
  }

  void OnDisable()
  {
    PlayerInput pi = FindObjectOfType(typeof(PlayerInput)) as PlayerInput;
    pi.enabled = true;
    StopAllCoroutines();

    _targetPOI = null;
    _waypointsToPOI.Clear();
  }

  void FixedUpdate()
  {
    if((GameState.instance.currentState as InGameState) == null)
      return;

    #region Handling Waypoints
    // A dead guard stands still and skips waypoint handling until hp rises above zero.
    if(_myNetPlayer.hp <= 0f)
    {
      _actor.movDir = Vector3.zero;
      return;
    }

    //if I have a target ...set rotation and positon accordingly
    if(_targetPOI != null)
    {
      _handleWaypoints();
    }
    #endregion

    foreach(NetPlayer np in _enemyList)
    {
      Debug.DrawLine(transform.position, np.actor.transform.position, Color.red);
    }
  }

  IEnumerator think()
  {
    WaitForSeconds pauseTime = new WaitForSeconds(1.0f);
    while(true)
    {
      // The wait comes first, so the first decision happens one second after enabling.
      yield return pauseTime;                   //wait for 1 seconds to update the thought process

      if((GameState.instance.currentState as InGameState) == null)
        continue;

      if(_myNetPlayer.hp <= 0f)
        continue;

      _enemyList.Clear();

      foreach(NetPlayer np in _vision.nearPlayers)
      {
        // Fellow guards are never treated as enemies.
        if(np.team == NetworkGame.TEAM_GUARDS)
          continue;

        // Only players whose inLight is above zero can be spotted.
        if(np.actor.inLight <= 0)
          continue;

        //if near enough in distance
        if(Vector3.Distance(np.transform.position,
                            _myNetPlayer.transform.position) > 20.0f)
          continue;

        if(! _enemyList.Contains(np))
          _enemyList.Add(np);
      }

      //lost vision, so nullify target, so that next time its not a problem
      if((enemy != null) && !_enemyList.Contains(enemy))
      {
        // The enemy is kept only while it is still in this pass's list; dropping it lets the guard
        // pick a new enemy or go back to patrolling.
        Debug.Log("ho perso di vista il nemico");
        enemy = null;
      }

      if(_enemyList.Count != 0)
      {
        // The enemy is reassigned to the first entry every second, so it may switch. The POI is
        // also cleared, so patrolling restarts with a fresh choice once no enemy remains.
        _chooseEnemy();
      }

      //if I have an enemy....keep shooting at the enemy ..don't switch to POI'ing
      if(enemy != null)
      {
        _attackEnemy();
      }
      else
      {
        //if there's no enemy...choose a POI
        if(_targetPOI == null)
        {
          _choosePOI();
        }
      }
    }
  }

  private void _chooseEnemy()
  {
    Debug.Log("Choosing enemy");

    //clear poi
    _targetPOI = null;
    _waypointsToPOI.Clear();

    //choose the first enemy seen
    enemy = _enemyList[0];
  }

  void _attackEnemy()
  {
    //look where enemy is
    float desiredYRot = Utils.computeActorHeading(enemy.actor.transform.position - transform.position);
    // The guard only turns toward the enemy; movement is zeroed below.
    _actor.rotYTarget.val = desiredYRot < 0f ? desiredYRot + 360f : desiredYRot;

    //dont go anywhere
    _actor.movDir = Vector3.zero;
  }

  private void _choosePOI()
  {
    Debug.Log("[bot] choose POI");

    GuardPOI newPOI = null;

    //pick POI ...but make sure you pick up something at a reasonable distance
    for(int i = 0; i < 10; i++)
    {
      // Up to 10 random picks look for a POI more than 5 units away on the ground plane from the
      // current target. With no current target the first pick is kept, and after 10 misses the
      // last pick stands.
      newPOI = _poiList[Random.Range(0, _poiList.Count)];
      if(_targetPOI != null)
      {
        if(_distance2d(newPOI.transform.position, _targetPOI.transform.position) > 5.0f)
        {
          break;
        }
      }
    }

    _targetPOI = newPOI;

    _pathFindToPOI();
  }

  private void _pathFindToPOI()
  {
    //clear waypoints
    _waypointsToPOI.Clear();

    //populate waypoints
    for(int i = 0; i < 5; i++) //resistent to errors, just in case
    {
      Vector3[] path = _findPath(rigidbody.position, _targetPOI.transform.position, "Go to POI");
      if(path == null)
      {
        Debug.Log("Non trovo un path per raggiungere il POI", _targetPOI);

        //if I can't find path or there's an error, just try again with another POI
        _targetPOI = _poiList[Random.Range(0, _poiList.Count)];
      }
      else
      {
        //add path to _WaypointsToPOI
        foreach(Vector3 waypoint in path)
        {
          _waypointsToPOI.Add(waypoint);
        }

        return;
      }
    }
  }

  Vector3[] _findPath(Vector3 fromPos, Vector3 toPos, string why)
  {
    Debug.Log("PF getPath: " + why);

    int layerMask = navMeshMask.value;

    NavMeshHit hit;
    // The start must lie within 10 units of the navmesh, otherwise no path is returned.
    bool foundNavMesh = NavMesh.SamplePosition(fromPos, out hit, 10f, layerMask);
    if(foundNavMesh)
    {
      NavMeshPath path = new NavMeshPath();
      if(NavMesh.CalculatePath(hit.position, toPos, layerMask, path))
      {
        // Partial or invalid paths are still returned; their status is only logged.
        if(path.status != NavMeshPathStatus.PathComplete)
        {
          Debug.LogError(path.status);
        }
        return path.corners;

      }
      else
      {
        //can't calculate path
        Debug.LogWarning("Errore nella creazione del path");
        return null;
      }
    }
    return null;
  }

  private static float _distance2d(Vector3 a, Vector3 b)
  {
    // Height is ignored, e.g. (0,0,0) to (3,5,4) gives 5.
    return Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
  }

  void _handleWaypoints()
  {
    Vector3 mypos = rigidbody.position;

    if(_waypointsToPOI.Count != 0)
    {
      //keep track of waypoints: if I'm near the first waypoint, remove it ...if I reach the last waypoint, choose another POI to go to
      float distance = _distance2d(_waypointsToPOI[0], mypos);
      // A waypoint counts as reached within 0.5 units on the ground plane.
      if(distance < 0.5f)
      {
        _waypointsToPOI.RemoveAt(0);

        //if I'm at the final waypoint
        if(_waypointsToPOI.Count == 0)
        {
          Debug.LogWarning("Arrivato al POI!");

          //face in the direction of POI spot
          _actor.movDir = Vector3.zero;
          // On arrival the guard takes the POI's own yaw, and a new POI is chosen two seconds
          // later.
          _actor.rotYTarget.val = _targetPOI.transform.eulerAngles.y;

          //chiedi di nuovo in 2 sec
          Invoke("_choosePOI", 2.0f);
        }
      }
    }

    //seguo il path ..determino la direzione da prendere
    if(_waypointsToPOI.Count != 0)
    {
      _actor.movDir = (_waypointsToPOI[0] - mypos).normalized;
    }

    //nearing destination
    if(Vector3.Distance(mypos, _targetPOI.transform.position) < 5)
    {
      // Within 5 units (3D) of the POI, the heading blends 5% per step toward the POI's yaw.
      _actor.rotYTarget.val = Mathf.LerpAngle(_actor.rotYTarget.val,
                                              _targetPOI.transform.eulerAngles.y,
                                              0.05f);
    }
    else
      //se vado da qualche parte, guardo dove sto andando
      if(_actor.movDir.magnitude > 0.2f)
      {
        float desiredYRot = Utils.computeActorHeading(_actor.movDir.normalized);
        _actor.rotYTarget.val = Mathf.LerpAngle(_actor.rotYTarget.val, desiredYRot, 0.05f);
      }

    // Two phases advance at 100 and 130 degrees per second. Their summed sines give a look offset
    // between -2 and +2 degrees, so the head sways without a fixed rhythm.
    randomLookAngle1 += Time.fixedDeltaTime * 100.0f;
    if(randomLookAngle1 > 360.0f)
      randomLookAngle1 -= 360.0f;

    randomLookAngle2 += Time.fixedDeltaTime * 130.0f;
    if(randomLookAngle2 > 360.0f)
      randomLookAngle2 -= 360.0f;

    var randomLookOffset = Mathf.Sin(Mathf.Deg2Rad * randomLookAngle1) +
                           Mathf.Sin(Mathf.Deg2Rad * randomLookAngle2);

    var newLookAngle = _actor.rotYTarget.val + randomLookOffset;

    // A single wrap is enough because the offset never exceeds 2 degrees.
    if(newLookAngle > 360.0f)
      newLookAngle -= 360.0f;
    else
      if(newLookAngle < 0.0f)
        newLookAngle += 360.0f;

    _actor.rotYTarget.val = newLookAngle;
  }

  void OnGUI()
  {
    if((GameState.instance.currentState as InGameState) == null)
      return;

    GUILayout.BeginArea(new Rect(100.0f, 0.0f, 200.0f, 200.0f));

    GUILayout.Label("<b>Near players</b>");
    foreach(NetPlayer np in _vision.nearPlayers)
    {
      GUILayout.Label("    Near: " + np.profile.username);
    }

    GUILayout.Label("<b>Enemy list</b>");
    foreach(NetPlayer np in _enemyList)
    {
      GUILayout.Label("    Enemy: " + np.profile.username);
    }

    GUILayout.Label("Enemy: " + (enemy != null ? enemy.profile.username : string.Empty));
    GUILayout.Label("POI: " + _targetPOI);

    GUILayout.EndArea();
  }





}
