// Stand-in for the game (assembly Assembly-CSharp, global namespace): the players, level, enemy and item
// types that the parts reach, as plain components. The host builds the scene from them.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public Camera localCamera;

    public PlayerAvatarVisuals playerAvatarVisuals;

    public PhotonView photonView;

    public bool isLocal;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;

    private void Awake() => Instance = this;
}

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;

    private void Awake() => instance = this;
}

public class LevelPoint : MonoBehaviour
{
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsOfType(typeof(LevelPoint)).Cast<LevelPoint>().ToList();
}

// The game's puke effect: PukeActive puts the effect at that place for this frame.
public class SemiPuke : MonoBehaviour
{
    public Transform BaseParticlesTransform;

    public void PukeActive(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyVision Vision;

    public EnemyRigidbody Rigidbody;
}

public class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
}

public class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public PhysGrabObject grabbedPhysGrabObject;

    // Lets go of the held object when its PhotonView has that ID; -1 stands for whatever is held.
    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        if (grabbedPhysGrabObject == null) return;
        PhotonView view = grabbedPhysGrabObject.GetComponent<PhotonView>();
        if (photonViewID != -1 && (view == null || view.ViewID != photonViewID)) return;
        grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
    }
}

public class ValuableObject : MonoBehaviour
{
}

public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;

    public int difficulty;
}

public class EnemyDirector : MonoBehaviour
{
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;

    public void Warp(Vector3 position, bool doInitialFix)
    {
        Agent.Warp(position);
    }
}
