// Stand-in for the ad SDK's sample ad object, which GameStart finds in the scene: an empty
// behaviour, since no member of it is called.
using UnityEngine;

public class SampleAd : MonoBehaviour {
}
