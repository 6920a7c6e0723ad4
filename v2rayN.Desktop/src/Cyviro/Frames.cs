using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro
{
    /// <summary>Hand landmarks.</summary>
    public sealed record Hands(double RTipX, double RTipY, double RHubX, double RHubY,
                               double LTipX, double LTipY, double LHubX, double LHubY,
                               double VeinX, double VeinY);

    /// <summary>
    /// One keyframe of a clap cycle: pose, scrim, optional fists and an overlay drawer.
    /// The drawer takes the hands and a <see cref="PathPool"/> and returns the
    /// primitives to render for this frame.
    /// </summary>
    public sealed record EdgeFrame(EdgeT T, FxPose Pose, double Scrim, double Puff = 0,
                                   FxFist? FistR = null, FxFist? FistL = null,
                                   Func<Hands, PathPool, List<Prim>>? Draw = null)
    {
        /// <summary>
        /// Returns a fresh empty list when no drawer is set, so callers can always iterate and add
        /// to the result without a null check.
        /// </summary>
        public List<Prim> DrawPrims(Hands h, PathPool pool) => Draw?.Invoke(h, pool) ?? new List<Prim>();
    }
}
