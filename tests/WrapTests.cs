/*
 * Checks how orikaeshi wraps text at width 65.
 */
using Xunit;
using quickrunfs;

namespace Tests
{
    public class WrapTests
    {
        [Fact]
        public void BreaksOnlyAtASpaceOnceALineHoldsTheReturnPoint()
        {
            var longWord = new string('w', 70);
            var text = new string('a', 63) + " b c " + longWord + " d";
            var wrapped = FsharpInteractive.orikaeshi(text, 65);
            var lines = wrapped.Replace("\r\n", "\n").Split('\n');
            // The 63 a's plus " b" make 65 characters, so the next space ends line one, and the 70
            // w's run on until their trailing space.
            Assert.Equal(new[] { new string('a', 63) + " b ", "c " + longWord + " ", "d" }, lines);
        }
    }
}
