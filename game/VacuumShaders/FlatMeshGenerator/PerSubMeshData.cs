/*
 * Holds three boolean flags that DisableAll sets to false in one step.
 */
namespace VacuumShaders.FlatMeshGenerator  
{
	class PerSubMeshData  
	{
		public bool tintColor;
		public bool mainTexture;
		public bool secondTexture;
		
		public void DisableAll ()
		{
			tintColor = mainTexture = secondTexture = false;
		}
	}
}
