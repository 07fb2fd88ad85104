/*
 * Shows a StartApp splash, then on start seeds the saved level and loads a scene chosen from the
 * saved game mode and scene name.
 */
using StartApp;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Loading : MonoBehaviour
{
	private void OnGUI()
	{
        StartAppWrapper.showSplash();
    }

    // Use this for initialization
    private void Start()
	{
		// A missing key reads as 0, so the first run stores level 1.
		if (PlayerPrefs.GetInt("Level") == 0)
		{
			PlayerPrefs.SetInt("Level", 1);
		}
		int level = PlayerPrefs.GetInt("Level");
		if (PlayerPrefs.GetString("GameMode") == "Stunt")
		{
			SceneManager.LoadScene("FoxScene");
            
        }
        else
		{
			string sceneName = PlayerPrefs.GetString("SceneName");
			print("Scene Name: " + sceneName);
			// Any other saved name, including a missing one, falls back to MainScene.
			if (sceneName == "MainScene2")
			{
				SceneManager.LoadScene("MainScene2");
			}
			else
			{
				SceneManager.LoadScene("MainScene");
			}

            
        }
    }
}
