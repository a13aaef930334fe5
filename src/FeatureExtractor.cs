using UnityEngine;

public class FeatureExtractor : MonoBehaviour {
    /// <summary>
    /// Sentinel for "no ball". Being negative, it fails the `&lt; 0` checks below, so the first
    /// ball found always replaces it.
    /// </summary>
    private const float NoValue = -10000f;

    //needs to be 16, because we're using some extra values 
    public int GetFeatureNum()
    {
        // Matches extract: 1 height + 3 velocity + 3 angular velocity + 3 head direction + 3 ball
        // position + 3 ball velocity = 16.
        return 16;
    }

    private float distance(Vector3 position)
    {
        float dist = NoValue;

        //O(n) with number of balls
        GameObject[] obs = GameObject.FindGameObjectsWithTag("Ball");
        foreach (GameObject ob in obs)
        {
            float newDist = Vector3.Distance(ob.transform.position, position);

            if (dist < 0 || newDist < dist)
            {
                dist = newDist;
            }
        }
        return dist;
    }

    /// <summary>
    /// Returns the squared distance, not the distance. With no balls it returns NoValue and nearest
    /// stays null.
    /// </summary>
    private static float FindNearestBall(Vector3 position, out GameObject nearest)
    {
        float distance;
        nearest = null;

        distance = NoValue;

        //O(n) with number of balls
        GameObject[] obs = GameObject.FindGameObjectsWithTag("Ball");
        foreach (GameObject ob in obs)
        {
            Vector3 diff = ob.transform.position - position;
            float sdist = diff.sqrMagnitude;

            if (distance < 0 || sdist < distance)
            {
                distance = sdist;
                nearest = ob;
            }
        }

        return distance;
    }

    private Vector3 ballVelocity(Vector3 position)
    {
        GameObject obs;
        float distance = FindNearestBall(position, out obs);

        if (obs != null)
        {
            OdeBody ode = obs.GetComponent<OdeBody>();
            return ode.velocity;
        }

        // Reached only with no balls, so every component is NoValue.
        return new Vector3(distance, distance, distance);
    }

    private float ballSize(Vector3 position)
    {
        GameObject obs;
        float distance = FindNearestBall(position, out obs);

        if (obs != null)
        {
            OdeGeomSphere ode = obs.GetComponent<OdeGeomSphere>();
            return ode.radius;
        }

        return NoValue;
    }



    /// <summary>
    /// Returns the ray parameter to the plane. For example, origin (0,2,0), up and dir (0,-1,0)
    /// give upDist -2 over -1, which is 2.
    /// </summary>
    private float distanceToGround(Vector3 up, Vector3 origin, Vector3 dir)
    {
        Vector3 centerPos = Vector3.zero; // the plane passes through the world origin

        Vector3 distVec = centerPos - origin;
        float upDist = Vector3.Dot(distVec, up);

        // Intersection of a ray (centered at origin, with direction dir) and the plane (with normal up and distance dist to origin)
        // here solve: | origin + dir * x |_up = distance to up

        float dirDotUp = Vector3.Dot(dir, up);
        // The ray is parallel to the plane. It lies in the plane at 0, otherwise it never reaches
        // it.
        if (dirDotUp == 0f)
        {
            if (upDist == 0f)
            {
                return 0f;
            }
            else
            {
                return float.PositiveInfinity;
            }
            
        }
        else
        {
            return upDist / dirDotUp;
        }
    }

    // writes v at idx and returns the index after it
    int pushFeature(int idx, float[] features, Vector3 v)
    {
        features[idx] = v.x;
        features[idx + 1] = v.y;
        features[idx + 2] = v.z;
        return idx + 3;
    }


    /// <summary>
    /// Writes 16 floats starting at nBaseIndex, so features needs at least nBaseIndex + 16 slots.
    /// </summary>
    public virtual void extract(RennoVex.Rig rig, ref float[] features, int nBaseIndex) {
        int idx = nBaseIndex;

        Vector3 joint0Position = rig.bones[0].rb.position; // position of torso
        features[idx++] = joint0Position.y; // height

        idx = pushFeature(idx, features, rig.bones[0].rb.velocity);
        idx = pushFeature(idx, features, rig.bones[0].rb.angularVelocity);

        Vector3 joint1Position = rig.bones[1].rb.position; // position of head


        // A zero-length difference normalizes to the zero vector.
        Vector3 headDir = (joint1Position - joint0Position).normalized;
        idx = pushFeature(idx, features, headDir);
        

        GameObject nearestBall = null;
        float distance = FindNearestBall(joint0Position, out nearestBall);
        if (nearestBall != null)
        {
            Vector3 ballVel = ballVelocity(joint0Position);
            // The ball is expressed in the torso control frame, so the features do not depend on
            // world heading.
            idx = pushFeature(idx, features,
                rig.bones[0].controlTransform.InverseTransformPoint(nearestBall.transform.position));
            idx = pushFeature(idx, features,
                rig.bones[0].controlTransform.InverseTransformDirection(ballVel));
        }
        else {
            // Zeros keep the vector at a fixed length when there is no ball.
            idx = pushFeature(idx, features, Vector3.zero);
            idx = pushFeature(idx, features, Vector3.zero);
        }
    }
    
    // Use this for initialization
    void Start () {
	    

	}
	
    // Update is called once per frame
	void Update () {
	
	}
}
