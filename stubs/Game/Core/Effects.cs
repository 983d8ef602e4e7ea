// Stand-in for the game's visual effect helpers (the laser beam): plain state of what is shown, no rendering.
using UnityEngine;

// A beam drawn from a start to an end point while something keeps it active.
public class SemiLaser : MonoBehaviour
{
    public bool isActive;
    public bool isHitting;
    public Vector3 startPosition;
    public Vector3 endPosition;
    public float widthStart, widthEnd, hitRadius;
    private float activeTimer;

    // Shown for this frame and the next: the caller keeps it active every frame.
    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting, float _widthStart, float _widthEnd, float _hitRadius)
    {
        startPosition = _startPosition;
        endPosition = _endPosition;
        isHitting = _isHitting;
        widthStart = _widthStart;
        widthEnd = _widthEnd;
        hitRadius = _hitRadius;
        isActive = true;
        activeTimer = 0.1f;
    }

    private void Update()
    {
        if (isActive && (activeTimer -= Time.deltaTime) <= 0f) isActive = false;
    }
}
