/*
 * Tests the loading script's first frames: which scene it loads from saved preferences, the
 * default level it saves, and the splash requests it makes on each frame.
 */
using StartApp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LoadingTests : SceneFixture {
    // The loading scene's first frame, after the given preferences were saved.
    void LoadWith(params string[] saved) {
        // Arguments come as key and value pairs; an odd count throws on the missing value.
        for(int i = 0; i < saved.Length; i += 2)
            PlayerPrefs.SetString(saved[i], saved[i + 1]);
        Make("Loading").AddComponent<Loading>();
        MonoBehaviour.RunFrame();
    }

    [Fact]
    public void FirstFrame_SavesLevelOneLoadsTheMainSceneAndAsksForTheSplash() {
        LoadWith();

        Assert.Equal(1, PlayerPrefs.GetInt("Level"));
        Assert.Equal("MainScene", SceneManager.GetActiveScene().name);
        Assert.Equal(1, StartAppWrapper.splashRequests);

        MonoBehaviour.RunFrame();
        // A second frame adds a second splash request.
        Assert.Equal(2, StartAppWrapper.splashRequests);
    }

    /// <summary>
    /// Stunt mode loads the fox scene and Free mode the saved scene name, while a saved scene name
    /// with no game mode still ends in the main scene.
    /// </summary>
    [Theory]
    [InlineData("FoxScene", "GameMode", "Stunt", "SceneName", "MainScene2")]
    [InlineData("MainScene2", "GameMode", "Free", "SceneName", "MainScene2")]
    [InlineData("MainScene", "SceneName", "Other")]
    public void Start_ChoosesTheSceneFromGameModeThenSceneName(string expected, params string[] saved) {
        LoadWith(saved);

        Assert.Equal(expected, SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void Start_KeepsASavedLevel() {
        // The level is saved before the script's first frame, so Start must not overwrite it.
        PlayerPrefs.SetInt("Level", 4);

        LoadWith();

        Assert.Equal(4, PlayerPrefs.GetInt("Level"));
    }
}
