/*
 * Cuts a station interval into consecutive segments at each multiple of the step and at extra
 * marks, then lays several possibly overlapping station ranges onto that common grid. Split builds
 * a sorted cut list and walks it with a cursor, dropping pieces no longer than MinLength.
 * SplitRegions runs Split over the span from the lowest start to the highest end, then clips each
 * range to each piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CorridorSolids.Core
{
    public struct Segment
    {
        public Segment(double start, double end) { Start = start; End = end; }
        public double Start { get; }
        public double End { get; }
        public double Length => End - Start;

        public override string ToString() => Stations.Range(Start, End);
    }

    /// <summary>
    /// Orders its ends on construction, so Start is never greater than End whichever order they are
    /// passed in.
    /// </summary>
    public struct StationRange
    {
        public StationRange(double start, double end)
        {
            Start = Math.Min(start, end);
            End = Math.Max(start, end);
        }

        public double Start { get; }
        public double End { get; }
    }

    /// <summary>
    /// Разбиение коридора на элементарные отрезки.
    /// Границы кусков лежат на стационаже, кратном шагу, и на дополнительных отметках.
    /// </summary>
    public static class Segmenter
    {
        /// <summary>
        /// Tolerance used throughout: cuts this close to the ends or to each other, and pieces or
        /// overlaps this short, are discarded.
        /// </summary>
        public const double MinLength = 0.0001;

        public static List<Segment> Split(double start, double end, double step,
            IEnumerable<double> extra = null)
        {
            if (step <= 0)
                throw new ArgumentOutOfRangeException(nameof(step), "Шаг обрезки должен быть больше нуля.");
            if (end < start) { var t = start; start = end; end = t; }

            var cuts = new List<double>();
            // First multiple of step strictly past start; the 1e-9 absorbs division error so a
            // start already on a multiple is not itself a cut. Example: start 12, end 47, step 10
            // gives k 2, cuts 20, 30 and 40, and segments 12–20, 20–30, 30–40 and 40–47.
            double k = Math.Floor(start / step + 1e-9) + 1;
            double mark = k * step;
            while (mark < end - MinLength) { cuts.Add(mark); mark = ++k * step; }

            if (extra != null)
                cuts.AddRange(extra.Where(s => s > start + MinLength && s < end - MinLength));

            cuts.Sort();
            var result = new List<Segment>();
            double cursor = start;
            foreach (double cut in cuts)
            {
                // Repeated cuts, such as an extra mark equal to a step multiple, end up here and
                // produce no zero-length segment.
                if (cut - cursor <= MinLength) continue;
                result.Add(new Segment(cursor, cut));
                cursor = cut;
            }
            if (end - cursor > MinLength) result.Add(new Segment(cursor, end));
            return result;
        }

        /// <summary>
        /// Разбить несколько перекрывающихся участков на общую сетку.
        /// Каждый кусок получает индексы участков, которым он принадлежит.
        /// </summary>
        public static List<(Segment Segment, List<(int Region, double From, double To)> Parts)>
            SplitRegions(IList<StationRange> regions, double step, IEnumerable<double> extra = null)
        {
            var result = new List<(Segment, List<(int, double, double)>)>();
            if (regions.Count == 0) return result;

            // Pieces that fall in a gap between ranges get no slices and are left out; region
            // numbers are positions in the input list.
            double from = regions.Min(r => r.Start), to = regions.Max(r => r.End);
            foreach (var piece in Split(from, to, step, extra))
            {
                var slices = new List<(int, double, double)>();
                for (int i = 0; i < regions.Count; i++)
                {
                    double a = Math.Max(piece.Start, regions[i].Start);
                    double b = Math.Min(piece.End, regions[i].End);
                    if (b - a > MinLength) slices.Add((i, a, b));
                }
                if (slices.Count > 0) result.Add((piece, slices));
            }
            return result;
        }
    }
}
