/*
 * Takes two characters, two clips and two times, and copies them into a source and a destination
 * transition point. When all four references are set, it runs the animation update at start and on
 * each GUI pass. Awake builds the pair array before Start fills it, and OnDestroy destroys both
 * characters.
 */
using UnityEngine;

public class TransitionGenerator_runtime : MonoBehaviour {

	//animation specifications
	public GameObject	srcCharacter	= null;
	public GameObject	dstCharacter	= null;
	public AnimationClip srcClip		= null;
	public AnimationClip dstClip		= null;
	public float         srcTime		= 0.0f;
	public float         dstTime		= 0.0f;


	//internal character animation representation
	private class TransitionPoint
	{
		public GameObject   gameObject  = null;
		public AnimationClip clip		= null;
		public Animator      anim		= null;

		public float         time       = 0.0f;
	}
	private TransitionPoint src         = new TransitionPoint();
	private TransitionPoint dst         = new TransitionPoint();

	private TransitionPoint[] srcDst    = new TransitionPoint[2];

	private GameObject       sourcePrefab = null;
	private GameObject       simCharacter = null;


	void Start()
	{
		//Check for input
		if (srcCharacter == null)Debug.LogError("No source character model defined!");
		if (dstCharacter == null)Debug.LogError("No destination character model defined!");
		if (srcClip == null)Debug.LogError("No source animation defined!");
		if (dstClip == null)Debug.LogError("No destination animation defined!");

		src.clip = srcClip;
		src.gameObject = srcCharacter;
		// anim stays null if the character has no Animator.
		src.anim = src.gameObject.GetComponent<Animator>();
		dst.gameObject = dstCharacter;
		dst.clip = dstClip;
		dst.anim = dst.gameObject.GetComponent<Animator>();

		src.time = srcTime;
		dst.time = dstTime;

		if (hasSrcDst()) updateAnimations();
	}
	
	void Update()
	{	
		
	}
	void Awake()
	{
		// The array holds the same objects as src and dst, so what Start writes into them later is
		// seen through srcDst too.
		srcDst = new TransitionPoint[2] {src, dst};
	}

	
	void OnDestroy(){
		foreach(TransitionPoint animation in srcDst){
			if(animation != null && animation.gameObject != null){
				// Destroys the scene characters themselves; clearing the field lets a repeated
				// pass skip them.
				DestroyImmediate(animation.gameObject);
				animation.gameObject = null;
			}
		}
	}

	void OnGUI()
	{
		// OnGUI can run several times per frame, so the update may repeat within one frame.
		if (hasSrcDst()) 
		{		
			updateAnimations();
		}		
	}
	
	private bool hasSrcDst()
	{
		// Only the two objects and two clips are checked; the times are not.
		return src.gameObject != null && dst.gameObject != null && src.clip != null && dst.clip != null;
	}
	
	private void updateAnimations()
	{
	}
}
