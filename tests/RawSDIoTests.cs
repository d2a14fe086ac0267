/*
 * Runs RawSDIo's steps on a formatted image that holds folder NRG and checks the result with
 * mtools: both tables match, every cluster links to the next except the folder's and the last, and
 * the folder still lists. A one-table card and failing steps are also covered.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace CardFormatter.Tests
{
    [Collection("CardFolder")]
    public class RawSDIoTests
    {
        // The raw steps in the UI's order after MakeNRGDir, table 2 only where the card has one.
        private static void RunSteps(RawSDIo sdIo)
        {
            sdIo.Init();
            Assert.True(sdIo.OpenDevice("X:") && sdIo.ReadBootBlock() && sdIo.VerifyNRGDir(), sdIo.lastError);
            // A nonzero fat2Start means the card has a second table.
            int fats = (sdIo.fat2Start != 0) ? 2 : 1;
            for (int fat = 1; fat <= fats; fat++) { Assert.True(sdIo.FindFirstFatBlock(fat), sdIo.lastError); }
            // All tables are rewritten before any chain step, because WriteFat replaces the
            // folder's entries.
            for (int fat = 1; fat <= fats; fat++) { Assert.True(sdIo.WriteFat(fat) && sdIo.VerifyFat(fat), sdIo.lastError); }
            for (int fat = 1; fat <= fats; fat++)
            {
                Assert.True(sdIo.WriteDirectoryChainFat(fat) && sdIo.VerifyDirectoryChainFat(fat), sdIo.lastError);
            }
            sdIo.CloseDevice();
        }

        [Fact]
        public void FormatLinksEveryClusterAndKeepsTheFolder()
        {
            using (CardFolder card = new CardFolder())
            {
                Assert.True(new FormatAsFat().Format("X:"));
                CardFolder.Run("mmd", "-i card.img ::NRG");
                // mshowfat prints the folder's chain as "<2>".
                int dirCluster = int.Parse(Regex.Match(CardFolder.Run("mshowfat", "-i card.img ::NRG"), @"<(\d+)>").Groups[1].Value);

                RawSDIo sdIo = new RawSDIo();
                RunSteps(sdIo);
                Assert.NotEqual(0, sdIo.fat2Start);

                byte[] boot = card.Read(0, 512);
                int reserved = BitConverter.ToUInt16(boot, 14), blocksPerFat = BitConverter.ToUInt16(boot, 22);
                // Divides the root size exactly, which matches RawSDIo's rounding when the root
                // fills whole blocks.
                long dataStart = reserved + 2 * blocksPerFat + BitConverter.ToUInt16(boot, 17) * 32 / 512;
                // The same number RawSDIo derives as clusterCount + 1.
                long lastCluster = (BitConverter.ToUInt32(boot, 32) - dataStart) / boot[13] + 1;
                byte[] fat1 = card.Read(reserved * 512, blocksPerFat * 512);
                // Table 2 must equal table 1 byte for byte.
                Assert.Equal(fat1, card.Read((reserved + blocksPerFat) * 512, blocksPerFat * 512));
                // Starts at 2 because entries 0 and 1 hold the media and end markers.
                for (int k = 2; k < fat1.Length / 2; k++)
                {
                    // The folder's single cluster ends its chain, the last cluster ends too, and
                    // entries beyond it stay free.
                    long expected = (k == dirCluster || k == lastCluster) ? 0xFFFF : (k < lastCluster) ? k + 1 : 0;
                    Assert.Equal(expected, BitConverter.ToUInt16(fat1, k * 2));
                }
                Assert.Contains("::/NRG", CardFolder.Run("mdir", "-i card.img ::NRG"));
            }
        }

        [Fact]
        public void OneTableCardSkipsTable2()
        {
            using (CardFolder card = new CardFolder())
            {
                // Formats with one table (-f 1) and 32 blocks per cluster.
                CardFolder.Run("/sbin/mkfs.fat", "-F 16 -f 1 -s 32 card.img");
                CardFolder.Run("mmd", "-i card.img ::NRG");
                RawSDIo sdIo = new RawSDIo();
                RunSteps(sdIo);
                Assert.Equal(0, sdIo.fat2Start);
            }
        }

        [Fact]
        public void StepsFailWithAReasonOnABadCard()
        {
            using (CardFolder card = new CardFolder())
            {
                RawSDIo sdIo = new RawSDIo();
                Assert.True(sdIo.OpenDevice("X:"), sdIo.lastError);
                // A blank image has no boot signature.
                Assert.False(sdIo.ReadBootBlock());
                Assert.NotEmpty(sdIo.lastError);
                sdIo.CloseDevice();

                Assert.True(new FormatAsFat().Format("X:"));
                sdIo.Init();
                Assert.True(sdIo.OpenDevice("X:") && sdIo.ReadBootBlock(), sdIo.lastError);
                // The card is formatted but has no folder NRG.
                Assert.False(sdIo.VerifyNRGDir());
                Assert.Contains("NRG", sdIo.lastError);
                sdIo.CloseDevice();

                sdIo.Init();
                // No image exists for Y:, so opening fails.
                Assert.False(sdIo.OpenDevice("Y:"));
                Assert.NotEmpty(sdIo.lastError);
            }
        }
    }
}
