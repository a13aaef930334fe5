using UnityEngine;

namespace RennoVex
{
	public static class GraphUtils
	{
		private static Material lineMaterial;
		private static Material lineMaterialNoZTest;

		/// <summary>Makes the plain coloured line material current for GL drawing, with or without depth testing.</summary>
		public static void setLineMaterialPass(int pass = 0, bool zTest = true)
		{
			if (lineMaterial == null)
			{
				lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
				lineMaterialNoZTest = new Material(Shader.Find("Hidden/Internal-Colored"));
				lineMaterialNoZTest.SetInt("_ZTest", 8);
			}
			(zTest ? lineMaterial : lineMaterialNoZTest).SetPass(pass);
		}
	}
}
