/*
 * Each frame, casts a ray forward from the player transform against the ground layer and sets the
 * Volume's depth-of-field focus distance to the hit's distance, using the override fetched once in
 * Start.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class PostProcessControl : MonoBehaviour
{
    public LayerMask groundLayer;
    public Transform playerTransform;
    Volume _volume;
    DepthOfField _depthOfField;

    private void Start()
    {
        _volume = GetComponent<Volume>();
        _volume.profile.TryGet(out _depthOfField);
    }

    // Update is called once per frame
    void Update()
    {
        Vector3 camPos = playerTransform.position;
        RaycastHit hit;
        // The ray has unlimited length, and only colliders in groundLayer can stop it.
        Physics.Raycast(camPos, playerTransform.forward, out hit, float.MaxValue, groundLayer);
        float focusDist = (camPos - hit.point).magnitude;
        _depthOfField.focusDistance.value = focusDist;
    }
}
