namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>A drawable scene part: its kind plus per-frame placement, grid/back/head flags and offsets.</summary>
public sealed record Part(
    string Kind,
    double X = 0,
    double Y = 0,
    double S = 0,
    double R = 0,
    double O = 0,
    bool Grid = false,
    bool Back = false,
    bool Head = false,
    double Dx = 0,
    double Dy = 0
);
