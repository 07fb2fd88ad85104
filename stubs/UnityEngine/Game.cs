// Stand-in for the Unity engine's game services (UnityEngine is not served by any registry and is
// not rebuilt here). There are no scenes, store pages or sound device: loading a scene records its
// name, OpenURL and Quit record the request, and a played clip is recorded.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class Application {
        public static string lastOpenedURL;
        public static bool quitRequested;

        public static bool isPlaying { get { return true; } }

        public static void LoadLevel(string name) { SceneManagement.SceneManager.LoadScene(name); }

        public static void OpenURL(string url) {
            lastOpenedURL = url;
            Debug.Log("OpenURL: " + url);
        }

        public static void Quit() { quitRequested = true; }
    }

    public static class PlayerPrefs {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key) { return values.TryGetValue(key, out object _v) && _v is int ? (int)_v : 0; }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static string GetString(string key) { return values.TryGetValue(key, out object _v) && _v is string ? (string)_v : ""; }
        public static void SetString(string key, string value) { values[key] = value; }
        public static void DeleteAll() { values.Clear(); }
    }

    public enum KeyCode {
        Escape
    }

    public static class Input {
        // The keys held down during the coming frames.
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        // The keys held during the last frame; the frame call keeps it.
        internal static readonly HashSet<KeyCode> keysHeldLastFrame = new HashSet<KeyCode>();

        // True only in the first frame that the key is held.
        public static bool GetKeyDown(KeyCode key) { return keysHeld.Contains(key) && keysHeldLastFrame.Contains(key) == false; }
    }

    public static class Time {
        public static float timeScale = 1.0f;
    }

    public static class AudioListener {
        public static float volume = 1.0f;
    }

    public class AudioClip : Object {
    }

    public class AudioSource : Behaviour {
        public static readonly List<AudioClip> playedClips = new List<AudioClip>();
        public static Vector3 lastPlayedPosition;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) {
            playedClips.Add(clip);
            lastPlayedPosition = position;
        }
    }

    public class Camera : Behaviour {
        // The camera on an active object tagged MainCamera.
        public static Camera main {
            get {
                foreach(GameObject _go in GameObject.live) {
                    if(_go.tag == "MainCamera" && _go.activeInHierarchy && _go.GetComponent<Camera>() != null)
                        return _go.GetComponent<Camera>();
                }
                return null;
            }
        }
    }

    public class Sprite : Object {
    }
}

namespace UnityEngine.UI {
    public class Image : Behaviour {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name { get; internal set; }
    }

    public static class SceneManager {
        static string activeScene = "";

        public static void LoadScene(string sceneName) {
            activeScene = sceneName;
            Debug.Log("LoadScene: " + sceneName);
        }

        public static Scene GetActiveScene() { return new Scene { name = activeScene }; }
    }
}
