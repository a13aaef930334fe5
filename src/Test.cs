/*
 * Each physics step, eases currentValue toward 1000 using a Lerp factor of deltaTime × 0.1 (0.002
 * at a 0.02 s step, so the first step goes from 0 to 2). It then sets every child to that many
 * degrees about X.
 */
using UnityEngine;

public class Test : MonoBehaviour
{
    float currentValue = 0;
    float targetValue = 1000;
    float easing = 0.1f;
    // Use this for initialization
    void Start()
    {
    }

    void FixedUpdate()
    {
        currentValue = Mathf.Lerp(currentValue, targetValue, Time.deltaTime * easing);
        foreach (Transform t in transform)
        {
            t.rotation = Quaternion.identity;
            t.Rotate(currentValue,0f,0f);
        }
    }

}
