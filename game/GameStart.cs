/*
 * Runs a main-menu screen whose buttons each play a touch sound, then load the "InApp" scene, open
 * store pages, toggle global audio or step through a rate-then-quit dialog. Escape or Exit shows
 * the rate window, and RateLater or RateNow swap it for the exit window. ExitNow quits, and
 * ExitLater only hides the exit window. VolumeTrig tracks AudioListener.volume and picks the
 * button sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameStart : MonoBehaviour {
    public GameObject RateWind;
    public GameObject ExitWind;
    public GameObject VolumeButton;
    public Sprite VolumeOn;
    public Sprite VolumeOff;
    public AudioClip Sound_Touch;
    bool VolumeTrig;
    public SampleAd AdsObj;

    // Use this for initialization
    void Start() {
        AdsObj = FindObjectOfType(typeof(SampleAd)) as SampleAd;
        // Time.timeScale persists across scenes, so it is reset to 1 here in case another scene
        // changed it.
        Time.timeScale = 1.0f;
        // AudioListener.volume outlives the scene, so the button starts from the current volume.
        VolumeTrig = AudioListener.volume > 0;
        VolumeButton.GetComponent<Image>().sprite = VolumeTrig ? VolumeOn : VolumeOff;
        ExitWind.SetActive(false);
        RateWind.SetActive(false);
        int totalScore = PlayerPrefs.GetInt("TotalScore");
    }

    public void PlaySound()
    {
        // Camera.main finds the camera tagged MainCamera and is null without one.
        AudioSource.PlayClipAtPoint(Sound_Touch, Camera.main.transform.position);
    }
    // Update is called once per frame
    void Update() {
        // Only the frame the key goes down runs Exit(); the rating prompt always comes before the
        // quit prompt.
        if (Input.GetKeyDown(KeyCode.Escape)) {
            Exit();
        }
    }
    public void PlayLevel() {
        PlaySound();
        Application.LoadLevel("InApp");
    }
    public void Rate() {

        PlaySound();
        Application.OpenURL("https://play.google.com/store/apps/"+"details?id="+"com.evrebex.fox.sim.jungle.fantasy");
    }
    public void More() {

        PlaySound();
        Application.OpenURL("https://play.google.com/store/apps/dev?id="+"YOUR_DEVELOPER_ID");
    }
    public void Exit() {
        PlaySound();
        // The rate window opens first, and its RateLater or RateNow handler then brings up the
        // exit window.
        RateWind.SetActive(true);
        ExitWind.SetActive(false);
    }
    public void RateLater() {
        PlaySound();
        RateWind.SetActive(false);
        ExitWind.SetActive(true);
    }
    public void RateNow() {
        PlaySound();
        Application.OpenURL("https://play.google.com/store/apps/"+"details?id="+"com.evrebex.fox.sim.jungle.fantasy");
        ExitWind.SetActive(true);
        RateWind.SetActive(false);
    }
    public void ExitNow() {
        PlaySound();
        Application.Quit();
        
    }
    public void ExitLater() {
        PlaySound();
        ExitWind.SetActive(false);
    }
    public void Volume_Button()
    {
        PlaySound();
        // The cached flag flips instead of the current volume being read, so volume becomes
        // exactly 1 or 0. For example, a starting volume of 0.4 counts as on, and one press mutes
        // it.
        VolumeTrig = !VolumeTrig;
        if (VolumeTrig == true)
        {
            AudioListener.volume = 1.0f;
            VolumeButton.GetComponent<Image>().sprite = VolumeOn;
        }
        else
        {
            AudioListener.volume = 0.0f;
            VolumeButton.GetComponent<Image>().sprite = VolumeOff;
        }
    }
}
