using System;
using HarmonyLib;
using UnityEngine;

namespace BetterChests.Deposit;

// Cosmetic copy of a stored item flying into its chest: every behaviour is removed and every collider is
// disabled, so the copy does nothing but fly.
internal sealed class DepositEffect : MonoBehaviour
{
    /// <summary>
    /// Seconds from the drop point to the chest.
    /// </summary>
    private const float FlyTime = 0.4f;
    private const float ArcHeight = 0.5f;
    // How far down the item settles by the time it reaches the chest, relative to its full size: small enough
    // to read as going into it, not into the ground.
    private const float EndScale = 0.15f;
    private const float SpinSpeed = 720f;
    private const float FallbackTargetHeight = 0.5f;

    private Container? _container;
    private Vector3 _target;
    private Action _onArrive = null!;
    private Vector3 _flyFrom;
    private Vector3 _startScale;
    private float _time;

    // Plays the item flying into the chest, using the item's own drop prefab so it looks exactly like the
    // actual item. Calls onArrive when it lands.
    public static void Spawn(ItemDrop.ItemData item, Vector3 position, Quaternion rotation, Container container, Action onArrive)
    {
        var prefab = item.m_dropPrefab;
        // Without a prefab there is nothing to show, but the arrival callback still runs so the
        // message appears.
        if (prefab == null) { onArrive(); return; }

        // Instantiated inside an inactive holder so none of the copy's behaviours run before they are removed.
        var holder = new GameObject("BetterChests_DepositHolder");
        holder.SetActive(false);
        var copy = Instantiate(prefab, position, rotation, holder.transform);
        copy.name = "BetterChests_Deposit";

        var behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
        for (var i = behaviours.Length - 1; i >= 0; i--)
            DestroyImmediate(behaviours[i]);
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        var rigidbody = copy.GetComponent<Rigidbody>();
        if (rigidbody != null) rigidbody.isKinematic = true;

        copy.transform.localScale = item.GetScale();
        // Detached before the holder is destroyed, which would take the copy with it. This also
        // moves it from under an inactive parent, so it becomes active.
        copy.transform.SetParent(null, worldPositionStays: true);
        Destroy(holder);

        var effect = copy.AddComponent<DepositEffect>();
        effect._container = container;
        effect._target = TargetPoint(container);
        effect._onArrive = onArrive;
        effect._flyFrom = position;
        effect._startScale = copy.transform.localScale;
    }

    private static Vector3 TargetPoint(Container container)
    {
        // Any collider of the chest, triggers included, gives the centre to aim for.
        var collider = container.GetComponentInChildren<Collider>();
        return collider != null
            ? collider.bounds.center
            : container.transform.position + Vector3.up * FallbackTargetHeight;
    }

    private void Update()
    {
        _time += Time.deltaTime;

        // Follows the chest while in flight.
        if (_container != null) _target = TargetPoint(_container);

        // t runs 0 to 1 over FlyTime. With t = 0.5 the item is a quarter of the way (0.25 eased),
        // 0.5 m above the straight line, at 0.79 of its size.
        var t = Mathf.Clamp01(_time / FlyTime);
        var eased = t * t;
        transform.position = Vector3.Lerp(_flyFrom, _target, eased) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * ArcHeight);
        transform.localScale = _startScale * Mathf.Lerp(1f, EndScale, eased);
        // 720 degrees a second is two turns a second.
        transform.Rotate(Vector3.up, SpinSpeed * Time.deltaTime, Space.World);

        if (t >= 1f) Arrive();
    }

    private void Arrive()
    {
        // Destroy takes effect at the end of the frame, so the callback still runs after it.
        Destroy(gameObject);
        _onArrive();
    }
}
