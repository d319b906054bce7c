/*
 * Splits a three-axis control demand across a cluster of engines as per-engine weights that sum to
 * one. SetArm fills each engine's lever column. Mix then solves for the smallest set of weight
 * offsets whose arm-weighted sum matches the demand and whose own sum is zero. It scales those
 * offsets by one shared gain and writes the normalized result into Weights.
 */
using System;

namespace MSLSkyCrane
{
    public sealed class DescentMixer
    {
        readonly int count;
        readonly double[,] arms;
        readonly double[,] work;
        readonly double[] rhs;
        readonly double[] delta;
        public readonly float[] Weights;

        public DescentMixer(int count)
        {
            if (count < 1)
                throw new System.ArgumentOutOfRangeException("count");
            this.count = count;
            arms = new double[4, count];
            work = new double[4, 4];
            rhs = new double[4];
            delta = new double[count];
            Weights = new float[count];
            // The fourth row of ones makes the solved offsets sum to zero, because Mix asks for 0
            // in that row.
            for (int i = 0; i < count; i++)
                arms[3, i] = 1;
        }

        public void SetArm(int i, double x, double y, double z)
        {
            arms[0, i] = x;
            arms[1, i] = y;
            arms[2, i] = z;
        }

        public void Mix(double x, double y, double z, double magnitude, double authority, double maxSplit)
        {
            for (int a = 0; a < 4; a++)
                for (int b = 0; b < 4; b++)
                {
                    double s = 0;
                    for (int i = 0; i < count; i++)
                        s += arms[a, i] * arms[b, i];
                    // Builds the 4x4 product of the arm matrix with its transpose. The 1e-9 on the
                    // diagonal keeps a pivot nonzero when an axis has no lever at all, as when
                    // every z is 0.
                    work[a, b] = s + (a == b ? 1e-9 : 0);
                }

            rhs[0] = x; rhs[1] = y; rhs[2] = z; rhs[3] = 0;
            // Gauss-Jordan elimination with partial pivoting. Columns left of c are already zero
            // in the other rows, so the row update starts at q = c.
            for (int c = 0; c < 4; c++)
            {
                int best = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(work[r, c]) > Math.Abs(work[best, c])) best = r;
                for (int q = 0; q < 4; q++)
                {
                    double t = work[c, q]; work[c, q] = work[best, q]; work[best, q] = t;
                }
                double tr = rhs[c]; rhs[c] = rhs[best]; rhs[best] = tr;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = work[r, c] / work[c, c];
                    for (int q = c; q < 4; q++) work[r, q] -= f * work[c, q];
                    rhs[r] -= f * rhs[c];
                }
            }
            for (int c = 0; c < 4; c++) rhs[c] /= work[c, c];

            double worst = 1e-9;
            for (int i = 0; i < count; i++)
            {
                // The offsets are the transposed arm matrix times the solution, which is the
                // least-norm answer. With two engines at x = 1 and x = -1 and a demand of x = 1,
                // the offsets come out as 0.5 and -0.5.
                delta[i] = arms[0, i] * rhs[0] + arms[1, i] * rhs[1]
                         + arms[2, i] * rhs[2] + arms[3, i] * rhs[3];
                worst = Math.Max(worst, Math.Abs(delta[i]));
            }

            // One gain for every engine, however the demand has to be
            // spent, so the split shapes the motion without spoiling it.
            double spend = Math.Min(1.0, magnitude) * authority;
            // worst starts at 1e-9, so a zero demand never divides by zero. Continuing the example
            // with magnitude 1, authority 1 and maxSplit 0.2, gain is 0.4 and the weights are 0.6
            // and 0.4.
            double gain = maxSplit * spend / worst;
            float sum = 0;
            for (int i = 0; i < count; i++)
            {
                // The 0.002 floor keeps every engine above zero. The division afterwards brings
                // the sum back to one.
                Weights[i] = Math.Max(0.002f, (float)(1.0 + delta[i] * gain) / count);
                sum += Weights[i];
            }
            for (int i = 0; i < count; i++) Weights[i] /= sum;
        }
    }
}
