/*
 * Serializable data containers for device states, commands sent to devices, snapshots of all
 * device states and detonation results; they hold only fields, with no behavior.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoomGoesTheDynamite;

[System.Serializable]
public sealed class DeviceState
{
    public int objectId;
    public byte kind;
    public bool deployed;
    public bool armed;
    public bool activationStarted;
    public bool countdownStarted;
    public float armAt;
    public float voiceEndsAt;
    public Vector3 position;
    /// <summary>
    /// A newly constructed state starts with a timer of 5 and a normal pointing up unless these are
    /// set.
    /// </summary>
    public int timer = 5;
    public Vector3 normal = Vector3.up;
}

[System.Serializable]
public sealed class DeviceCommand
{
    public int sequence;
    public int objectId;
    public int timer;
    public int kind;
    public string action;
    public Vector3 position;
    public Vector3 normal;
}

[System.Serializable]
public sealed class DeviceSnapshot
{
    /// <summary>
    /// Starts empty, so a newly constructed snapshot has a non-null list.
    /// </summary>
    public List<DeviceState> devices = new();
}

[System.Serializable]
public sealed class DetonationEvent
{
    public byte kind;
    public Vector3 position;
    public string sound;
    public float radius;
}
