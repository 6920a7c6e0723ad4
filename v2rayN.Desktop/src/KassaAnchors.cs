/*
 * Positions, in control coordinates, where the confetti is launched: the left and right ends and
 * height of the slot line, plus one point per seat.
 */
using Avalonia;

namespace v2rayN.Desktop.Views
{
    internal sealed record KassaAnchors(double SlotLeft, double SlotRight, double SlotY, Point[] Seats);
}
