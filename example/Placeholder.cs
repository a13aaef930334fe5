// Blank art for the host's scenes: a humanoid of transforms named after HumanBodyBones, about
// 1.8 m tall, standing with its arms down and facing +z, with an Animator; and blank clips.
using UnityEngine;

public static class Placeholder
{
    // Bone, parent, position relative to the character's root (metres).
    static readonly object[][] bones =
    {
        new object[] { HumanBodyBones.Hips, null, new Vector3(0, 0.95f, 0) },
        new object[] { HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 1.05f, 0) },
        new object[] { HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 1.25f, 0) },
        new object[] { HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0, 1.50f, 0) },
        new object[] { HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 1.60f, 0) },
        new object[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.24f, 1.45f, 0) },
        new object[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.24f, 1.17f, 0) },
        new object[] { HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.24f, 0.91f, 0) },
        new object[] { HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.24f, 1.45f, 0) },
        new object[] { HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.24f, 1.17f, 0) },
        new object[] { HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.24f, 0.91f, 0) },
        new object[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.10f, 0.90f, 0) },
        new object[] { HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(-0.10f, 0.50f, 0) },
        new object[] { HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(-0.10f, 0.09f, 0) },
        new object[] { HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.10f, 0.90f, 0) },
        new object[] { HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0.10f, 0.50f, 0) },
        new object[] { HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0.10f, 0.09f, 0) },
    };

    /// <summary>
    /// Builds the rig row by row from bones. Each row makes a child object named by its enum
    /// member, such as "LeftUpperArm", and the Animator goes on the root only after all the bones
    /// exist.
    /// </summary>
    public static GameObject Character(string name, Vector3 position)
    {
        GameObject root = new GameObject(name);
        root.transform.position = position;
        // Holds the bones made so far, keyed by bone, so that each later row can find its parent's
        // transform.
        var made = new System.Collections.Generic.Dictionary<HumanBodyBones, Transform>();
        foreach (object[] b in bones)
        {
            Transform t = new GameObject(b[0].ToString()).transform;
            // A null parent hangs the bone off the root. Any other parent must come from an
            // earlier row, because a parent not yet made is not in made and the indexer throws
            // KeyNotFoundException.
            t.parent = b[1] == null ? root.transform : made[(HumanBodyBones)b[1]];
            // The position is set in world space after parenting, so each offset is measured from
            // the root position, not from the parent bone. With position (2, 0, 0), Neck sits at
            // (2, 1.50, 0) and Head at (2, 1.60, 0), which is 0.10 above Neck.
            t.position = position + (Vector3)b[2];
            made[(HumanBodyBones)b[0]] = t;
        }
        root.AddComponent<Animator>();
        return root;
    }

    public static AnimationClip Clip(string name, float length)
    {
        // Nothing is keyed in the clip; only its name and length are set.
        return new AnimationClip { name = name, length = length };
    }

    public static Transform Bone(GameObject character, HumanBodyBones bone)
    {
        // Reaches the bone through the character's Animator. On an object without one,
        // GetComponent returns null and this call throws NullReferenceException.
        return character.GetComponent<Animator>().GetBoneTransform(bone);
    }
}
