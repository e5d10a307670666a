/*
 * Checks equation evaluation, the zero tolerance of Sign and that the dialog texts in the
 * resources accept their format arguments.
 */
using nanoRoverMath;
using Xunit;

namespace nanoRoverMath.Tests
{
    public class MyMathTests
    {
        [Fact]
        public void calcEquationGivesYForX()
        {
            double y;
            Assert.True(MyMath.calcEquation("x * x / 2 + Sin(0) + 1", 4, out y));
            // 4 * 4 / 2 + 0 + 1 = 9, compared to 12 decimal places.
            Assert.Equal(9.0, y, 12);
        }

        [Fact]
        public void calcEquationRejectsEmptyAndMalformedEquations()
        {
            double y;
            Assert.False(MyMath.calcEquation("", 1, out y));
            Assert.False(MyMath.calcEquation("x +", 1, out y));
            // t is not a known variable, so the equation fails just as empty or truncated ones do.
            Assert.False(MyMath.calcEquation("2 * t", 1, out y));
        }

        [Fact]
        public void signCountsTinyResidueAsZero()
        {
            Assert.Equal(0, MyMath.Sign(1e-17));
            // 0.1 + 0.2 - 0.3 is about 5.55e-17 in doubles, not 0, yet Sign counts it as zero.
            // -1e-3 still counts as negative.
            Assert.Equal(0, MyMath.Sign(0.1 + 0.2 - 0.3));
            Assert.Equal(-1, MyMath.Sign(-1e-3));
        }

        [Fact]
        public void resourcesHoldTheDialogTexts()
        {
            // Passes four arguments and checks that the text and depth arguments show up in the
            // formatted text.
            string text = string.Format(Properties.Resources.nanoCarib_RunText1, 100.0, 30.0, "arc", "depth");
            Assert.Contains("arc", text);
            Assert.Contains("depth", text);
            Assert.Contains("y = 2 * x", string.Format(Properties.Resources.scaraDrawAlert_Text, "2 * x"));
            Assert.False(string.IsNullOrEmpty(Properties.Resources.scaraCarib_Error1));
        }
    }
}
