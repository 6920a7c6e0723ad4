using System.Collections.Generic;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// The finished pose <see cref="CyviroPoser.ApplyPose"/> hands to <see cref="CyviroFigure.Draw"/>:
/// positional, in the order the poser builds it (torso, legs, neck and head, eyes, heart, arms).
/// </summary>
public sealed record Pose(
    double Sh, double Ty, double Sxb, double Sy, double Rot, double ShineDx,
    IReadOnlyList<LegPose> Legs,
    double Cx0, double Cy0, double JointX, double JointY, double HeadX, double KnobY, double HeadY, double Tilt,
    IReadOnlyList<double[]> Stalks,
    EyePose EyeL, EyePose EyeR,
    double Cheeks, double Gear,
    double Heart, double HeartScale, double GlowScale, double GlowA, double HfA, double HOpen,
    double Sw, double Glass, bool BacksOn, double RimA, double ShineA, double SlotA,
    ArmPose ArmR, ArmPose ArmL,
    double HeadTop);

/// <summary>
/// One leg: hip, knee (quad control), ankle where the shin ends, the sole point the foot is drawn
/// at, its turn, and the foot's width bulge and height squash.
/// </summary>
public sealed record LegPose(double HipX, double HipY, double KneeX, double KneeY, double FootX, double FootY,
    double TarX, double TarY, double Rot, double Bulge, double FSq);

/// <summary>
/// What the poser reads: time, gaze, blink, feelings, heart, body and limb targets. A fresh input
/// stands upright (Feet 1) with the neck at rest, the heart at scale 1 and both feet 8 either side
/// of the body line.
/// </summary>
public sealed class PoseInput
{
    public double T;
    public double Gx, Gy;
    public double Blink, BlinkLow, BlinkBrow, BlinkSq;
    public double Sleep, Happy, Worry, Sad, Focus, Aha, Calm, Squint, Cheeks, Laugh, Surprise, Shy, Proud, Curious, Zoom;
    public double Heart, HeartScale = 1, HGlow, HfA, HOpen;
    public double Turn, ArmR, ArmL, ExtR, ExtL, GripR, GripL, ElbowR, ElbowL, WristR, WristL;
    public double Feet = 1, Neck = 0.45, Lift, Tilt, Hide, Shift, Lean, Bob, Hop, Crouch, Breath, LagX, LagY;
    public double[] FeetX = { 24, 40 }, FeetUp = { 0, 0 }, FeetRot = { 0, 0 };
    public double Wink, WinkL, Flirt, FlirtB, LookLX, LookLY, LookRX, LookRY;
    public double Gear, Ping;
}
