/*
 * Keeps zoom and rotation steps for a view. DoubleScale walks a fixed ladder of zoom factors, 0.5,
 * 1, 1.5, 2 and 3. It keeps two shared static flags telling whether the last step landed on the
 * top or bottom rung. DoubleAngle turns an angle by quarter turns.
 */
namespace Rain {
  using System;
  using System.Linq;
  using System.Collections.Generic;

  public static class DoubleScale {
    /// <summary>
    /// Values are matched with IndexOf, so a scale only counts as a rung when it equals one of
    /// these doubles exactly; any other value gives index -1.
    /// </summary>
    static List<double> scales = new List<double>{ 0.5, 1, 1.5, 2, 3 };
    public static bool ReachMax = false, ReachMin = false;

    public static void Compare(double s)
    {
      // An index of -1 falls into the final else branch and clears both flags.
      int i = scales.IndexOf(s);
      if (i == 0)
      {
          DoubleScale.ReachMax = false;
          DoubleScale.ReachMin = true;
      }
      else if (i == scales.Count - 1)
      {
          DoubleScale.ReachMax = true;
          DoubleScale.ReachMin = false;
      }
      else
      {
          DoubleScale.ReachMax = false;
          DoubleScale.ReachMin = false;
      }
    }

    public static double GetNext(double s) {
          double r = s;
          int i = scales.IndexOf(s);
          // For example, s = 2 gives i = 3 and r = 3, and then i + 1 == 4 == Count - 1 sets
          // ReachMax. An unknown s (i = -1) returns s unchanged and clears both flags.
          if (i >= 0 && i < scales.Count - 1)
          {
              r = scales[i + 1];
          }
          if (i + 1 == scales.Count - 1) {
            ReachMax = true;
            ReachMin = false;
          } else {
            ReachMax= false;
            ReachMin = false;
          }
          return r;
        }

        public static double GetPrevious(double s)
        {
                // For example, s = 1 gives i = 1 and r = 0.5, and then i - 1 == 0 sets ReachMin.
                // An unknown s returns s unchanged with both flags cleared.
                double r = s;
                int i = scales.IndexOf(s);
                if (i > 0 && i < scales.Count)
                {
                    r = scales[i - 1];
                }
                if (i - 1 == 0)
                {
                    DoubleScale.ReachMin = true;
                    DoubleScale.ReachMax = false;
                }
                else
                {
                    DoubleScale.ReachMin = false;
                    DoubleScale.ReachMax = false;
                }
                return r;
        }
  }

  public static class DoubleAngle {
    public static double GetNext(double a)
    {
      // Steps clockwise by 90 degrees and wraps at 360, so 270 gives 0. The C# remainder keeps the
      // sign of a negative input, so -180 gives -90.
      return (a + 90) % 360;
    }
  }
}
