/*
 * Numeric helpers: a sign test that first rounds off floating-point residue, and an NCalc
 * evaluator for y = f(x) that reports failure instead of throwing.
 */
using System;
using System.Security.Cryptography;
using NCalc;

namespace nanoRoverMath
{
    internal class MyMath
    {
        // 丸めて符号を求める
        public static int Sign(double f)
        {
            // A residue like 1e-17 rounds to 0, so the result is 0, not 1.
            return Math.Sign(Math.Round(f, 15));
        }

        // y = f(x) with NCalc; false when the equation is empty or malformed.
        public static bool calcEquation(string equation, double x, out double y)
        {
            y = double.NaN;
            try
            {
                var e = new Expression(equation);
                e.Parameters["x"] = x;
                y = Convert.ToDouble(e.Evaluate());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
