// Stands in for the engine's moving and animated parts: Rigidbody, Cloth, Animator, ParticleSystem, CanvasGroup, and the Profiler.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Rigidbody : Component
    {
        Vector3 v, av;
        bool asleep;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get => v; set { v = value; asleep = false; } }
        public Vector3 angularVelocity { get => av; set { av = value; asleep = false; } }
        public bool IsSleeping() => asleep;
        public void Sleep() { asleep = true; v = av = Vector3.zero; }
        public void WakeUp() => asleep = false;
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        /// <summary>
        /// Pairs are kept in the order given, so after ignoring (a, b) the pair (b, a) still
        /// reports as colliding here. Unity's layer collision setting is the same both ways round.
        /// </summary>
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b)); }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains((a, b));
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Keeps the time it has been stepped by; the game's animation itself is not modelled.</summary>
    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public float stepped { get; private set; }
        public void Update(float deltaTime) => stepped += deltaTime;
    }

    public class ParticleSystem : Component
    {
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
            public float rateOverTimeMultiplier { get => ps.rate; set => ps.rate = value; }
        }
        float rate = 10f;
        bool emitting = true;
        public bool isPlaying { get; private set; } = true;
        public EmissionModule emission => new EmissionModule { ps = this };
        public void Play() => isPlaying = true;
        /// <summary>
        /// The stop behaviour is ignored here, while Unity also clears live particles when
        /// StopEmittingAndClear is given.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior how)
        {
            foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isPlaying = false;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>The managed heap as this process's reserved memory.</summary>
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace System
{
    /// <summary>Stands in for the Mono runtime's AppDomain.DefineDynamicAssembly, which .NET Standard lacks.</summary>
    public static class AppDomainDynamicAssembly
    {
        public static Reflection.Emit.AssemblyBuilder DefineDynamicAssembly(this AppDomain d, Reflection.AssemblyName name, Reflection.Emit.AssemblyBuilderAccess access)
            => Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(name, access);
    }
}
