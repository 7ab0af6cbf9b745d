/*
 * Keeps a cube of MCArea chunks loaded around the player and routes block edits to them. When the
 * player's chunk coordinate changes, chunks outside playerSight are removed. Modified chunks are
 * hidden for reuse and the rest are flagged forDestroy. Missing chunks are then reactivated or
 * instantiated. Block edits and density queries are mapped from world voxel coordinates to the
 * owning chunk. Edits near a chunk's low faces are mirrored into neighbours whose padded grids
 * overlap. Edits only queue chunks; UpdateAreasDirtyStatus must be called to flag them dirty.
 */
using Unity.Mathematics;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WorldManager : MonoBehaviour
{
	public GameObject mcAreaPrefab;

	[Header("Player Settings")]
	public Transform player;

	[Header("Area Settings")]
	public int3 areaSize = new int3(16, 16, 16);

	[Range(0, 1)]
	public float isoLevel = 0.5f;

	[Range(0, 5)]
	public int playerSight = 1;

	[Header("Noise Settings")]
	public float noiseScale = -0.07f;
	public float noiseAmplitude = 0.5f;

	[Header("Job Settings")]
	public bool useJobs;

	/// <summary>
	/// Keyed by chunk coordinate, the player-relative grid position times areaSize.
	/// </summary>
	private Dictionary<int3, MCArea> activeAreas = new Dictionary<int3, MCArea>();
	/// <summary>
	/// Only chunks with isModified set are kept here; the others are not stored once removed.
	/// </summary>
	private Dictionary<int3, MCArea> inactiveAreas = new Dictionary<int3, MCArea>();
	private List<MCArea> areasToBeSetDirty = new List<MCArea>();

	private int3 oldWorldPos;
	private bool isStarted;
	private bool isStartFinished;

	void Awake()
	{
		Utils.useJobs = useJobs;
		// Keeps the scale positive: the default of -0.07 becomes 0.0001.
		noiseScale = Mathf.Max(noiseScale, 0.0001f);
	}

	void Start()
	{
		isStarted = true;
	}

	// Update is called once per frame
	void Update()
	{
		// Floor division maps negative positions correctly. Example: x = -1 with areaSize 16 gives
		// -0.0625, which floors to chunk -1.
		int3 currentWorldPos = (int3)math.floor((float3)player.position / areaSize);

		// The empty check forces the first build, since oldWorldPos starts at zero.
		if (!currentWorldPos.Equals(oldWorldPos) || activeAreas.Count == 0)
		{
			ManageAreas(currentWorldPos);
			oldWorldPos = currentWorldPos;
		}

		//Wait until finished spawning terrain before enabling the player
		if (!isStartFinished && activeAreas.Count >= Mathf.Pow(playerSight * 2 + 1, 3))
		{
			bool anyJobIsDirty = false;
			foreach (MCArea area in activeAreas.Values)
			{
				if (area.isDirty)
				{
					anyJobIsDirty = true;
					break;
				}
			}

			if (!anyJobIsDirty)
			{
				player.gameObject.GetComponent<UnityStandardAssets.Characters.FirstPerson.FirstPersonController>().m_GravityMultiplier = 1;
				isStartFinished = true;
			}
		}
	}

	void ManageAreas(int3 currentWorldPos)
	{
		// Removal runs first, so areas leaving sight are released before new ones are added.
		CleanUpAreas(currentWorldPos);

		for (int z = currentWorldPos.z - playerSight; z <= currentWorldPos.z + playerSight; z++)
			for (int y = currentWorldPos.y - playerSight; y <= currentWorldPos.y + playerSight; y++)
				for (int x = currentWorldPos.x - playerSight; x <= currentWorldPos.x + playerSight; x++)
				{
					int3 newWorldPos = new int3(x, y, z);
					AddArea(newWorldPos);
				}
	}

	void AddArea(int3 worldPos)
	{
		// If the area isn't exists in the active area list add or create a new one
		if (!activeAreas.ContainsKey(worldPos))
		{
			if (inactiveAreas.ContainsKey(worldPos))
			{
				MCArea inactiveArea = inactiveAreas[worldPos];
				activeAreas.Add(inactiveArea.worldPosition, inactiveArea);
				inactiveArea.gameObject.SetActive(true);
				inactiveAreas.Remove(worldPos);
			}
			else
			{
				SpawnArea(worldPos);
			}
		}
	}

	void SpawnArea(int3 worldPos)
	{
		Vector3 pos = new Vector3((worldPos.x * areaSize.x), (worldPos.y * areaSize.y), (worldPos.z * areaSize.z));

		MCArea mca = Instantiate(mcAreaPrefab, pos, transform.rotation, transform).GetComponent<MCArea>();
		// Adding 3 pads the voxel grid, so each chunk's grid overlaps its neighbours' edges.
		mca.voxelSize = areaSize + 3;
		mca.isoLevel = isoLevel;
		mca.noiseScale = noiseScale;
		mca.noiseAmplitude = noiseAmplitude;
		mca.worldPosition = worldPos;

		activeAreas.Add(worldPos, mca);
	}

	void CleanUpAreas(int3 worldPos)
	{
		List<MCArea> removeAreaList = new List<MCArea>();

		foreach (MCArea area in activeAreas.Values)
		{
			//If the current area exist outside the players sight range, remove it
			if (area.worldPosition.x < worldPos.x - playerSight || area.worldPosition.x > worldPos.x + playerSight ||
				 area.worldPosition.y < worldPos.y - playerSight || area.worldPosition.y > worldPos.y + playerSight ||
				 area.worldPosition.z < worldPos.z - playerSight || area.worldPosition.z > worldPos.z + playerSight)
				removeAreaList.Add(area);
		}

		foreach (MCArea area in removeAreaList)
		{
			RemoveArea(area);
		}
	}

	void RemoveArea(MCArea area)
	{
		// if the current area has been modified, keep it in the inactive area list, otherwise mark it for destruction.
		activeAreas.Remove(area.worldPosition);

		if (area.isModified)
		{
			// Hidden areas keep their edits and are restored by AddArea when back in range.
			inactiveAreas.Add(area.worldPosition, area);
			area.gameObject.SetActive(false);
		}
		else
			area.forDestroy = true;

	}

	void OnValidate()
	{
		// OnValidate also runs in the editor before Start, and isStarted skips updates until the
		// areas exist.
		if (isStarted)
			UpdateSettings();
	}

	void UpdateSettings()
	{
		Utils.useJobs = useJobs;
		noiseScale = Mathf.Max(noiseScale, 0.0001f);

		foreach (MCArea area in activeAreas.Values)
		{
			area.isoLevel = isoLevel;
			area.noiseScale = noiseScale;
			area.noiseAmplitude = noiseAmplitude;
			// Existing areas are flagged for regeneration with the new settings.
			area.reInit = true;
		}

		ManageAreas(oldWorldPos);

		player.gameObject.GetComponent<UnityStandardAssets.Characters.FirstPerson.FirstPersonController>().m_Jump = true;
	}

	void OnDestroy()
	{

	}

	// a single worldspace block
	public void ModifyBlock(int3 hitblock, float modifier)
	{
		// Example: hitblock (17,5,-3) with areaSize 16 gives worldPos (1,0,-1) and localPos
		// (1,5,13).
		int3 worldPos = (int3)math.floor((float3)hitblock / areaSize);
		int3 localPos = hitblock - (worldPos * areaSize);

		//Check if terrain isn't manipulated
		foreach(MCArea area in activeAreas.Values)
		{
			// While any area is generating, the edit is dropped rather than queued.
			if(area.isDirty || area.meshJobStarted || area.noiseJobStarted)
			{
				return;
			}
		}

		// The indexer throws if the chunk is not active.
		MCArea hitArea = activeAreas[worldPos];
		float newDensity = hitArea.ModifyBlock(localPos, modifier);

		void ModifyNeighbor(int3 worldPos)
		{
			int3 neighborlocalPos = hitblock - (worldPos * areaSize);
			hitArea = activeAreas[worldPos];
			// Neighbours receive the density the owning area computed, so the shared voxel holds
			// the same value in every chunk.
			hitArea.ModifyBlock(neighborlocalPos, newDensity, true);
			if (!areasToBeSetDirty.Contains(hitArea)) areasToBeSetDirty.Add(hitArea);
		}

		if (!areasToBeSetDirty.Contains(hitArea)) areasToBeSetDirty.Add(hitArea);

		// Local coordinates 0 to 2 also fall in the padded grid of the lower neighbour. Example:
		// with areaSize 16, local x 1 is x 17 there, inside its 19 voxels.
		if (localPos.x <= 2)
		{
			ModifyNeighbor(worldPos - new int3(1, 0, 0));

			if (localPos.y <= 2)
			{
				ModifyNeighbor(worldPos - new int3(1, 1, 0));

				if (localPos.z <= 2)
				{
					ModifyNeighbor(worldPos - new int3(1, 1, 1));
				}
			}

			if (localPos.z <= 2)
			{
				ModifyNeighbor(worldPos - new int3(1, 0, 1));
			}
		}

		if (localPos.y <= 2)
		{
			ModifyNeighbor(worldPos - new int3(0, 1, 0));

			if (localPos.z <= 2)
			{
				ModifyNeighbor(worldPos - new int3(0, 1, 1));
			}
		}

		if (localPos.z <= 2)
		{
			ModifyNeighbor(worldPos - new int3(0, 0, 1));
		}
	}

	/// <summary>
	/// Applies the dirty flag to all chunks queued by ModifyBlock, then empties the queue.
	/// </summary>
	public void UpdateAreasDirtyStatus()
	{
		foreach(MCArea area in areasToBeSetDirty)
		{
			area.isDirty = true;
		}

		areasToBeSetDirty.Clear();
	}

	public float GetBlockDensity(int3 hitblock)
	{
		// Uses the same floor mapping as ModifyBlock, and the chunk must be active.
		int3 worldPos = (int3)math.floor((float3)hitblock / areaSize);
		int3 localPos = hitblock - (worldPos * areaSize);

		return activeAreas[worldPos].GetBlockDensity(localPos);
	}

	public void FillBlock(float3 hitpoint)
	{
	}
}
