/*
 * Checks the pure helpers that the extraction builds on: picket text for stations in both
 * directions, splitting station ranges on multiples of a step plus extra marks, layer names from
 * corridor codes, and ear-clipping of outlines. Each test feeds fixed input and compares it with
 * hand-worked output, so none of them needs a drawing or the host.
 */
using System.Globalization;
using CorridorSolids.Core;
using Xunit;

namespace CorridorSolids.Tests;

public class CoreTests
{
    /// <summary>
    /// A station is written as whole hundreds, a plus, then the remaining metres to two decimals.
    /// 1299.999 rounds to 1300.00 before the split, which gives picket 13 and 00.00 rather than
    /// 12+100.00. A negative station puts the sign before the picket, even when the picket is zero.
    /// </summary>
    [Theory]
    [InlineData(1234.567, "ПК 12+34.57")]
    [InlineData(-1234.567, "ПК -12+34.57")]
    [InlineData(1299.999, "ПК 13+00.00")]   // rounding carries into the picket
    [InlineData(-50, "ПК -0+50.00")]        // sign kept with a zero picket
    [InlineData(0, "ПК 0+00.00")]
    public void Format_WritesPicketAndMetres(double station, string text)
        => Assert.Equal(text, Stations.Format(station));

    /// <summary>
    /// Parsing accepts a comma or a point as the decimal mark, an optional picket prefix in either
    /// script and case, a trailing metre unit, and a bare metre count. "-0+50" reads as −50, so the
    /// sign applies to the whole station and not only to the picket.
    /// </summary>
    [Theory]
    [InlineData("ПК 12+34,56", 1234.56)]
    [InlineData("pk12+34.56m", 1234.56)]
    [InlineData("-0+50", -50)]
    [InlineData("ПК -12+34", -1234)]
    [InlineData("ПК 0+99.99", 99.99)]
    [InlineData("108", 108)]
    [InlineData("2,5м", 2.5)]
    public void Parse_ReadsPicketOrMetres(string text, double station)
        => Assert.Equal(station, Stations.Parse(text)!.Value, 6);

    /// <summary>
    /// Metres after the plus must stay below 100 and carry no sign, and blank or non-numeric text
    /// gives null rather than zero.
    /// </summary>
    [Theory]
    [InlineData("12+100")]
    [InlineData("12+100.5")]
    [InlineData("12+-5")]
    [InlineData("x+1")]
    [InlineData("abc")]
    [InlineData("  ")]
    public void Parse_RejectsBadText(string text) => Assert.Null(Stations.Parse(text));

    [Fact]
    public void ParseList_KeepsPrefixedTokenAndBadOnesInOrder()
    {
        // Tokens split on semicolons, spaces, tabs and line breaks, but a picket prefix followed
        // by a space stays joined to the next token. "zz" is not a prefix, so it is reported as
        // bad on its own and "1,5" still parses.
        var ok = Stations.ParseList("ПК 12+34; zz 1,5\tx+1\n108;;12+100 pk 0+50", out var bad);
        Assert.Equal(new[] { 1234, 1.5, 108, 50 }, ok);
        Assert.Equal(new[] { "zz", "x+1", "12+100" }, bad);
    }

    /// <summary>
    /// Invariant culture keeps decimal points in the expected text whatever the machine's locale.
    /// </summary>
    static string Pieces(IEnumerable<Segment> s)
        => string.Join(" ", s.Select(p => $"{p.Start.ToString(CultureInfo.InvariantCulture)}-{p.End.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// In the first case the cuts fall at the multiples 120 and 140 and at the mark 130. The second
    /// 130, the marks equal to either end, and 200 outside the range add nothing. A mark at
    /// 120.00001 merges with the cut at 120 instead of leaving a sliver. A start and end given
    /// backwards are swapped, and a zero-length range gives no pieces.
    /// </summary>
    [Theory]
    [InlineData(105, 160, 20, new double[] { 130, 130, 105, 160, 200 }, "105-120 120-130 130-140 140-160")]
    [InlineData(100, 150, 20, new double[] { 120.00001 }, "100-120 120-140 140-150")]
    [InlineData(140, 100, 20, new double[0], "100-120 120-140")]
    [InlineData(50, 50, 20, new double[] { 50 }, "")]
    public void Split_CutsOnMultiplesAndMarksWithoutSlivers(double start, double end, double step, double[] extra, string pieces)
        => Assert.Equal(pieces, Pieces(Segmenter.Split(start, end, step, extra)));

    [Fact]
    public void SplitRegions_DropsGapPiecesAndNamesRegionsByInputPosition()
    {
        // The first region is given backwards, 100 to 70, and regions one and two overlap between
        // 10 and 25.
        var regions = new[] { new StationRange(100, 70), new StationRange(0, 25), new StationRange(10, 30) };
        var r = Segmenter.SplitRegions(regions, 20);

        // The piece 40–60 holds no region and is dropped. 60–80 keeps its bounds on step multiples
        // although only 70–80 of it lies in region 0, which shows in its parts.
        Assert.Equal("0-20 20-40 60-80 80-100", Pieces(r.Select(x => x.Segment)));
        string Slices(int i) => string.Join(" ", r[i].Parts.Select(s => $"{s.Region}:{s.From}-{s.To}"));
        Assert.Equal("1:0-20 2:10-20", Slices(0));
        Assert.Equal("1:20-25 2:20-30", Slices(1));
        Assert.Equal("0:70-80", Slices(2));
        Assert.Equal("0:80-100", Slices(3));
        Assert.Empty(Segmenter.SplitRegions(new StationRange[0], 20));
    }

    [Theory]
    [InlineData(" Слой:1 ", "Слой_1")]
    [InlineData("a<b>c/d\\e\"f;g?h*i|j,k=l`m\tn", "a_b_c_d_e_f_g_h_i_j_k_l_m_n")]
    [InlineData("   ", "Без_кода")]
    [InlineData(null, "Без_кода")]
    public void Layers_ForCode_ReplacesBadCharacters(string code, string layer)
        => Assert.Equal(layer, Layers.ForCode(code));

    [Fact]
    public void Layers_ForCode_CutsAt255()
        => Assert.Equal(new string('x', 255), Layers.ForCode(new string('x', 300)));

    [Theory]
    [InlineData(new double[] { 0, 0, 10, 0, 10, 10, 6, 10, 6, 4, 4, 4, 4, 10, 0, 10 })]
    [InlineData(new double[] { 0, 0, 4, 2, 8, 0, 6, 4, 8, 8, 4, 6, 0, 8, 2, 4 })]
    public void EarClip_CoversConcaveOutlineWithPositiveTriangles(double[] xy)
    {
        // Pairs of numbers become outline points. Both outlines run counterclockwise and are
        // concave: the first is a U with a notch, the second a four-pointed star.
        var p = Enumerable.Range(0, xy.Length / 2).Select(i => (xy[2 * i], xy[2 * i + 1])).ToList();
        var tris = Triangulation.EarClip(p);

        // A simple outline of n points needs exactly n−2 triangles. Each triangle must keep the
        // outline's counterclockwise turn, and together they must add up to the outline's area to
        // nine places.
        Assert.Equal(p.Count - 2, tris.Count);
        var areas = tris.Select(t => Triangulation.Area(new[] { p[t.A], p[t.B], p[t.C] })).ToList();
        Assert.All(areas, a => Assert.True(a > 0));
        Assert.Equal(Triangulation.Area(p), areas.Sum(), 9);
    }
}
