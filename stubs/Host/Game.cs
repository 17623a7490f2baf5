// Stand-in for the game's own classes (global namespace): network package and routed RPC, world,
// characters and players, chat and HUD. Plain stand-ins that let the plug-in run; not the game.
// Methods that Harmony patches are never inlined, so a patch is never skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>A package of real bytes; reading past the end throws.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new MemoryStream()) { }

    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        _stream = stream;
        _writer = new BinaryWriter(stream);
        _reader = new BinaryReader(stream);
    }

    public void Write(string data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(int data) => _writer.Write(data);
    public string ReadString() => _reader.ReadString();
    public long ReadLong() => _reader.ReadInt64();
    public int ReadInt() => _reader.ReadInt32();
    public byte[] GetArray() => _stream.ToArray();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>This peer's id; the stand-in reaches no other peer.</summary>
    public readonly long m_id = 1L;
    private readonly Dictionary<string, Action<long, ZPackage>> _functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) => _functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    /// <summary>Target 0 is everybody, this peer included: its handler gets a copy of the package.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == 0L || targetPeerID == m_id) && _functions.TryGetValue(methodName, out Action<long, ZPackage> f))
            f(m_id, new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Host: what kind of peer this is.</summary>
    public bool m_isServer, m_isDedicated;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        ZRoutedRpc.instance = null;
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class HitData
{
    /// <summary>Host: the damage and who dealt it.</summary>
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    /// <summary>Host: the health; changing it here goes around SetHealth.</summary>
    public float m_health = 100f;
    protected bool m_dead;

    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_health = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => SetHealth(GetHealth() - hit.m_damage);

    /// <summary>A character at or below 0 that is not yet dead dies once.</summary>
    private void Update()
    {
        if (m_dead || GetHealth() > 0f) return;
        m_dead = true;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { }
}

public class Player : Character
{
    /// <summary>Host: the player of this client.</summary>
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>Host: name and id.</summary>
    public string m_name = "";
    public long m_playerID;

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_name;
    public string GetHoverName() => m_name;
    public long GetPlayerID() => m_playerID;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { }

    /// <summary>Back alive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) => m_dead = false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public TMP_InputField m_input;
    /// <summary>Host: the lines shown.</summary>
    public readonly List<string> m_lines = new List<string>();

    private void Awake()
    {
        instance = this;
        m_input = gameObject.AddComponent<TMP_InputField>();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Sends the input's text as a chat line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText() => AddString(m_input.text);

    public void AddString(string text) => m_lines.Add(text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Host: whether the game shows its HUD.</summary>
    public bool m_visible = true;

    public bool IsVisible() => m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}
