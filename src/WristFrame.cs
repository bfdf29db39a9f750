/*
 * Holds the state of a single tick: tracking transforms, poses for the watch, aim and hands, and
 * the controller buttons and scroll, along with which hands are involved.
 */
using System;
using UnityEngine;

namespace WristUiF;

[Flags]
internal enum FrameHands
{
    None,
    Left = 1 << 0,
    Right = 1 << 1,
    Both = Left | Right
}

// One tick's tracking and controller state.
internal struct WristFrame
{
    internal Transform TrackingSpace, Head, LeftPlayerHand, RightPlayerHand;
    internal int WatchDeviceId;
    internal Pose Watch, Aim, LeftHand, RightHand;
    internal bool LeftGrip, LeftGrab, RightGrab, RightHandTracked, WatchTracked, AimTracked;
    internal bool Y, A, Trigger, Grip, RightChanged;
    internal Vector2 Scroll;
}
