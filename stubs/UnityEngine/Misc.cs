// Stand-in for the Unity engine's plain data components and assets (Renderer, MeshFilter, Mesh,
// Material, AudioSource, AudioClip, ParticleSystem), the editor's Gizmos (it remembers what was
// drawn), and the attributes the project's files carry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Data components and assets that only hold fields, a Gizmos class that records the spheres
    /// and lines drawn, and attributes with empty bodies.
    /// </summary>
    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip played, in order.</summary>
        public readonly List<AudioClip> PlayedClips = new List<AudioClip>();

        /// <summary>
        /// Only records the clip; no sound is played, unlike Unity.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { PlayedClips.Add(clip); }
    }

    public class ParticleSystem : Component
    {
    }

    public static class Gizmos
    {
        public static Color color;
        /// <summary>Centres of the spheres drawn, and the lines drawn, since the last reset.</summary>
        public static readonly List<Vector3> Spheres = new List<Vector3>();
        public static readonly List<KeyValuePair<Vector3, Vector3>> Lines = new List<KeyValuePair<Vector3, Vector3>>();

        internal static void ResetState()
        {
            Spheres.Clear();
            Lines.Clear();
        }

        public static void DrawSphere(Vector3 center, float radius) { Spheres.Add(center); }
        public static void DrawLine(Vector3 from, Vector3 to) { Lines.Add(new KeyValuePair<Vector3, Vector3>(from, to)); }
        /// <summary>
        /// Draws and records nothing, unlike DrawSphere and DrawLine here.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
}
