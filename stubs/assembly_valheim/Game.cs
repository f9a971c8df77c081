// Stand-in for the game's own assembly: the player, networking (peers, routed RPCs, packages),
// the environment manager and the input manager.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    public string m_name;

    public string GetPlayerName()
    {
        return m_name;
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly long uid;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public ZNet(long uid)
    {
        this.uid = uid;
    }

    public long GetUID()
    {
        return uid;
    }

    public List<ZNetPeer> GetPeers()
    {
        return peers;
    }
}

/// <summary>
/// Routes named calls between connected clients. A package argument travels as bytes, and each
/// receiver reads a fresh package on its next frame.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long uid;
    public readonly List<ZRoutedRpc> peers = new List<ZRoutedRpc>();
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly Queue<Action> inbox = new Queue<Action>();

    public ZRoutedRpc(long uid)
    {
        this.uid = uid;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        handlers[name] = (sender, package) => f(sender, (T)(object)package);
    }

    /// <summary>
    /// Target 0 reaches every client, the sender included.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        List<ZRoutedRpc> clients = new List<ZRoutedRpc>(peers);
        clients.Add(this);
        foreach (ZRoutedRpc client in clients)
        {
            if (targetPeerID != 0 && targetPeerID != client.uid)
                continue;
            client.inbox.Enqueue(() =>
            {
                Action<long, ZPackage> handler;
                if (client.handlers.TryGetValue(methodName, out handler))
                    handler(uid, new ZPackage(data));
            });
        }
    }

    /// <summary>
    /// Runs the calls queued for this client.
    /// </summary>
    public void Deliver()
    {
        while (inbox.Count > 0)
            inbox.Dequeue()();
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray()
    {
        return stream.ToArray();
    }

    public void Write(string data)
    {
        writer.Write(data);
    }

    public void Write(float data)
    {
        writer.Write(data);
    }

    public void Write(int data)
    {
        writer.Write(data);
    }

    public void Write(byte[] data)
    {
        writer.Write(data.Length);
        writer.Write(data);
    }

    public string ReadString()
    {
        return reader.ReadString();
    }

    public float ReadSingle()
    {
        return reader.ReadSingle();
    }

    public int ReadInt()
    {
        return reader.ReadInt32();
    }

    /// <summary>
    /// Throws when the package holds fewer bytes than the array's length says.
    /// </summary>
    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        byte[] data = reader.ReadBytes(length);
        if (data.Length != length)
            throw new EndOfStreamException();
        return data;
    }
}

public sealed class EnvSetup
{
    public string m_name;
}

public sealed class EnvMan
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup();

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }
}

public sealed class ZInput
{
    public static ZInput instance;
    /// <summary>
    /// The key each named button is bound to.
    /// </summary>
    public readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>();

    public void ChangeButton(string name, KeyCode key)
    {
        buttons[name] = key;
    }
}
