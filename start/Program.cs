// The start: what Unity's player does when it opens the program's first scene, Bootstrap. That scene holds
// BootstrapManager and its SplashViewModel (on an object with a CanvasGroup); the start creates those real
// objects as the scene would, hands BootstrapManager its serialized splash reference, steps the frame loop and
// reports each scene load that the code asks for. Scenes and prefabs are not written, so a scene that the code
// loads holds nothing, and the start stops there (or after --frames N frames, 600 by default).
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.StartUp;

static class Program
{
    static int Main(string[] args)
    {
        int frames = 600;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--frames") frames = int.Parse(args[i + 1]);

        FrameLoop.EnsureMainThread();
        string loaded = null;
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            Console.WriteLine($"[start] frame {Time.frameCount}: the program loads scene '{scene.name}' ({mode})");
            loaded ??= scene.name;
        };

        // The Bootstrap scene: objects are made inactive, their serialized fields set, then they wake together.
        var splash = new GameObject("Splash");
        splash.SetActive(false);
        splash.AddComponent<CanvasGroup>();
        var splashVM = splash.AddComponent<SplashViewModel>();
        var bootstrap = new GameObject("BootstrapManager");
        bootstrap.SetActive(false);
        var manager = bootstrap.AddComponent<BootstrapManager>();
        typeof(BootstrapManager).GetField("splashVM", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, splashVM);
        bootstrap.SetActive(true);
        splash.SetActive(true);
        Console.WriteLine("[start] scene 'Bootstrap' opened");

        bool done = FrameLoop.RunUntil(() => loaded != null, frames);
        FrameLoop.Quit();
        if (!done)
        {
            Console.Error.WriteLine($"[start] no scene load after {frames} frames");
            return 1;
        }
        return 0;
    }
}
