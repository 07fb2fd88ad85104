// Stand-in for the Unity engine's object model (UnityEngine is not served by any registry and is
// not rebuilt here): objects, game objects, components, transforms and behaviours, with one frame
// call that does the engine's part of calling Start, Update and OnGUI.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public enum HideFlags {
        None,
        HideAndDontSave
    }

    public class Object {
        bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Destroying a GameObject destroys its components and its children too; null is ignored.
        public static void DestroyImmediate(Object obj) {
            if(obj == null)
                return;
            obj.destroyed = true;
            if(obj is GameObject _go) {
                GameObject.live.Remove(_go);
                foreach(Component _c in _go.components)
                    _c.destroyed = true;
                foreach(Transform _child in _go.transform.children.ToArray())
                    DestroyImmediate(_child.gameObject);
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }

        // A copy named as the engine names it; each type copies the data it holds itself.
        public static T Instantiate<T>(T original) where T : Object {
            // Unlike Unity, which clones a game object together with new components and children,
            // this stub copies fields only, plus whatever CopyOwnData adds. A copied GameObject
            // therefore shares the original's component list and transform. It is also not added
            // to the live list that FindObjectOfType and RunFrame scan.
            T _copy = (T)original.MemberwiseClone();
            _copy.name = original.name + "(Clone)";
            _copy.CopyOwnData();
            return _copy;
        }

        protected virtual void CopyOwnData() { }

        // The first component of the type on a live, active game object.
        public static Object FindObjectOfType(Type type) {
            foreach(GameObject _go in GameObject.live) {
                if(_go.activeInHierarchy == false)
                    continue;
                foreach(Component _c in _go.components) {
                    if(type.IsInstanceOfType(_c))
                        return _c;
                }
            }
            return null;
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) {
            bool _aNull = ReferenceEquals(a, null) || a.destroyed;
            bool _bNull = ReferenceEquals(b, null) || b.destroyed;
            if(_aNull || _bNull)
                return _aNull && _bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
    }

    public class GameObject : Object {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string tag { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }

        public bool activeInHierarchy {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public GameObject(string name) {
            this.name = name;
            tag = "Untagged";
            activeSelf = true;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Unlike Unity, adding a MonoBehaviour here calls neither Awake nor OnEnable; its first
        /// call is Start, from the next RunFrame while it is active.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() {
            T _c = new T();
            _c.gameObject = this;
            components.Add(_c);
            return _c;
        }

        public T GetComponent<T>() {
            foreach(Component _c in components) {
                if(_c is T)
                    return (T)(object)_c;
            }
            return default(T);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        // This object's components first, then each child's, depth-first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            List<T> _found = new List<T>();
            Collect(transform, includeInactive, _found);
            return _found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found) {
            if(includeInactive || t.gameObject.activeInHierarchy) {
                foreach(Component _c in t.gameObject.components) {
                    if(_c is T)
                        found.Add((T)(object)_c);
                }
            }
            foreach(Transform _child in t.children)
                Collect(_child, includeInactive, found);
        }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPosition = Vector3.zero;
        Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        // The parent is set keeping this transform's world position and rotation.
        public void SetParent(Transform p) {
            // Unlike Unity, which also changes localScale to keep the world scale, only position
            // and rotation are kept here; localScale stays as it was.
            Vector3 _pos = position;
            Quaternion _rot = rotation;
            if(parent != null)
                parent.children.Remove(this);
            parent = p;
            if(p != null)
                p.children.Add(this);
            position = _pos;
            rotation = _rot;
        }

        public Vector3 position {
            get { return parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set {
                if(parent == null) {
                    localPosition = value;
                    return;
                }
                Vector3 _local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                Vector3 _scale = parent.lossyScale;
                localPosition = new Vector3(_local.x / _scale.x, _local.y / _scale.y, _local.z / _scale.z);
            }
        }

        public Quaternion rotation {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        Vector3 lossyScale {
            get {
                Vector3 _p = parent == null ? Vector3.one : parent.lossyScale;
                return new Vector3(_p.x * localScale.x, _p.y * localScale.y, _p.z * localScale.z);
            }
        }

        public Matrix4x4 localToWorldMatrix {
            get {
                Matrix4x4 _local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? _local : parent.localToWorldMatrix * _local;
            }
        }
    }

    public class Behaviour : Component {
    }

    public class MonoBehaviour : Behaviour {
        bool started;

        public static void print(object message) { Debug.Log(message); }

        // The engine's part of one frame: Start once for each active behaviour not yet started,
        // then Update for each, then OnGUI for each.
        public static void RunFrame() {
            // Unlike Unity, Awake, OnEnable, LateUpdate and OnDisable are never called here, and
            // OnGUI runs once per frame instead of once per GUI event.
            List<MonoBehaviour> _active = new List<MonoBehaviour>();
            foreach(GameObject _go in GameObject.live.ToArray()) {
                if(_go.activeInHierarchy == false)
                    continue;
                foreach(Component _c in _go.components) {
                    if(_c is MonoBehaviour)
                        _active.Add((MonoBehaviour)_c);
                }
            }

            foreach(MonoBehaviour _b in _active) {
                if(_b.started == false) {
                    _b.started = true;
                    _b.Call("Start");
                }
            }
            foreach(MonoBehaviour _b in _active)
                _b.Call("Update");
            foreach(MonoBehaviour _b in _active)
                _b.Call("OnGUI");
            Input.keysHeldLastFrame.Clear();
            Input.keysHeldLastFrame.UnionWith(Input.keysHeld);
        }

        void Call(string method) {
            MethodInfo _m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if(_m != null)
                _m.Invoke(this, null);
        }
    }
}
