/*
 * Turns mouse and keyboard input into terrain edits and torch placement. Each frame Update casts a
 * ray along the player's forward axis against groundLayer and moves the hit marker. A mouse press
 * locks that hit as the dig target, and while a button is held the locked target is edited through
 * WorldManager.ModifyBlock, as one voxel with Left Shift or as a 2x2x2 block without it. The lock
 * is dropped when the buttons are released or the player moves farther than maxDist from it. Start
 * must run first, since it fetches the WorldManager that every edit goes through.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class DiggerPlayer : MonoBehaviour
{
    public LayerMask groundLayer;
    public GameObject hitPointGO;
    public GameObject digBlockGO;
    public GameObject torchPrefab;
    public GameObject torchSelf;

    public float maxDist = 4;

    /// <summary>
    /// Placed torches in spawn order; the front is the oldest and is destroyed first once more than
    /// 24 exist.
    /// </summary>
    private readonly List<GameObject> torches = new();

    private WorldManager worldManager;

    /// <summary>
    /// Dig target captured on the frame a mouse button goes down; edits keep hitting this point
    /// while the button is held, even if the aim drifts.
    /// </summary>
    RaycastHit hitInfoDig;
    bool isInDistance;
    float torchDistance;

    void Start()
    {
        GameObject worldManagerGo = GameObject.Find("World");
        worldManager = worldManagerGo.GetComponent<WorldManager>();
        // Sight in areas times area width; for example a sight of 3 and an x size of 19 hide
        // torches beyond 57 units.
        torchDistance = worldManager.playerSight * worldManager.areaSize.x;
    }

    void Update()
    {
        bool lmbPressed = Input.GetMouseButton(0);
        bool rmbPressed = Input.GetMouseButton(1);

        if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hitInfo, maxDist, groundLayer))
        {
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                hitInfoDig = hitInfo;
                isInDistance = true;
            }

            if (Input.GetKey(KeyCode.LeftShift))
            {
                // With Shift the marker snaps to the nearest grid point, the same point DigVoxel
                // edits; during a dig it shows the locked target rather than the current aim.
                if (isInDistance && (lmbPressed || rmbPressed))
                {
                    hitPointGO.transform.position = new Vector3(Mathf.Round(hitInfoDig.point.x),
                        Mathf.Round(hitInfoDig.point.y),
                        Mathf.Round(hitInfoDig.point.z));
                }
                else
                {
                    hitPointGO.transform.position = new Vector3(Mathf.Round(hitInfo.point.x),
                        Mathf.Round(hitInfo.point.y),
                        Mathf.Round(hitInfo.point.z));
                }
            }
            else
            {
                hitPointGO.transform.position = hitInfo.point;
            }

            hitPointGO.SetActive(true);
        }
        else
        {
            hitPointGO.SetActive(false);
        }

        if (isInDistance)
        {
            // Squared lengths avoid a square root; with maxDist 4 the target is dropped once its
            // squared distance exceeds 16.
            if ((transform.position - hitInfoDig.point).sqrMagnitude > maxDist * maxDist)
            {
                isInDistance = false;
            }
        }

        if (isInDistance && (lmbPressed || rmbPressed))
        {
            // Scaling by frame time makes density change at 2 per second at any frame rate, about
            // 0.033 per frame at 60 fps; the right button negates it to edit in the opposite
            // direction.
            float modifier = 2 * Time.deltaTime;
            if (rmbPressed)
            {
                modifier *= -1f;
            }

            if (Input.GetKey(KeyCode.LeftShift))
            {
                DigVoxel(hitInfoDig, modifier);
            }
            else
            {
                DigBlock(hitInfoDig, modifier);
            }

            worldManager.UpdateAreasDirtyStatus();
        }
        else
        {
            digBlockGO.SetActive(false);
            // Releasing both buttons clears the lock, so resuming needs a new press on a surface
            // within range.
            isInDistance = false;
        }

        UpdateTorches();
    }

    void DigVoxel(RaycastHit hitInfo, float modifier)
    {
        digBlockGO.SetActive(false);
        // Rounds to the nearest grid point; a hit at (2.6, 1.2, 3.4) edits (3, 1, 3).
        int3 worldBlockPos = (int3)math.round(hitInfo.point);

        worldManager.ModifyBlock(worldBlockPos, modifier);
    }


    void DigBlock(RaycastHit hitInfo, float modifier)
    {
        // Flooring picks the cell containing the hit; a hit at (2.6, 1.2, 3.4) gives origin (2, 1,
        // 3), the marker cube is centred at (2.5, 1.5, 3.5), and the loops below edit all eight
        // corners from (2, 1, 3) to (3, 2, 4).
        int3 worldBlockOrigin = (int3)math.floor(hitInfo.point);

        digBlockGO.transform.position = new Vector3(worldBlockOrigin.x + 0.5f,
            worldBlockOrigin.y + 0.5f,
            worldBlockOrigin.z + 0.5f);
        digBlockGO.SetActive(true);

        for (int x = 0; x <= 1; x++)
        {
            for (int y = 0; y <= 1; y++)
            {
                for (int z = 0; z <= 1; z++)
                {
                    int3 worldBlock = worldBlockOrigin + new int3(z, y, x);
                    worldManager.ModifyBlock(worldBlock, modifier);
                }
            }
        }
    }

    void DigLayers(RaycastHit hitInfo, float modifier)
    {
        // Rounds the view direction to -1, 0 or 1 per axis; each nonzero axis edits a 2x2 layer of
        // grid points perpendicular to it, rounded along that axis and floored on the other two. A
        // diagonal view such as (0.8, -0.6, 0) yields (1, -1, 0) and edits both an x layer and a y
        // layer, eight points in all.
        Vector3 digDirection = transform.forward.normalized;
        Vector3Int digOrientation = new(Mathf.RoundToInt(digDirection.x), Mathf.RoundToInt(digDirection.y),
            Mathf.RoundToInt(digDirection.z));

        if (digOrientation.y != 0)
        {
            int3 worldBlockOrigin = new((int)math.floor(hitInfo.point.x), (int)math.round(hitInfo.point.y),
                (int)math.floor(hitInfo.point.z));

            for (int x = 0; x <= 1; x++)
            {
                for (int z = 0; z <= 1; z++)
                {
                    int3 worldBlock = worldBlockOrigin + new int3(z, 0, x);
                    worldManager.ModifyBlock(worldBlock, modifier);
                }
            }
        }

        if (digOrientation.x != 0)
        {
            int3 worldBlockOrigin = new((int)math.round(hitInfo.point.x), (int)math.floor(hitInfo.point.y),
                (int)math.floor(hitInfo.point.z));

            for (int y = 0; y <= 1; y++)
            {
                for (int z = 0; z <= 1; z++)
                {
                    int3 worldBlock = worldBlockOrigin + new int3(0, y, z);
                    worldManager.ModifyBlock(worldBlock, modifier);
                }
            }
        }

        if (digOrientation.z != 0)
        {
            int3 worldBlockOrigin = new((int)math.floor(hitInfo.point.x), (int)math.floor(hitInfo.point.y),
                (int)math.round(hitInfo.point.z));

            for (int y = 0; y <= 1; y++)
            {
                for (int x = 0; x <= 1; x++)
                {
                    int3 worldBlock = worldBlockOrigin + new int3(x, y, 0);
                    worldManager.ModifyBlock(worldBlock, modifier);
                }
            }
        }
    }

    void DigBlockByDistance(RaycastHit hitInfo, float modifier)
    {
        int3 worldBlockOrigin = (int3)math.round(hitInfo.point);
        bool rmbPressed = Input.GetMouseButton(1);
        float3 playerPos = new(transform.position.x, transform.position.y, transform.position.z);

        // Keys are squared distances from the player, so iteration runs nearest first; a corner
        // whose distance equals one already stored is skipped.
        SortedDictionary<float, int3> distBlocksDict = new();

        for (int z = 0; z <= 1; z++)
        {
            for (int y = 0; y <= 1; y++)
            {
                for (int x = 0; x <= 1; x++)
                {
                    int3 worldBlock = worldBlockOrigin + new int3(x, y, z);
                    float distSq = math.distancesq(worldBlock, playerPos);

                    if (!distBlocksDict.ContainsKey(distSq))
                    {
                        distBlocksDict.Add(distSq, worldBlock);
                    }
                }
            }
        }

        foreach (KeyValuePair<float, int3> blockDistEl in distBlocksDict)
        {
            worldManager.GetBlockDensity(blockDistEl.Value);

            if (rmbPressed)
            {
                worldManager.ModifyBlock(blockDistEl.Value, modifier);
            }
            else
            {
                worldManager.ModifyBlock(blockDistEl.Value, modifier);
            }

            // Each farther corner gets three quarters of the previous amount: with modifier m the
            // first four get m, 0.75m, 0.5625m and about 0.42m.
            modifier *= 0.75f;
        }
    }

    void UpdateTorches()
    {
        if (Input.GetKeyDown(KeyCode.T))
        {
            GameObject torch = Instantiate(torchPrefab, transform.position + transform.forward, Quaternion.identity,
                worldManager.gameObject.transform);

            torches.Add(torch);
        }

        if (Input.GetKeyDown(KeyCode.F))
        {
            torchSelf.SetActive(!torchSelf.activeSelf);
        }

        while (torches.Count > 24)
        {
            Destroy(torches[0]);
            torches.RemoveAt(0);
        }

        // Torches beyond torchDistance are deactivated, and reactivated once the player comes back
        // in range.
        foreach (var t in torches)
        {
            if ((transform.position - t.transform.position).magnitude > torchDistance)
            {
                t.SetActive(false);
            }
            else
            {
                t.SetActive(true);
            }
        }
    }
}
