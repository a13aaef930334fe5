/*
 * Scores how well a simulated character stays balanced over a run of predicted frames. For each
 * frame it blends the mass-weighted center of mass with the neck position and collects the contact
 * points of leg support bones. It then measures the horizontal squared distance from that blended
 * point to those contacts. The smallest distance, scaled by a per-frame contact penalty, becomes
 * output 0, and the height and horizontal variances of the blended point become outputs 1 and 2,
 * with updateTargets setting zero targets for all three. Init must run first so the neck index is
 * set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RennoVex;

public class MotionGoalBalance : MotionGoal
{
    /// <summary>
    /// Each visualized updateOutputs call appends one COM path here and one color to pathColors, so
    /// index i of both lists belongs to the same run; OnRenderObject empties both after drawing.
    /// </summary>
    List<List<Vector3> > paths = new List<List<Vector3>>();
    List<Color> pathColors = new List<Color>();
    /// <summary>
    /// Holds the support points of the last frame processed by updateOutputs, already flattened to
    /// y = 0, and is read only by the selection gizmos together with com.
    /// </summary>
    List<Vector3> supportPoints;
    public float lastFrameDisplay;
    Vector3 com = Vector3.zero;
    public int framesSplitCount = 1;

    private float[] populatedCheckValues;

    /// <summary>
    /// Static, so every instance shares the neck index written by the most recent Init, and
    /// centerOfMass reads it for all of them.
    /// </summary>
    static int headIdx = 0;

    public override void Init(Rig rig)
    {
        headIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Neck);
    }

    void Awake()
    {

        // The three outputs are the minimum COM-to-support distance, the blended COM height
        // variance and the horizontal COM variance.
        nTargets = 3;
        targets = new float[nTargets];
        outputVariables = new float[nTargets];
        targetStdevs = new float[nTargets];
    }

    static Vector3 centerOfMass(ResultFrame frame){
        float sum = 0f;
        Vector3 com = Vector3.zero;

        for (int i = 0; i < frame.nNodes; ++i) {
            sum += frame.masses[i];
            com += frame.masses[i] * frame.positions[i];
        }
        com *= 1f / sum;
        // Moves the mass-weighted point halfway toward the neck; a COM at height 0.9 and a neck at
        // 1.5 give 1.2, so the neck's position shifts the result directly.
        com = 0.5f*(com+frame.positions[headIdx]);
        return com;
    }

    static float comCos(Vector3 com, ref List<Vector3> supportPolygon)
    {
        if (supportPolygon.Count == 0)
            return 1e4f;
        float dot = 1.0f;
        foreach (var p in supportPolygon) {
            Vector3 fromPointToCom = (com - p).normalized;
            dot *= Vector3.Dot (fromPointToCom, Vector3.up);
        }
        return dot;
    }

    static IOrderedEnumerable<Vector3> CounterClockwise(ref List<Vector3> polygon)
    {
        Vector3 mean = Vector3.zero;
        foreach (var v in polygon) {
            mean += v;
        }
        mean /= polygon.Count;
        var sorted = from v in polygon
            orderby Mathf.Atan2(v.y-mean.y, v.x-mean.x) descending
                select v;
        return sorted;
    }

    static bool isLeft(Vector3 a, Vector3 b, Vector3 c){
        //source http://geomalgorithms.com/a01-_area.html : Function: isLeft()
        return ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) ) > 0f;
    }

    //source http://geomalgorithms.com/a02-_lines.html
    //dist_Point_to_Segment(): get the distance of a point to a segment
    //    Input:  a Point P and a Segment S (in any dimension)
    //    Return: the squared shortest distance from P to S
    static float SqDistPointSegment( Vector3 a, Vector3 b, Vector3 c)
    {             //           dist_Point_to_Segment()
        Vector3 v = b - a;
        Vector3 w = c - a;

        Vector3 d = c - b;
        float a2 = Vector3.Dot (w,v);
        if (a2 <= 0.0f)     return Vector3.Dot(w,w);   // Pb is on the leftside of S=Pa+a1*v
        float a3 = Vector3.Dot(v,v);
        if (a2 >= a3)    return Vector3.Dot(d,d);   // Pb is on the rightside of S=Pa+a1*v

        return Vector3.Dot(w,w) - a2*a2/a3;
    }//===================================================================
    static float ProjectedCOMDistance2ToSupportPolygon(Vector3 com, ref List<Vector3> supportPolygon){
        // Flattens com and, through the ref list, every support point to y = 0, so the caller's
        // supportPoints field ends up holding the flattened points.
        com.y = 0f;
        for (int j = 0; j < supportPolygon.Count; j++) {
            var point = supportPolygon [j];
            point.Set (supportPolygon [j].x, 0f, supportPolygon [j].z);
            supportPolygon [j] = point;
        }
        if (supportPolygon.Count == 0)
            return 1e4f;
        // A single contact gives the plain squared horizontal distance to that contact.
        if (supportPolygon.Count == 1) {//lets return with some distance 
            Vector3 tmp = com - (supportPolygon [0]);
            return tmp.sqrMagnitude;
        }

            // With two or more contacts the distance is taken to their centroid; contacts at x = 0
            // and x = 0.2 with com at x = 0.1, z = 0.1 give 0.01.
            Vector3 mean = Vector3.zero;
            foreach (var v in supportPolygon) {
                mean += v;
            }
            mean /= supportPolygon.Count;
            Vector3 fromMeanToCom = com - mean;
            return fromMeanToCom.sqrMagnitude;
    }//===================================================================

    static float comVariance(IEnumerable<ResultFrame> frames){
        float x0 = frames.Average (f => centerOfMass (f).x);
        float z0 = frames.Average (f => centerOfMass (f).z);
        return frames.Average (f => {
            Vector3 com = centerOfMass (f);
            return (com.x - x0)*(com.x - x0) + (com.z - z0)*(com.z - z0);
        });
    }

    /// <summary>
    /// Despite its name, this takes the variance of the blended COM height over the frames, not of
    /// a pelvis bone.
    /// </summary>
    static float pelvisHeightVariance(IEnumerable<ResultFrame> frames){
        float y0 = frames.Average (f => centerOfMass (f).y);
        return frames.Average (f => {
            float tempCOM = centerOfMass (f).y;
            return (y0 - tempCOM)*(y0 - tempCOM);
        });
    }

    static List<Vector3> GetSupportPoints(ResultFrame frame, Rig rig, ref bool additionalContacts){
        var supportPoints = new List<Vector3> ();

        foreach (var contact in frame.contacts) {
            // A contact counts as support when either of its bodies belongs to a leg support bone;
            // any other contact sets the ref flag, which is never cleared here.
            if(rig.bones.Any(b => b.isLegSupportPart() && (b.rb.BodyId == contact.bodyId1 || b.rb.BodyId == contact.bodyId2))){
                supportPoints.Add (contact.pos);
            }
            else
                additionalContacts = true;
        }

        return supportPoints;
    }
    public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
    {
        // With no frames, every output gets the 30000 sentinel so the run scores as far off
        // target.
        if (nFrames == 0) {
            for (int i = 0; i < nTargets; ++i)
                outputVariables [i] = 30000f;
            errorDisplay = 0f;
            return;
        }
        List<Vector3> comPath = null;
        if (visualize) {
            comPath = new List<Vector3>();
        }
        errorDisplay = outputVariables [0] = 30000f;

        float minCOMdistanceFromSupportPolygon = 20000f;
        float maxCOMdistanceFromSupportPolygon = 0f;
        float sumCOMdistanceFromSupportPolygon = 0f;
        float additionalContactPunishment = 0f;
        bool additionalContacts = false;
        // The additionalContacts flag is shared across frames, so the first frame with a non-leg
        // contact and every frame after it add 100 to the penalty instead of 1; 10 frames with the
        // first such contact in frame 5 give 5 + 5*100 = 505.
        for (int f = 0; f < nFrames; f++) {
            ResultFrame frame = frames [f];
            com = centerOfMass (frame);
            supportPoints = GetSupportPoints (frames [f], rig, ref additionalContacts);
            if (comPath != null) {
                comPath.Add (com);
            }
            float comDistanceFromSupportPolygon = ProjectedCOMDistance2ToSupportPolygon (com, ref supportPoints);
            float punishmentValue = 1.0f;
            if (additionalContacts) {
                punishmentValue *= 100.0f;//note, order counts 
            }
            if (comDistanceFromSupportPolygon < minCOMdistanceFromSupportPolygon)
                minCOMdistanceFromSupportPolygon = comDistanceFromSupportPolygon;
            if (comDistanceFromSupportPolygon > maxCOMdistanceFromSupportPolygon)
                maxCOMdistanceFromSupportPolygon = comDistanceFromSupportPolygon;
            sumCOMdistanceFromSupportPolygon += comDistanceFromSupportPolygon;
            additionalContactPunishment += punishmentValue;
        }
        // Output 0 is the smallest distance over all frames times the penalty sum; a best distance
        // of 0.01 with ten clean frames gives 0.01 * 10 = 0.1.
        errorDisplay = outputVariables [0] = minCOMdistanceFromSupportPolygon*additionalContactPunishment;
        outputVariables [1] = pelvisHeightVariance (frames.Take(nFrames));
        outputVariables [2] = comVariance (frames.Take (nFrames));
        computeDefaultGaussianFitness ();

        if (visualize) {
            paths.Add (comPath);
            // Runs that had any contact outside the leg support bones are drawn in red.
            pathColors.Add (additionalContacts ? Color.red : visualizationColor);
        }
    }

    public override void updateTargets(Rig rig){
        targets [0] = 0f;
        targets [1] = 0f;
        targets [2] = 0f;//--> COM variance

        // The spreads are 0.1 for the distance output and 0.05 for each variance output.
        targetStdevs [0] = 0.1f;
        targetStdevs [1] = 0.05f;
        targetStdevs [2] = 0.05f;
    }

    void OnDrawGizmosSelected()
    {
        if (supportPoints != null) {
            Gizmos.color = Color.magenta;
            foreach (var pnt in supportPoints) {
                Gizmos.DrawCube (pnt, Vector3.one * 0.1f);
            }
        }
        Gizmos.color = Color.yellow;
        Gizmos.DrawCube (com, Vector3.one * 0.25f);
    }

    void OnRenderObject()
    {
        if (!visualize || paths.Count == 0)
            return;

        // Only the camera named SimulationCamera draws the paths, and each batch is cleared
        // afterwards so it is drawn once.
        if (UnityEngine.Camera.current.name != "SimulationCamera")
            return;

        GraphUtils.setLineMaterialPass (0, visualizationZTest);
        GL.Begin (GL.LINES);
        for (int i = 0; i < paths.Count; ++i) {
            GL.Color (pathColors[i]);
            var path = paths [i];
            for (int j = 0; j < path.Count - 1; ++j) {
                GL.Vertex (path [j]);
                GL.Vertex (path [j + 1]);
            }
        }
        GL.End ();
        paths.Clear ();
        pathColors.Clear ();
    }
}
