// Stand-in for the host game's own types: only the fields the plug-in reads or writes, and the
// few steps of the game that those fields stand for (singletons set on Awake, items falling to
// their floor target). A level is built from these by whoever plays the game's part.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory;
        public Camera gameplayCamera;
    }
}

public class Item
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public Vector3 restingRotation;
    public float verticalOffset;
}

public class AllItemsList
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList = new AllItemsList();
    public int collidersAndRoomMask;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject[] insideAINodes = new GameObject[0];
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public Transform spawnedScrapContainer;
    public bool dungeonFinishedGeneratingForAllPlayers, powerOffPermanently;
    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

public class DoorLock : NetworkBehaviour
{
    private bool isDoorOpened;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public Vector3 startFallingPosition, targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround = true, reachedFloorTarget = true;
    public bool isHeld, isPocketed, heldByPlayerOnServer, isHeldByEnemy;
    public bool isInFactory, isInShipRoom, isInElevator;

    // Falls from startFallingPosition to targetFloorPosition (in the parent's space) in half a second.
    private void Update()
    {
        if (hasHitGround) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
    }
}

public class WalkieTalkie : GrabbableObject { }
