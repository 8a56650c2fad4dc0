// Stand-in for Unity's Input System (com.unity.inputsystem): the device list, queued state
// events and the per-frame update. A desktop player starts with a keyboard and a mouse; other
// devices come through AddDevice. InputSystem.Update is the frame's input step: it runs at the
// start of each frame of the player loop, before the scripts' Update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> s_devices = new List<InputDevice>();
        private static readonly List<Action> s_queue = new List<Action>();
        private static bool s_defaults;

        public static InputSettings settings { get; set; } = new InputSettings();

        internal static void EnsureDefaults()
        {
            if (s_defaults) return;
            s_defaults = true;
            PlayerLoopHost.EarlyUpdate += Update;
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
        }

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            TDevice device = new TDevice();
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            EnsureDefaults();
            if (device.added) return;
            device.added = true;
            device.name = device.GetType().Name;
            s_devices.Add(device);
            device.MakeCurrent();
        }

        // Queues the device's new state; it applies at the next Update, as in Unity.
        public static void QueueStateEvent<TState>(InputDevice device, TState state)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            s_queue.Add(() =>
            {
                if (!device.enabled) return;
                if (device is Keyboard kb && state is KeyboardState ks) kb.Apply(ks);
                else if (device is Mouse mouse && state is MouseState ms) mouse.Apply(ms);
                else if (device is Touchscreen touch && state is TouchState ts) touch.Apply(ts);
            });
        }

        // The frame's input step: this frame's edges are measured from the values held now,
        // then the queued events apply.
        public static void Update()
        {
            EnsureDefaults();
            for (int i = 0; i < s_devices.Count; i++)
            {
                s_devices[i].BeginFrame();
                s_devices[i].ResetDeltas();
            }
            Action[] queued = s_queue.ToArray();
            s_queue.Clear();
            for (int i = 0; i < queued.Length; i++) queued[i]();
        }
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior
        {
            UniformAcrossAllPlatforms,
            KeepPlatformSpecificInputRange,
        }

        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; } = ScrollDeltaBehavior.UniformAcrossAllPlatforms;
    }
}
