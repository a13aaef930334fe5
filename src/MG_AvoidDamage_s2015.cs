	using UnityEngine;
	
	/// <summary>
	/// Tries to avoid getting hurt by the obstacles in the terrain.
	///
	/// Will fail when the contact speed threshold is breached.
	/// </summary>
	public class MG_AvoidDamage_s2015 : MotionGoal2
	{
		// tunable param
	    public float headVelThresh;
		private MG_AvoidDamage_s2015.BoneDamageDef[] def;

		private MG_AvoidDamage_s2015()
		{
			// A contact can be short, so the cost is checked at every step instead of being
			// interpolated.
			mustUpdateForEveryStep = true;//we do not try to interpolate costs. we instead check costs for every step.
		}
		private static float errf(float val) { return val*val;}
		private static float errv(ref Vector3 val) { return val.sqrMagnitude;}
		
		/**
			Sets up the bones that can take damage.
		 */
		public override void Init (RennoVex.Rig rig)
		{
			// Thresholds are compared with contact speeds, so the neck uses headVelThresh as given
			// while 4 and 16 are raw speeds.
			def = new BoneDamageDef[]{
		    // The neck will receive damage if it contacts faster than headVelThresh
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.BodyId, headVelThresh),
		    
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.LeftUpperArm].rb.BodyId, 4.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.RightUpperArm].rb.BodyId, 4.0f),
		    
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.BodyId, 16.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.Chest].rb.BodyId, 16.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.RightUpperLeg].rb.BodyId, 16.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.LeftUpperLeg].rb.BodyId, 16.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.RightLowerLeg].rb.BodyId, 16.0f),
		    new BoneDamageDef(rig.mecanimBoneToBoneData[HumanBodyBones.LeftLowerLeg].rb.BodyId, 16.0f)
			};
  		}
		
		public override  double computeFrameSquaredCost (RennoVex.Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug = false)
	    {
			double sum = 0;
			varianceLevel = 0.0f;
			for (int i = 0; i < def.Length; i++)
			{
				float contactSpeed = UnityOde.odeGetMaxContactSpeed(def[i].bodyId);
				if (contactSpeed >= def[i].velThreshold)
				{
					// The penalty grows with the full contact speed, not only the excess over the
					// threshold; e.g. 5 m/s adds 500.
					float penalty = contactSpeed * 100;
					
					// A zero threshold penalizes any contact at all with a large fixed extra cost.
					if (def[i].velThreshold == 0.0f) penalty += 10000.0f;
					
					sum += penalty;
					// Any damage forces the highest variance level for the optimizer.
					varianceLevel = 1000.0f;
					if (outputDebug) UnityEngine.Debug.LogWarning("Took damage, cost = "+penalty+", speed = "+contactSpeed);
				}
			}
			return sum;
		}
		
		
		//--- definition of a bone and its velocity threshold 
   		public class BoneDamageDef
		{
		    public int bodyId;
		    public float velThreshold;
		    
		    public BoneDamageDef(int _bodyId, float _velThreshold)
		    {
		        bodyId = _bodyId;
		        velThreshold = _velThreshold;
		    }
		}
	}
