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
            // Rounding to 15 decimals first makes tiny floating-point residues such as 1e-17 count
            // as zero.
            return Math.Sign(Math.Round(f, 15));
        }
    }
}
