// Plain stand-in for the Unity engine (assembly UnityEngine.CoreModule): the scene objects and
// components that the plug-in uses, kept in memory. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Object
    {
        /// <summary>Every object that is not destroyed, in creation order.</summary>
        private static readonly List<Object> live = new List<Object>();
        private string objectName; private bool destroyed;
        public Object() { live.Add(this); }
        public virtual string name { get { return objectName; } set { objectName = value; } }
        // As in Unity, a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }
        public static bool operator ==(Object a, Object b) { if (!a || !b) return !a && !b; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>Objects of the type whose game object is active in the hierarchy; disabled components count.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) { return live.Where(o => type.IsInstanceOfType(o) && o.InScene).ToArray(); }
        /// <summary>Destroys at once: a game object takes its components and children with it.</summary>
        public static void Destroy(Object value) { if (value) value.Release(); }
        internal virtual bool InScene { get { return true; } }
        internal virtual void Release() { destroyed = true; live.Remove(this); }
    }
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform { get; private set; }
        public bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        internal override bool InScene { get { return activeInHierarchy; } }
        public void SetActive(bool value) { active = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            // As in Unity, Awake runs as the component is added.
            component.Call("Awake"); return component;
        }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c)); }
        /// <summary>Calls the named method, of any visibility, on each component that has it.</summary>
        public void SendMessage(string methodName) { foreach (Component component in components.ToArray()) component.Call(methodName); }
        internal void Remove(Component component) { components.Remove(component); }
        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component component in components.ToArray()) component.Release();
            base.Release();
        }
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal override bool InScene { get { return gameObject.activeInHierarchy; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : Component { return (T)GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type type)
        {
            for (Transform current = transform; current; current = current.parent) { Component found = current.gameObject.GetComponent(type); if (found) return found; }
            return null;
        }
        internal void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
        internal override void Release() { if (this is MonoBehaviour) Call("OnDestroy"); gameObject.Remove(this); base.Release(); }
    }
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent
        {
            get { return parentTransform; }
            set { if (parentTransform) parentTransform.children.Remove(this); parentTransform = value; if (value) value.children.Add(this); }
        }
        /// <summary>World position; for a screen-space overlay canvas world units are screen pixels.</summary>
        public Vector3 position { get; set; }
    }
    public sealed class RectTransform : Transform
    {
        public Rect rect { get; set; }
        /// <summary>Bottom left, top left, top right, bottom right, as in Unity.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            float left = position.x + rect.x, bottom = position.y + rect.y, right = left + rect.width, top = bottom + rect.height;
            corners[0] = new Vector3(left, bottom, position.z); corners[1] = new Vector3(left, top, position.z);
            corners[2] = new Vector3(right, top, position.z); corners[3] = new Vector3(right, bottom, position.z);
        }
    }
    public sealed class Canvas : Behaviour
    {
        public int targetDisplay { get; set; }
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>The canvas nearest the root among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get { Canvas root = this; for (Transform current = transform.parent; current; current = current.parent) { Canvas found = current.GetComponent<Canvas>(); if (found) root = found; } return root; }
        }
    }
    public sealed class Camera : Behaviour { }
    public sealed class CanvasRenderer : Component
    {
        private float alpha = 1f;
        public bool cull { get; set; }
        public void SetAlpha(float value) { alpha = value; }
        /// <summary>The stand-in has no canvas groups, so only this renderer's own alpha counts.</summary>
        public float GetInheritedAlpha() { return alpha; }
    }
}
