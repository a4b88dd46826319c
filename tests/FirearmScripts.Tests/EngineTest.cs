using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so tests run one at a time, each from a reset engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Base of every test: resets the stand-ins and captures what is logged.</summary>
public abstract class EngineTest : IDisposable
{
    protected const float Frame = 1f / 90f;
    private readonly TextWriter _stdout = Console.Out;
    protected readonly StringWriter Log = new StringWriter();

    protected EngineTest()
    {
        Engine.Reset();
        Time.fixedDeltaTime = Frame;
        Console.SetOut(Log);
    }

    public void Dispose()
    {
        Console.SetOut(_stdout);
    }

    /// <summary>A root object built inactive, so its components wake only once it is activated, as a prefab's do.</summary>
    protected static GameObject Root(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    protected static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    protected static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Engine.Step(Frame);
    }
}
