/*
 * Records 2D path commands as a list of opcodes plus one flat list of numbers, then replays them
 * into an Avalonia StreamGeometry. PathPool hands out PathRec objects that are reused from frame
 * to frame: Begin rewinds the pool, and Take returns the next recorder already cleared, creating
 * one only when the pool runs out. Stop pairs a gradient offset with a colour.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed class PathRec
{
    private enum Op : byte
    {
        Move,
        Line,
        Cubic,
        Quad,
        Arc,
        Close,
        Oval,
    }

    private readonly List<Op> _ops = [];
    private readonly List<double> _n = [];
    public bool IsEmpty => _ops.Count == 0;

    public void Reset()
    {
        _ops.Clear();
        _n.Clear();
    }

    public void MoveTo(double x, double y) => Add(Op.Move, x, y);

    public void LineTo(double x, double y) => Add(Op.Line, x, y);

    public void CubicTo(double x1, double y1, double x2, double y2, double x, double y) => Add(Op.Cubic, x1, y1, x2, y2, x, y);

    public void QuadTo(double x1, double y1, double x, double y) => Add(Op.Quad, x1, y1, x, y);

    /// <summary>
    /// The one radius is used for both axes. The arc takes the small sweep, clockwise.
    /// </summary>
    public void ArcCwTo(double x, double y, double r) => Add(Op.Arc, x, y, r);

    public void Close() => _ops.Add(Op.Close);

    public void AddOval(double l, double t, double r, double b) => Add(Op.Oval, l, t, r, b);

    private void Add(Op op, params double[] v)
    {
        _ops.Add(op);
        _n.AddRange(v);
    }

    public Geometry ToGeometry()
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // open tracks whether a figure is in progress. A Line, Cubic, Quad or Arc with no
            // figure open begins one at its own first point. For example, a first LineTo(5,5)
            // begins at (5,5) and draws a zero-length line.
            var open = false;
            var i = 0;
            foreach (var op in _ops)
            {
                switch (op)
                {
                    case Op.Move:
                        if (open)
                        {
                            c.EndFigure(false);
                        }

                        // Every figure is begun as filled. A Move ends any figure in progress
                        // without closing it.
                        c.BeginFigure(new Point(_n[i], _n[i + 1]), true);
                        open = true;
                        i += 2;
                        break;
                    case Op.Line:
                        EnsureOpen(c, ref open, _n[i], _n[i + 1]);
                        c.LineTo(new Point(_n[i], _n[i + 1]));
                        i += 2;
                        break;
                    case Op.Cubic:
                        EnsureOpen(c, ref open, _n[i], _n[i + 1]);
                        checked
                        {
                            c.CubicBezierTo(new Point(_n[i], _n[i + 1]), new Point(_n[i + 2], _n[i + 3]), new Point(_n[i + 4], _n[i + 5]));
                        }

                        i += 6;
                        break;
                    case Op.Quad:
                        EnsureOpen(c, ref open, _n[i], _n[i + 1]);
                        checked
                        {
                            c.QuadraticBezierTo(new Point(_n[i], _n[i + 1]), new Point(_n[i + 2], _n[i + 3]));
                        }

                        i += 4;
                        break;
                    case Op.Arc:
                        EnsureOpen(c, ref open, _n[i], _n[i + 1]);
                        checked
                        {
                            c.ArcTo(new Point(_n[i], _n[i + 1]), new Size(_n[i + 2], _n[i + 2]), 0, false, SweepDirection.Clockwise);
                        }

                        i += 3;
                        break;
                    case Op.Close:
                        if (open)
                        {
                            c.EndFigure(true);
                            open = false;
                        }

                        break;
                    // An Oval ends any open figure unclosed and is drawn as its own closed figure,
                    // so the next drawing op starts a fresh figure.
                    case Op.Oval:
                        if (open)
                        {
                            c.EndFigure(false);
                            open = false;
                        }

                        checked
                        {
                            AddOvalFigure(c, _n[i], _n[i + 1], _n[i + 2], _n[i + 3]);
                        }

                        i += 4;
                        break;
                }
            }

            // The last figure, if still open, is left unclosed.
            if (open)
            {
                c.EndFigure(false);
            }
        }

        return g;
    }

    private static void EnsureOpen(StreamGeometryContext c, ref bool open, double x, double y)
    {
        if (!open)
        {
            c.BeginFigure(new Point(x, y), true);
            open = true;
        }
    }

    private static void AddOvalFigure(StreamGeometryContext c, double l, double t, double r, double b)
    {
        var cx = (l + r) / 2;
        var cy = (t + b) / 2;
        // Radii are floored at 0.0001. For example, l = 0, t = 0, r = 10, b = 4 gives centre (5,2)
        // with rx = 5 and ry = 2. The ellipse is drawn as two clockwise half-arcs from its right
        // point to its left point and back.
        var rx = Math.Max(0.0001, (r - l) / 2);
        var ry = Math.Max(0.0001, (b - t) / 2);
        c.BeginFigure(new Point(cx + rx, cy), true);
        c.ArcTo(new Point(cx - rx, cy), new Size(rx, ry), 0, false, SweepDirection.Clockwise);
        c.ArcTo(new Point(cx + rx, cy), new Size(rx, ry), 0, false, SweepDirection.Clockwise);
        c.EndFigure(true);
    }
}

public sealed class PathPool
{
    private readonly List<PathRec> _paths = [];
    private int _used;
    /// <summary>
    /// Begin clears nothing. Recorders handed out before are given out again, and Take resets each
    /// one, so a PathRec must not be kept across a Begin.
    /// </summary>
    public void Begin() => _used = 0;

    public PathRec Take()
    {
        // The pool grows by one recorder only when every existing one has been taken since the
        // last Begin.
        if (_used == _paths.Count)
        {
            _paths.Add(new PathRec());
        }

        var p = _paths[_used];
        _used = checked(_used + 1);
        p.Reset();
        return p;
    }
}

/// <summary>A gradient stop: an offset from the start of the gradient and a colour.</summary>
public readonly record struct Stop(double Offset, Color Color);
