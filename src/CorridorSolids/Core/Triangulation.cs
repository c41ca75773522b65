/*
 * Splits a simple polygon into triangles by repeatedly cutting off ears and returns index triples
 * into the input list. Sign gives twice the signed area of a triangle and decides both convexity
 * and containment, while Area applies the shoelace formula to the whole ring. When no ear can be
 * found, a collinear vertex is removed instead, so the loop keeps making progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CorridorSolids.Core
{
    /// <summary>
    /// Триангуляция простого многоугольника методом отсечения ушей.
    /// </summary>
    public static class Triangulation
    {
        static double Dist((double X, double Y) a, (double X, double Y) b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>Знаковая площадь (положительна для положительной ориентации).</summary>
        public static double Area(IList<(double X, double Y)> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        internal static double Sign(
            (double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
            => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>
        /// Points on the edges count as inside. The test expects a, b and c in counter-clockwise
        /// order, which holds where EarClip calls it, since those corners have already passed the
        /// left-turn test.
        /// </summary>
        internal static bool Inside((double X, double Y) q,
            (double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        {
            double d1 = Sign(a, b, q), d2 = Sign(b, c, q), d3 = Sign(c, a, q);
            return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
        }

        /// <summary>Индексы треугольников в положительной ориентации.</summary>
        public static List<(int A, int B, int C)> EarClip(IList<(double X, double Y)> p)
        {
            var tris = new List<(int, int, int)>();
            var idx = Enumerable.Range(0, p.Count).ToList();
            // Caps the number of outer passes so that a polygon which never resolves cannot loop
            // forever.
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100_000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i - 1 + idx.Count) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    var a = p[ia]; var b = p[ib]; var c = p[ic];
                    double s = Sign(a, b, c);
                    if (s <= 1e-12) continue;               // вогнутый/коллинеарный — не ухо

                    bool empty = true;
                    foreach (int k in idx)
                    {
                        if (k == ia || k == ib || k == ic) continue;
                        var q = p[k];
                        // Vertices lying on an ear corner, such as repeated points, are skipped so
                        // they do not block that ear.
                        if (Dist(q, a) < 1e-9 || Dist(q, b) < 1e-9 || Dist(q, c) < 1e-9) continue;
                        if (Inside(q, a, b, c)) { empty = false; break; }
                    }
                    if (!empty) continue;

                    tris.Add((ia, ib, ic));
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut)
                {
                    // Вырождение — схлопываем коллинеарную тройку, чтобы не уйти в цикл.
                    int drop = -1;
                    for (int i = 0; i < idx.Count && drop < 0; i++)
                    {
                        var a = p[idx[(i - 1 + idx.Count) % idx.Count]];
                        var b = p[idx[i]];
                        var c = p[idx[(i + 1) % idx.Count]];
                        if (Math.Abs(Sign(a, b, c)) <= 1e-12) drop = i;
                    }
                    // With no ear and no collinear vertex left, the triangles found so far are
                    // returned as they are.
                    if (drop < 0) break;
                    idx.RemoveAt(drop);
                }
            }
            if (idx.Count == 3)
            {
                var a = p[idx[0]]; var b = p[idx[1]]; var c = p[idx[2]];
                // The last three vertices yield a triangle only if they turn strictly left; a flat
                // remainder adds nothing.
                if (Sign(a, b, c) > 1e-12) tris.Add((idx[0], idx[1], idx[2]));
            }
            return tris;
        }
    }
}
