/*
 * Draws a line from a point along a vector with a two-stroke arrow head at its far end, either as
 * editor gizmos or as debug lines; each of the four methods repeats the same head calculation and
 * differs only in the drawing call and whether a color is applied.
 */
using UnityEngine;

public static class DrawArrow {

    /// <summary>
    /// Length of each head stroke in world units; it does not scale with the length of direction.
    /// </summary>
    private const float arrowHeadLength = 1f;
    private const float arrowHeadAngle = 20.0f;

    public static void ForGizmo(Vector3 pos, Vector3 direction) {
        Gizmos.DrawRay(pos, direction);

        // Calculating arrow head
        var top = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 200, 0) * new Vector3(0, 0, 1);
        // LookRotation turns local +Z onto direction, and a further 200 or 160 degrees about Y
        // points the unit vector back past the tip, 20 degrees to either side, so the strokes form
        // a V.
        var bottom = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 160, 0) * new Vector3(0, 0, 1);
        Gizmos.DrawRay(pos + direction, top * arrowHeadLength);
        Gizmos.DrawRay(pos + direction, bottom * arrowHeadLength);
    }

    public static void ForGizmo(Vector3 pos, Vector3 direction, Color color) {
        // Gizmos.color is shared state and keeps this value after the call returns, so later gizmo
        // drawing uses it until something changes it.
        Gizmos.color = color;
        Gizmos.DrawRay(pos, direction);

        // Calculating arrow head
        var top = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 200, 0) * new Vector3(0, 0, 1);
        var bottom = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 160, 0) * new Vector3(0, 0, 1);
        Gizmos.DrawRay(pos + direction, top * arrowHeadLength);
        Gizmos.DrawRay(pos + direction, bottom * arrowHeadLength);
    }

    public static void ForDebug(Vector3 pos, Vector3 direction) {
        Debug.DrawRay(pos, direction);

        // Calculating arrow head
        var top = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 200, 0) * new Vector3(0, 0, 1);
        var bottom = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 160, 0) * new Vector3(0, 0, 1);
        Debug.DrawRay(pos + direction, top * arrowHeadLength);
        Debug.DrawRay(pos + direction, bottom* arrowHeadLength);
    }

    public static void ForDebug(Vector3 pos, Vector3 direction, Color color) {
        Debug.DrawRay(pos, direction, color);

        // Calculating arrow head
        var top = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 200, 0) * new Vector3(0, 0, 1);
        var bottom = Quaternion.LookRotation(direction) * Quaternion.Euler(0, 160, 0) * new Vector3(0, 0, 1);
        Debug.DrawRay(pos + direction, top * arrowHeadLength, color);
        Debug.DrawRay(pos + direction, bottom * arrowHeadLength, color);
    }

}
