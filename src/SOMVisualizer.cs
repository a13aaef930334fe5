//visualize a SOM used for interactive evolution
using UnityEngine;
using System;

public class SOMVisualizer : MonoBehaviour {

	Texture2D somViewTexture;
	Texture2D somSamplesTexture;

	ReferenceMotionOptimizer motionOptimizer;
	LearnedGuesses learnedGuesses;

	int somViewX = 10;
	int somViewY = 50;
	int somViewScale = 5;

	// Use this for initialization
	public void Start () {

		motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
		motionOptimizer.initialize();
		learnedGuesses = GetComponent<LearnedGuesses>();
	}

	public void OnGUI(){

		//draw stuff with GUI
		if( learnedGuesses.somSampling() ){
			
			//if SOM not drawn, draw it from SOM data
			if( somViewTexture == null || learnedGuesses.somLearnInteractive ){

				// In interactive learning the map changes every GUI frame, so it is stepped and
				// the texture rebuilt each time instead of once.
				if( learnedGuesses.somLearnInteractive ) learnedGuesses.somInteractiveStep();
				
				// The U-matrix has one cell fewer than the map in each direction, so the texture
				// is (cols-1) x (rows-1); a 10x8 map gives a 9x7 texture.
				if( somViewTexture != null ) Destroy( somViewTexture );
				somViewTexture = new Texture2D( learnedGuesses.somCols - 1, learnedGuesses.somRows - 1, TextureFormat.RGB24, false );
				for( int i = 0; i != learnedGuesses.somRows - 1; ++i ){
					for( int j = 0; j != learnedGuesses.somCols - 1; ++j ){
						
						float uVal = learnedGuesses.somUMatrix(i,j);
						
						// A U-matrix value of 0 draws pure green and 1 pure red, blending in
						// between.
						somViewTexture.SetPixel( j, i, uVal*Color.red + (1.0f-uVal)*Color.green );
					}
				}
				somViewTexture.Apply();
			}
			
			//make another texture of equal size for samples
			int factor = 4;
			if( somSamplesTexture == null ){
				// The sample overlay is four times finer than the map so nearby samples stay
				// distinguishable; it is stretched over the same rectangle when drawn.
				somSamplesTexture = new Texture2D( factor*learnedGuesses.somCols - 1, factor*learnedGuesses.somRows - 1, TextureFormat.RGBA32, false );
			}
			// Cleared to fully transparent every frame so only the current samples show over the
			// map.
			for( int i = 0; i != factor*learnedGuesses.somRows - 1; ++i ){
				for( int j = 0; j != factor*learnedGuesses.somCols - 1; ++j ){
					somSamplesTexture.SetPixel( j, i, new Color(0.0f,0.0f,0.0f, 0.0f ) );
				}
			}
			
			//draw 'em samples
			float[] somXY = motionOptimizer.getSamplesSomSpace();
			// somXY holds row,col pairs, so the step is 2 and the bound, two values a sample, is
			// capped by the array length.
			for( int j=0; j < Math.Min(2*motionOptimizer.nSamples, somXY.Length); j+=2 ){
				somSamplesTexture.SetPixel( (int)(factor*somXY[j+1]), (int)(factor*somXY[j]), Color.black );
			}

			//draw a sample giving the best fitness also
			if( motionOptimizer.bestSOMFitnessIndexDisplay > 0 ){
				// Draws a plus of arm length 5 around the best sample; index 0 is treated as no
				// best sample.
				float row = factor*somXY[2*motionOptimizer.bestSOMFitnessIndexDisplay];
				float col = factor*somXY[2*motionOptimizer.bestSOMFitnessIndexDisplay+1];
				int nRowsCols = 5;
				for( int k=0; k!=nRowsCols; k++ ){
					somSamplesTexture.SetPixel( (int)col, (int)(row-k), Color.black );
					somSamplesTexture.SetPixel( (int)col, (int)(row+k), Color.black );
					somSamplesTexture.SetPixel( (int)(col-k), (int)row, Color.black );
					somSamplesTexture.SetPixel( (int)(col+k), (int)row, Color.black );
				}
			}

			somSamplesTexture.Apply();
			
			//display SOM with samples, or just SOM
			Rect somRect =  new Rect( somViewX,somViewY, somViewScale*(learnedGuesses.somCols - 1), somViewScale*(learnedGuesses.somRows - 1) );
			GUI.DrawTexture( somRect, somViewTexture, ScaleMode.StretchToFill, false, 1.0f );
			// Samples are hidden while the map is still learning interactively.
			if( !learnedGuesses.somLearnInteractive ) GUI.DrawTexture( somRect, somSamplesTexture, ScaleMode.StretchToFill, true, 1.0f );	
		}
	}

	//tells where the mouse is on the SOM view
	public bool pickedRowCol(ref float row, ref float col){

		col = (Input.mousePosition.x - somViewX)/somViewScale;
		// Screen y grows upward but GUI y grows downward, so it is flipped before subtracting the
		// view offset; integer division snaps the row to a whole cell.
		row = ((int)(Screen.height - Input.mousePosition.y) - somViewY)/somViewScale;

		// Valid only inside the U-matrix area, which is one cell short of the map in each
		// direction.
		return row >= 0 && col >= 0 && row < learnedGuesses.somRows-1 && col < learnedGuesses.somCols-1;

	}
}
