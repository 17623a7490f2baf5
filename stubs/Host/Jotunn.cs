// Stand-in for Jotunn, the mod library: console commands, the custom GUI, the config file watcher
// and image loading. Written from this project's callers; not Jotunn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Entities;
using TMPro;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>The registered commands by name; a command added again under its name replaces the old one.</summary>
        public Dictionary<string, ConsoleCommand> Commands { get; } = new Dictionary<string, ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command) => Commands[command.Name] = command;

        /// <summary>Host: a line typed in the game's console; the first word picks the command, the rest are its args.</summary>
        public bool RunConsoleLine(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Commands.TryGetValue(words[0], out ConsoleCommand command)) return false;
            command.Run(words[1..]);
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static event Action OnCustomGUIAvailable;

        public TMP_FontAsset TMP_AveriaSansLibre { get; } = new TMP_FontAsset { name = "AveriaSansLibre" };

        /// <summary>Host: a scene load replaces the custom GUI with a new one and announces it.</summary>
        public static void CreateCustomGUI()
        {
            UnityEngine.Object.Destroy(CustomGUIFront);
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            OnCustomGUIAvailable?.Invoke();
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>Reloads the config file when its write time changes, as seen on the frame loop.</summary>
    public class ConfigFileWatcher
    {
        private readonly ConfigFile _config;
        private DateTime _lastWrite;

        public event Action OnConfigFileReloaded;

        public ConfigFileWatcher(ConfigFile config, long reloadDelay)
        {
            _config = config;
            _lastWrite = File.GetLastWriteTimeUtc(config.ConfigFilePath);
            new GameObject("ConfigFileWatcher").AddComponent<Poller>().Watcher = this;
        }

        private void Poll()
        {
            DateTime written = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
            if (written == _lastWrite) return;
            _lastWrite = written;
            _config.Reload();
            OnConfigFileReloaded?.Invoke();
        }

        private class Poller : MonoBehaviour
        {
            public ConfigFileWatcher Watcher;

            private void Update() => Watcher.Poll();
        }
    }

    public static class AssetUtils
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>A texture sized from the PNG header; null for bytes that are not a PNG.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return null;
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
        }
    }
}
