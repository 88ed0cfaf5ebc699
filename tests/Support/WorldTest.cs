using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test plays in a fresh world, with the plug-in loaded by the stand-in loader and
/// the settings at their defaults, through the example host's player actions.</summary>
public abstract class WorldTest
{
    private readonly StringWriter output = new StringWriter();
    protected readonly Host Host;

    protected WorldTest()
    {
        Host = new Host(output);
        Host.Start();
    }

    /// <summary>Runs player actions and returns what they printed.</summary>
    protected string Play(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines) Host.Run(line);
        return output.ToString();
    }

    protected static T At<T>(Vector3 spot, string prefab) where T : Component
        => World.Place(prefab, spot).GetComponentInChildren<T>(true);

    protected static GameObject Place(string prefab, float x, float z) => World.Place(prefab, new Vector3(x, 0f, z));

    protected static Inventory Pack => World.Player.GetInventory();

    protected static string LastMessage => World.Player.Messages.LastOrDefault() ?? "";

    /// <summary>Hands the last message sent to peer 2 back to this peer as if peer 2 sent it.</summary>
    protected static void Relay(string method)
    {
        ZRoutedRpc.Message sent = ZRoutedRpc.instance.Outbox.Last();
        Assert.Equal((2L, method), (sent.Target, sent.Method));
        sent.Parameters.SetPos(0);
        ZRoutedRpc.instance.DeliverFrom(2, method, sent.Parameters.ReadPackage());
    }

    protected static void Set(string setting, object value) => Host.Settings.Find(setting).BoxedValue = value;
}
