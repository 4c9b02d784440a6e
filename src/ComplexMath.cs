using System;

namespace EldaTix.Core.Expression
{
  /// <summary>
  /// Defines some math for complex numbers.
  /// </summary>
  public static class ComplexMath
  {
    /// <summary>
    /// Inverse hyperbolic cosine
    /// </summary>
    public static double ArcCosh(double x)
    {
      // Below 1 the real result does not exist; the function returns 0.0 instead of NaN, and a NaN
      // input also falls through to the else branches.
      if (x < 1.0)
      {
        // Software has no complex result so return 0.0
        return 0.0;
      }
      else
        if (x <= 1.0E10)
        return Math.Log(x + Math.Sqrt((x - 1.0) * (x + 1.0)));
      else
        return Math.Log(2) + Math.Log(x);
    }

    /// <summary>
    /// ArcSinh -- inverse hyperbolic sine
    /// </summary>
    public static double ArcSinh(double x)
    {
      // Returns 0 exactly, avoiding the series of calls that follow.
      if (x == 0)
        return 0.0;

      // Uses the odd symmetry asinh(-x) = -asinh(x), so the code below only has to handle positive
      // x.
      if (x < 0.0)
        return -ArcSinh(-x);

      double temp;

      // Above 1e10, x*x would lose precision relative to 1, so asinh(x) is approximated by ln(2x);
      // for example x = 2e10 gives ln 2 + ln(2e10).
      if (x <= 1.0E10)
        temp = x * x;
      else
        return Math.Log(2) + Math.Log(x);

      // Same as ln(x + sqrt(x*x+1)), written so that terms stay accurate for small x:
      // x*x/(1+sqrt(1+x*x)) equals sqrt(1+x*x) - 1.
      return Math.Log(x + 1.0 + temp / (1.0 + Math.Sqrt(1.0 + temp)));
    }

    /// <summary>
    /// ArcTanh -- inverse hyperbolic tangent
    /// </summary>
    public static double ArcTanh(double x)
    {
      // Returns 0 directly, which also covers negative zero.
      if (x == 0.0)
        return 0.0;

      // Uses the odd symmetry, so the code below sees only 0 < x.
      if (x < 0.0)
        return -ArcTanh(-x);

      // At or above 1 the result is infinite or complex; a negative input of -1 or below reaches
      // this branch through the recursion and comes back as -MaxValue.
      if (x >= 1.0)
      {
        // Software has no complex result so return largest positive number
        return double.MaxValue;
      }

      // Equivalent to 0.5*ln((1+x)/(1-x)); 2x/(1-x)+1 gives the same ratio. For example x = 0.5
      // gives 0.5*ln 3.
      return 0.5 * Math.Log(2 * x / (1.0 - x) + 1.0);
    }
  }
}
