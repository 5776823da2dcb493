using System;
using System.Windows.Ink;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// Stroke collection driven by per-pointer StrokeData messages keyed by UID, so several touches
    /// can draw or erase at the same time. In Draw mode each Down or Move point goes into that
    /// UID's BezierStroke, and the smoothed points are appended as a new Stroke. Up appends a final
    /// segment and forgets the UID. In Erase mode each UID gets an incremental point-erase hit
    /// tester, and its hits replace or remove strokes in this collection.
    /// </summary>
    public class StrokeCollectionEx : StrokeCollection
    {
        /// <summary>
        /// Drawing in progress per UID. An entry lives from the first Down or Move until Up.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, BezierStroke> multiTouchPoints = new System.Collections.Generic.Dictionary<string, BezierStroke>();
        /// <summary>
        /// Erasers in progress per UID, with the same lifetime as the drawing entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, IncrementalStrokeHitTester> multiTouchErasers = new System.Collections.Generic.Dictionary<string, IncrementalStrokeHitTester>();

        public event EventHandler<StrokeDataEventArgs> OnStrokeDataDrawn;

        /// <summary>
        /// True while the UID has an unfinished draw or erase.
        /// </summary>
        public bool HasDataPoint(string uid)
        {
            return multiTouchPoints.ContainsKey(uid) || multiTouchErasers.ContainsKey(uid);
        }

        public void DrawStrokeData(StrokeData data, System.Windows.Size renderSize)
        {
            try
            {
                data.Resize(renderSize);
                if (data.Mode == StrokeMode.Draw)
                {
                    if (data.State == StrokeState.Move || data.State == StrokeState.Down)
                    {
                        // A Move without a prior Down also starts a stroke, because both states
                        // create the entry.
                        if (!multiTouchPoints.TryGetValue(data.UID, out var stroke))
                        {
                            stroke = new BezierStroke();
                            multiTouchPoints.AddOrUpdate(data.UID, stroke);
                        }
                        var point = new StylusPoint(data.Point.X, data.Point.Y, data.PressureFactor);
                        stroke.AddItem(point);
                        // Each incoming point adds a separate Stroke built from the current Bezier
                        // output, so one drawn line becomes many Stroke objects. A null result
                        // adds nothing.
                        var publishedpoints = stroke.GetBezierPointCollection();
                        AddPointsToCollections(data.UID, publishedpoints, data.DrawingAttributes);
                    }
                    else if (data.State == StrokeState.Up)
                    {
                        if (multiTouchPoints.TryRemove(data.UID, out var stroke))
                        {
                            var finalpoints = stroke.GetLastBezierPointCollection();
                            AddPointsToCollections(data.UID, new StylusPointCollection { finalpoints }, data.DrawingAttributes);
                        }
                    }
                }
                else if (data.Mode == StrokeMode.Erase)
                {
                    if (data.State == StrokeState.Down || data.State == StrokeState.Move)
                    {
                        if (!multiTouchErasers.TryGetValue(data.UID, out var hitTester))
                        {
                            // The eraser shape is sized from the first message's
                            // DrawingAttributes. Later messages for the same UID reuse the same
                            // hit tester.
                            hitTester = GetIncrementalStrokeHitTester(new EllipseStylusShape(data.DrawingAttributes.Width, data.DrawingAttributes.Height));
                            hitTester.StrokeHit += OnStrokeHit;
                            multiTouchErasers.AddOrUpdate(data.UID, hitTester);
                        }
                        hitTester.AddPoint(data.Point);
                    }
                    else if (data.State == StrokeState.Up)
                    {
                        // Unhooks before EndHitTesting, so the finished tester stops calling
                        // OnStrokeHit.
                        if (multiTouchErasers.TryRemove(data.UID, out var hitTester))
                        {
                            hitTester.StrokeHit -= OnStrokeHit;
                            hitTester.EndHitTesting();
                        }
                    }
                }
                // Raised after each message, including mode or state combinations that match no
                // branch. It is skipped if an earlier step throws, because the empty catch
                // swallows the exception.
                OnStrokeDataDrawn?.Invoke(this, new StrokeDataEventArgs(data));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps the points in a single Stroke with the given attributes. Null points are ignored.
        /// </summary>
        private void AddPointsToCollections(string uid, StylusPointCollection points, DrawingAttributes drawingAttributes)
        {
            if (points != null)
            {
                var stroke = new Stroke(points, drawingAttributes);
                this.Add(stroke);
            }
        }

        /// <summary>
        /// Point erase: GetPointEraseResults gives the pieces of the hit stroke that remain. Those
        /// pieces replace the hit stroke, or the stroke is removed entirely when nothing remains.
        /// Any exception is ignored.
        /// </summary>
        private void OnStrokeHit(object sender, StrokeHitEventArgs e)
        {
            var replacementStrokes = e.GetPointEraseResults();
            var erasedStrokes = new StrokeCollection();
            erasedStrokes.Add(e.HitStroke);
            try
            {
                if (replacementStrokes.Count > 0)
                    this.Replace(erasedStrokes, replacementStrokes);
                else
                    this.Remove(erasedStrokes);
            }
            catch { }
        }

        public StrokeCollectionEx Clone()
        {
            // Fills a new StrokeCollectionEx with the base copy through the collection
            // initializer. The active draw and erase dictionaries and OnStrokeDataDrawn handlers
            // are not carried over.
            return new StrokeCollectionEx { base.Clone() };
        }
    }
}
