/*
 * Splits the path string into command letters and numbers, then walks the tokens once while
 * tracking three pieces of state: the current point, the start of the current subpath, and the
 * last curve control point. Each command reads its numbers through Num. It either pushes points
 * directly or hands off to the Cubic, Quad or Arc helpers, which sample the segment and then move
 * the current point. M must set the subpath start before Z can return to it.
 */
using System.Text.RegularExpressions;

namespace ShapeEngine.Geometry;

/// <summary>
/// Flattens SVG path data (the <c>d</c> attribute) into an ordered vertex list.
/// Handles M L H V C S Q T A Z including relative commands and implicit-command
/// repetition. Curves are polylined; arcs use the spec endpoint-to-center conversion.
/// </summary>
public static class SvgPath
{
    /// <summary>
    /// A lone letter is a command. Because a minus sign starts a new match, "M10-5" yields "M",
    /// "10", "-5".
    /// </summary>
    private static readonly Regex TokenRe = new Regex(@"[a-zA-Z]|-?\d*\.?\d+(?:e-?\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Each Bézier segment adds exactly stepsPerCurve points. The segment's start point is never
    /// re-emitted.
    /// </summary>
    public static List<Vec2> Flatten(string d, int stepsPerCurve = 26)
    {
        var tokens = new List<string>();
        foreach (Match m in TokenRe.Matches(d)) tokens.Add(m.Value);

        var pts = new List<Vec2>();
        int i = 0;
        // cx/cy hold the current point. sx/sy hold the subpath start, which M sets and Z restores.
        double cx = 0, cy = 0, sx = 0, sy = 0;
        string cmd = "";
        char last = ' ';
        // This is the second control point of the last curve, kept for S/T reflection.
        Vec2? prevCtrl = null;

        bool IsCmd(string t) => t.Length == 1 && char.IsLetter(t[0]);
        // Invariant culture makes "." the decimal separator on any locale.
        double Num() => double.Parse(tokens[i++], System.Globalization.CultureInfo.InvariantCulture);
        void Push(double x, double y) => pts.Add(new Vec2(x, y));

        void Cubic(double x1, double y1, double x2, double y2, double x, double y)
        {
            // Starting at t=1 skips u=0, which is the current point already pushed. With 26 steps,
            // u runs 1/26 through 26/26, ending exactly on the endpoint.
            for (int t = 1; t <= stepsPerCurve; t++)
            {
                double u = (double)t / stepsPerCurve, m = 1 - u;
                Push(m * m * m * cx + 3 * m * m * u * x1 + 3 * m * u * u * x2 + u * u * u * x,
                     m * m * m * cy + 3 * m * m * u * y1 + 3 * m * u * u * y2 + u * u * u * y);
            }
            // The current point moves only after sampling, because the formula reads cx/cy as the
            // start point.
            prevCtrl = new Vec2(x2, y2); cx = x; cy = y;
        }

        void Quad(double x1, double y1, double x, double y)
        {
            for (int t = 1; t <= stepsPerCurve; t++)
            {
                double u = (double)t / stepsPerCurve, m = 1 - u;
                Push(m * m * cx + 2 * m * u * x1 + u * u * x,
                     m * m * cy + 2 * m * u * y1 + u * u * y);
            }
            prevCtrl = new Vec2(x1, y1); cx = x; cy = y;
        }

        void Arc(double rx, double ry, double rot, double large, double sweep, double x, double y)
        {
            // A zero radius degenerates the arc into a straight line to the endpoint.
            if (rx == 0 || ry == 0) { Push(x, y); cx = x; cy = y; return; }
            double phi = rot * Math.PI / 180;
            double cp = Math.Cos(phi), sp = Math.Sin(phi);
            // Half the chord, rotated into the ellipse's unrotated frame.
            double dx = (cx - x) / 2, dy = (cy - y) / 2;
            double x1p = cp * dx + sp * dy, y1p = -sp * dx + cp * dy;
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            double lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // lam > 1 means the radii cannot span both endpoints. Scaling by sqrt(lam) makes lam
            // exactly 1, so the center falls on the chord midpoint.
            if (lam > 1) { double s = Math.Sqrt(lam); rx *= s; ry *= s; }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // Max(0, …) stops rounding from producing a negative value under the root after that
            // scaling.
            double co = Math.Sqrt(Math.Max(0, num / den));
            // Of the two possible centers, this sign picks the one that matches the flags.
            if (large == sweep) co = -co;
            double cxp = co * rx * y1p / ry, cyp = -co * ry * x1p / rx;
            double ccx = cp * cxp - sp * cyp + (cx + x) / 2, ccy = sp * cxp + cp * cyp + (cy + y) / 2;
            // Returns the signed angle between two vectors. The cosine is clamped to [-1, 1] so
            // rounding cannot make Acos return NaN, and the cross product's sign gives the
            // direction.
            double Ang(double ux, double uy, double vx, double vy)
            {
                double a = ux * vx + uy * vy, l = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
                double r = Math.Acos(Math.Min(1, Math.Max(-1, a / l)));
                return (ux * vy - uy * vx < 0) ? -r : r;
            }
            double th1 = Ang(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double dth = Ang((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // These adjustments force the sweep direction to agree with the sweep flag.
            if (sweep == 0 && dth > 0) dth -= 2 * Math.PI;
            if (sweep != 0 && dth < 0) dth += 2 * Math.PI;
            // Uses one point per π/16 radians, with a floor of 8: a half turn gives 16 points and
            // a quarter turn gives 8.
            int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(dth) / (Math.PI / 16)));
            for (int t = 1; t <= n; t++)
            {
                double th = th1 + dth * t / n;
                Push(ccx + rx * Math.Cos(th) * cp - ry * Math.Sin(th) * sp,
                     ccy + rx * Math.Cos(th) * sp + ry * Math.Sin(th) * cp);
            }
            // A following S or T then uses the current point as its control point.
            cx = x; cy = y; prevCtrl = null;
        }

        while (i < tokens.Count)
        {
            // A number token keeps the previous command, which gives implicit repetition.
            if (IsCmd(tokens[i])) cmd = tokens[i++];
            // Numbers that appear before any command are skipped.
            if (cmd.Length == 0) { i++; continue; }
            bool rel = cmd == cmd.ToLowerInvariant();
            char C = char.ToUpperInvariant(cmd[0]);
            // The offset is captured before drawing, so every coordinate of one segment is
            // relative to the same start, even though the helpers move cx/cy.
            double ox = rel ? cx : 0, oy = rel ? cy : 0;
            // Reflection applies only after a curve of the same family.
            if (C == 'S' && last is not ('C' or 'S') || C == 'T' && last is not ('Q' or 'T')) prevCtrl = null;
            switch (C)
            {
                case 'M':
                    {
                        double nx = Num() + ox, ny = Num() + oy;
                        cx = nx; cy = ny; sx = nx; sy = ny;
                        Push(nx, ny);
                        // Coordinate pairs that follow M draw lines.
                        cmd = rel ? "l" : "L"; // implicit repeats follow
                        break;
                    }
                case 'L':
                    {
                        double nx = Num() + ox, ny = Num() + oy;
                        Push(nx, ny); cx = nx; cy = ny; break;
                    }
                case 'H':
                    {
                        double nx = Num() + ox;
                        Push(nx, cy); cx = nx; break;
                    }
                case 'V':
                    {
                        double ny = Num() + oy;
                        Push(cx, ny); cy = ny; break;
                    }
                case 'C':
                    Cubic(Num() + ox, Num() + oy, Num() + ox, Num() + oy, Num() + ox, Num() + oy);
                    break;
                case 'S':
                    {
                        // The previous control point is mirrored through the current point:
                        // current (10,0) with control (8,2) gives (12,-2).
                        Vec2 c1 = prevCtrl.HasValue
                            ? new Vec2(2 * cx - prevCtrl.Value.X, 2 * cy - prevCtrl.Value.Y)
                            : new Vec2(cx, cy);
                        Cubic(c1.X, c1.Y, Num() + ox, Num() + oy, Num() + ox, Num() + oy);
                        break;
                    }
                case 'Q':
                    Quad(Num() + ox, Num() + oy, Num() + ox, Num() + oy);
                    break;
                case 'T':
                    {
                        Vec2 c1 = prevCtrl.HasValue
                            ? new Vec2(2 * cx - prevCtrl.Value.X, 2 * cy - prevCtrl.Value.Y)
                            : new Vec2(cx, cy);
                        Quad(c1.X, c1.Y, Num() + ox, Num() + oy);
                        break;
                    }
                case 'A':
                    // Only the endpoint is offset; radii, rotation and flags are not.
                    Arc(Num(), Num(), Num(), Num(), Num(), Num() + ox, Num() + oy);
                    break;
                case 'Z':
                    // The start point is pushed explicitly so a closed outline ends where it
                    // began.
                    Push(sx, sy); cx = sx; cy = sy;
                    break;
                default:
                    i++; break;
            }
            // The uppercase command is recorded for the next iteration's reflection check.
            last = C;
        }
        return pts;
    }
}
