namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>手臂 IK 结果：角度（deg）、肘与伸展。</summary>
public sealed record ArmIk(double Deg, double Elbow, double Ext);
