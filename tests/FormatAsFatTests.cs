/*
 * Formats the image of drive X: with FormatAsFat and checks the boot block's volume label, its 32
 * blocks per cluster and its FAT16 type string.
 */
using System.Text;
using Xunit;

namespace CardFormatter.Tests
{
    [Collection("CardFolder")]
    public class FormatAsFatTests
    {
        [Fact]
        public void FormatMakesFat16CardAndFailsWithoutOne()
        {
            using (CardFolder card = new CardFolder())
            {
                Assert.True(new FormatAsFat().Format("X:"));
                byte[] boot = card.Read(0, 512);
                Assert.Equal("NRG_FAT_A  ", Encoding.ASCII.GetString(boot, 43, 11));
                Assert.Equal(32, boot[13]);
                Assert.Equal("FAT16   ", Encoding.ASCII.GetString(boot, 54, 8));

                // No image exists for Y:, so Format must return false rather than throw.
                Assert.False(new FormatAsFat().Format("Y:"));
            }
        }
    }
}
