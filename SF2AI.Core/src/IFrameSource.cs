/*
 * Supplies the latest frame as a Texture2D plus an update event.
 */
using System;
using UnityEngine;

namespace SF2AI.Core
{
    public interface IFrameSource
    {
        Texture2D Frame { get; }
        event Action FrameUpdated;
    }
}
