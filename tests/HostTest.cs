// Each test starts from a fresh stand-in game with the plug-in loaded as the start loads it.
using System;
using System.Collections.Generic;
using GaltaRia.World;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaRia.Tests;

public abstract class HostTest : IDisposable
{
    protected readonly FirstPersonController Player;
    protected readonly List<string> Speech = [];

    protected HostTest()
    {
        StandInHost.Reset();
        DemoWorld.SetUpNetwork();
        DemoWorld.LoadPlugins();
        Player = DemoWorld.BuildGameScene();
        SpeechEvents.OnShowSpeechBubble = (_, text, _, _) => Speech.Add(text);
    }

    public void Dispose() => new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);

    protected static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) StandInHost.RunFrame();
    }

    /// <summary>Presses a button for one frame and lets it go.</summary>
    protected static void Tap(ButtonControl button)
    {
        button.Press();
        Frames();
        button.Release();
    }
}
