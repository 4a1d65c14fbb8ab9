/*
 * Reads LUT text line by line, dropping anything after '#' and splitting on spaces and tabs.
 * Keyword lines record sizes and the input domain, and every other line must be a numeric RGB row.
 * After the scan, domains are checked. A 3D size turns rows directly into a ColorCube with values
 * clamped to 0..1. A 1D size becomes a per-channel interpolating function sampled into a
 * fixed-size cube through ColorCube.Generate. A malformed keyword, a non-numeric or non-finite
 * row, or a size or row-count mismatch makes Parse return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Adobe .cube parser: extra fields on a data row are discarded,
/// DOMAIN_MIN/MAX and LUT_1D_INPUT_RANGE must be increasing per channel,
/// 3D size outside 2..65 or rows ≠ N³ rejected, 1D size M below 2
/// or above 65 536 or rows ≠ M rejected, 1D tables expanded to a 33³ 3D cube.
/// </summary>
public static class CubeFileParser
{
    public const int MaxSize3D = 65;
    public const int ExpandedSize1D = 33;

    public static ColorCube? Parse(string text)
    {
        int? size3d = null;
        int? size1d = null;
        // The domain defaults to 0..1 per channel, and a later domain or input-range line replaces
        // an earlier one.
        double[] domainMin = { 0, 0, 0 };
        double[] domainMax = { 1, 1, 1 };
        var rows = new List<double[]>();
        var inv = CultureInfo.InvariantCulture;

        // Splitting on both CR and LF with empty entries removed handles either line ending.
        foreach (var rawLine in text.Split(new[] { '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine;
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Keywords match case-insensitively, and a repeated size keyword overwrites the
            // previous value.
            switch (parts[0].ToUpperInvariant())
            {
                case "TITLE":
                    break;
                case "LUT_3D_SIZE":
                    if (parts.Length < 2 || !int.TryParse(parts[1],
                        NumberStyles.Integer, inv, out int s3)) return null;
                    size3d = s3;
                    break;
                case "LUT_1D_SIZE":
                    if (parts.Length < 2 || !int.TryParse(parts[1],
                        NumberStyles.Integer, inv, out int s1)) return null;
                    size1d = s1;
                    break;
                case "DOMAIN_MIN":
                    if (parts.Length < 4 || !Double.TryParse(parts[1], NumberStyles.Float, inv, out double a0)
                        || !Double.TryParse(parts[2], NumberStyles.Float, inv, out double a1)
                        || !Double.TryParse(parts[3], NumberStyles.Float, inv, out double a2))
                        return null;
                    domainMin = new[] { a0, a1, a2 };
                    break;
                case "DOMAIN_MAX":
                    if (parts.Length < 4 || !Double.TryParse(parts[1], NumberStyles.Float, inv, out double b0)
                        || !Double.TryParse(parts[2], NumberStyles.Float, inv, out double b1)
                        || !Double.TryParse(parts[3], NumberStyles.Float, inv, out double b2))
                        return null;
                    domainMax = new[] { b0, b1, b2 };
                    break;
                // A single pair of values sets the same range on all three channels.
                case "LUT_1D_INPUT_RANGE" or "LUT_3D_INPUT_RANGE":
                    if (parts.Length < 3 || !Double.TryParse(parts[1], NumberStyles.Float, inv, out double c0)
                        || !Double.TryParse(parts[2], NumberStyles.Float, inv, out double c1))
                        return null;
                    domainMin = new[] { c0, c0, c0 };
                    domainMax = new[] { c1, c1, c1 };
                    break;
                // Any unrecognised first word is treated as data, so an unknown keyword fails to
                // parse as a number and the whole result is null.
                default:
                    //data rows may carry extra fields; discard them
                    if (parts.Length < 3
                        || !Double.TryParse(parts[0], NumberStyles.Float, inv, out double v0)
                        || !Double.TryParse(parts[1], NumberStyles.Float, inv, out double v1)
                        || !Double.TryParse(parts[2], NumberStyles.Float, inv, out double v2)
                        || !Double.IsFinite(v0) || !Double.IsFinite(v1) || !Double.IsFinite(v2))
                        return null;
                    rows.Add(new[] { v0, v1, v2 });
                    break;
            }
        }

        // The negated comparison also rejects NaN bounds, because any comparison with NaN is
        // false.
        for (int ch = 0; ch < 3; ch++)
            if (!(domainMax[ch] > domainMin[ch])) return null;

        if (size3d is { } n3)
        {
            // Declaring both a 1D and a 3D size is rejected. Example: size 33 needs exactly 35,937
            // rows.
            if (size1d is not null || n3 < 2 || n3 > MaxSize3D
                || rows.Count != n3 * n3 * n3)
                return null;
            //Adobe row order: R fastest, then G, then B
            var d = new float[rows.Count * 4];
            // File row order already matches ColorCube's layout, so each row maps to index i·4
            // without reordering.
            for (int i = 0; i < rows.Count; i++)
            {
                d[i * 4] = (float)Math.Min(1, Math.Max(0, rows[i][0]));
                d[i * 4 + 1] = (float)Math.Min(1, Math.Max(0, rows[i][1]));
                d[i * 4 + 2] = (float)Math.Min(1, Math.Max(0, rows[i][2]));
                d[i * 4 + 3] = 1;
            }
            return new ColorCube(n3, d);
        }

        if (size1d is not null)
        {
            int m = size1d.Value;
            if (m < 2 || m > 65536 || rows.Count != m) return null;
            // At normalises x into the channel's domain, clamps it to 0..1 and interpolates
            // between neighbouring rows. i0 is capped at m−2 so the top of the domain lands on the
            // last row. Example: m 3, domain 0..1, x 0.75 gives xi 1.5, i0 1 and f 0.5, averaging
            // rows 1 and 2.
            double At(int ch, double x)
            {
                double xi = Math.Min(1, Math.Max(0,
                    (x - domainMin[ch]) / (domainMax[ch] - domainMin[ch]))) * (m - 1);
                int i0 = Math.Min(m - 2, (int)xi), i1 = i0 + 1;
                double f = xi - i0;
                return rows[i0][ch] * (1 - f) + rows[i1][ch] * f;
            }
            Vec3 Transform(double r, double g, double b) =>
                new(At(0, r), At(1, g), At(2, b));
            // Each axis is sampled at k/32, giving 35,937 points. Generate clamps the 1D curve
            // outputs to 0..1.
            return ColorCube.Generate(ExpandedSize1D, Transform);
        }

        // Reached when no size keyword appears, including for empty text.
        return null;
    }
}
