/*
 * Tests the main-menu script: its first-frame setup, the escape key's rating-then-exit window
 * flow, scene loading and store links, the volume toggle and the touch sound each button plays.
 * The constructor builds the menu's scene, gives the menu its windows, button, sprites and clip,
 * and runs one frame, so Start has already run when each test begins. SceneFixture resets the
 * static input, URL, quit, audio and volume state after each test.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class GameStartTests : SceneFixture {
    const string StorePage = "https://play.google.com/store/apps/details?id=com.evrebex.fox.sim.jungle.fantasy";
    readonly GameStart menu;
    readonly GameObject ad;

    // The main menu scene: a main camera, the menu with its windows, volume button, sprites and
    // touch sound, and the ad object; then the first frame.
    public GameStartTests() {
        GameObject _camera = Make("Main Camera");
        _camera.tag = "MainCamera";
        _camera.AddComponent<Camera>();
        _camera.transform.position = new Vector3(0, 1, -10);
        ad = Make("SampleAd");
        ad.AddComponent<SampleAd>();

        menu = Make("Menu").AddComponent<GameStart>();
        menu.RateWind = Make("RateWindow");
        menu.ExitWind = Make("ExitWindow");
        menu.VolumeButton = Make("VolumeButton");
        menu.VolumeButton.AddComponent<Image>();
        menu.VolumeOn = new Sprite();
        menu.VolumeOff = new Sprite();
        menu.Sound_Touch = new AudioClip();
        // Time scale starts at 0 so the first test can see Start restore it to 1.
        Time.timeScale = 0;

        MonoBehaviour.RunFrame();
    }

    [Fact]
    public void Start_ResetsTimeHidesBothWindowsAndFindsTheAd() {
        Assert.Equal(1, Time.timeScale);
        Assert.False(menu.RateWind.activeSelf);
        Assert.False(menu.ExitWind.activeSelf);
        Assert.Same(ad.GetComponent<SampleAd>(), menu.AdsObj);
    }

    [Fact]
    public void ExitFlow_EscapeOpensTheRatingWindowWhichGivesWayToTheExitWindow() {
        // A key added to keysHeld stays down on every frame until it is cleared.
        Input.keysHeld.Add(KeyCode.Escape);
        MonoBehaviour.RunFrame();
        Assert.True(menu.RateWind.activeSelf);
        Assert.False(menu.ExitWind.activeSelf);

        menu.RateLater();
        Assert.False(menu.RateWind.activeSelf);
        Assert.True(menu.ExitWind.activeSelf);

        menu.ExitLater();
        Assert.False(menu.ExitWind.activeSelf);

        MonoBehaviour.RunFrame();
        // After opening the store page, RateNow swaps the rating window for the exit window the
        // same way RateLater does.
        menu.RateNow();
        Assert.Equal(StorePage, Application.lastOpenedURL);
        Assert.False(menu.RateWind.activeSelf);
        Assert.True(menu.ExitWind.activeSelf);
        Assert.False(Application.quitRequested);

        // Only ExitNow requests quitting; every earlier step left the request false.
        menu.ExitNow();
        Assert.True(Application.quitRequested);
    }

    [Fact]
    public void EscapeHeld_OpensTheRatingWindowOnlyInItsFirstFrame() {
        Input.keysHeld.Add(KeyCode.Escape);
        MonoBehaviour.RunFrame();
        menu.RateLater();

        // With the key still held, this frame neither reopens the rating window nor hides the exit
        // window.
        MonoBehaviour.RunFrame();

        Assert.False(menu.RateWind.activeSelf);
        Assert.True(menu.ExitWind.activeSelf);
        Assert.Equal(2, AudioSource.playedClips.Count);

        // Releasing the key for one frame makes the next press a fresh one, which reopens the
        // rating window.
        Input.keysHeld.Clear();
        MonoBehaviour.RunFrame();
        Input.keysHeld.Add(KeyCode.Escape);
        MonoBehaviour.RunFrame();
        Assert.True(menu.RateWind.activeSelf);
    }

    [Fact]
    public void PlayRateAndMore_LoadTheGameAndOpenTheStorePages() {
        menu.PlayLevel();
        Assert.Equal("InApp", SceneManager.GetActiveScene().name);

        menu.Rate();
        Assert.Equal(StorePage, Application.lastOpenedURL);

        menu.More();
        Assert.Equal("https://play.google.com/store/apps/dev?id=YOUR_DEVELOPER_ID", Application.lastOpenedURL);
    }

    [Fact]
    public void VolumeButton_TogglesTheGlobalVolumeAndTheSprite() {
        menu.Volume_Button();
        // The first press mutes the whole listener and shows the off sprite, and the second
        // restores volume 1 and the on sprite; SceneFixture resets volume to 1 after each test, so
        // each test starts unmuted.
        Assert.Equal(0, AudioListener.volume);
        Assert.Same(menu.VolumeOff, menu.VolumeButton.GetComponent<Image>().sprite);

        menu.Volume_Button();
        Assert.Equal(1, AudioListener.volume);
        Assert.Same(menu.VolumeOn, menu.VolumeButton.GetComponent<Image>().sprite);
    }

    [Fact]
    public void EveryButton_PlaysTheTouchSoundAtTheMainCamera() {
        menu.PlayLevel();
        menu.Rate();
        menu.More();
        menu.Exit();
        menu.RateLater();
        menu.RateNow();
        menu.ExitLater();
        menu.ExitNow();
        menu.Volume_Button();
        menu.PlaySound();

        // Ten button calls give ten clips: each plays the touch clip once, at the main camera's
        // position set in the constructor.
        Assert.Equal(10, AudioSource.playedClips.Count);
        Assert.All(AudioSource.playedClips, c => Assert.Same(menu.Sound_Touch, c));
        Assert.Equal(new Vector3(0, 1, -10).ToString(), AudioSource.lastPlayedPosition.ToString());
    }
}
