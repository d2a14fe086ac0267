/*
 * Reads the geometry of a FAT16 card from its boot block through a raw volume handle, then
 * rewrites each allocation table so that every data cluster links to the next one, and puts back
 * the cluster chain of the root folder NRG. Each public step returns false on failure and leaves
 * the reason in lastError. The steps share the geometry fields that ReadBootBlock fills and the
 * cluster list that VerifyNRGDir fills. OpenDevice, ReadBootBlock and VerifyNRGDir must therefore
 * run first. The chain steps must follow WriteFat, because WriteFat overwrites the folder's
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CardFormatter
{
    public class RawSDIo
    {
        /// <summary>
        /// Every device offset is computed as block number times this size.
        /// </summary>
        private const int BlockSize = 512;
        /// <summary>
        /// FAT16 end-of-chain marker, written as the link of a chain's last cluster.
        /// </summary>
        private const int EndOfChain = 0xFFFF;

        /// <summary>
        /// Set only by a failing step and cleared only by Init, so it can still hold an old reason
        /// after later steps succeed.
        /// </summary>
        public string lastError = string.Empty;
        // First block of the second FAT; 0 when the card has only one.
        public long fat2Start = 0;

        private FileStream device = null;
        /// <summary>
        /// All zero until ReadBootBlock succeeds.
        /// </summary>
        private int blocksPerCluster, reservedBlocks, numFats, rootEntries, blocksPerFat, mediaByte;
        private long totalBlocks, fat1Start, rootStart, dataStart, clusterCount;
        /// <summary>
        /// Clusters of the folder NRG in chain order as read from FAT 1, later written back to
        /// either table.
        /// </summary>
        private List<int> dirChain = new List<int>();

        public void Init()
        {
            blocksPerCluster = reservedBlocks = numFats = rootEntries = blocksPerFat = mediaByte = 0;
            totalBlocks = fat1Start = fat2Start = rootStart = dataStart = clusterCount = 0;
            dirChain.Clear();
            lastError = string.Empty;
        }

        public bool MakeNRGDir(string drive)
        {
            // Goes through the mounted file system rather than the raw handle, so the folder gets
            // the directory entry and cluster that VerifyNRGDir looks up.
            return Step("Creating the folder NRG", () =>
            {
                Directory.CreateDirectory(drive + @"\NRG");
                return true;
            });
        }

        public bool OpenDevice(string drive)
        {
            // A drive such as "X:" becomes the raw volume path \\.\X:.
            return Step("Opening the device " + drive, () =>
            {
                // No sharing makes Windows lock the volume, so its FAT blocks may be written.
                // A buffer of one block keeps every read and write at the block's own offset.
                device = new FileStream(@"\\.\" + drive, FileMode.Open, FileAccess.ReadWrite, FileShare.None, BlockSize);
                return true;
            });
        }

        public bool ReadBootBlock()
        {
            return Step("Reading the boot block", () =>
            {
                byte[] boot = ReadBlock(0);
                // A valid boot block ends with the bytes 0x55, 0xAA.
                if (boot[510] != 0x55 || boot[511] != 0xAA) { return Fail("The boot block has no boot signature."); }
                // Bytes per block sit at offset 11; every offset here assumes 512.
                if (BitConverter.ToUInt16(boot, 11) != BlockSize) { return Fail("The card does not use 512-byte blocks."); }

                blocksPerCluster = boot[13];
                reservedBlocks = BitConverter.ToUInt16(boot, 14);
                numFats = boot[16];
                rootEntries = BitConverter.ToUInt16(boot, 17);
                // The 16-bit count is zero on larger cards, and then the 32-bit count at offset 32
                // holds the size.
                totalBlocks = BitConverter.ToUInt16(boot, 19);
                if (totalBlocks == 0) { totalBlocks = BitConverter.ToUInt32(boot, 32); }
                mediaByte = boot[21];
                blocksPerFat = BitConverter.ToUInt16(boot, 22);

                // Example: 4 reserved, 2 tables of 20 blocks, 512 root entries, 163840 blocks, 32
                // per cluster give fat1Start 4, fat2Start 24, rootStart 44, dataStart 76 and
                // clusterCount 5117.
                fat1Start = reservedBlocks;
                fat2Start = (numFats > 1) ? fat1Start + blocksPerFat : 0;
                rootStart = fat1Start + (long)numFats * blocksPerFat;
                // Rounds the root area up to whole blocks; 512 entries × 32 bytes take exactly 32
                // blocks.
                dataStart = rootStart + (rootEntries * 32 + BlockSize - 1) / BlockSize;
                // Tail blocks that don't fill a cluster are dropped; a zero blocksPerCluster
                // throws, and Step turns that into lastError.
                clusterCount = (totalBlocks - dataStart) / blocksPerCluster;

                // FAT16 has from 4085 to 65524 clusters; fewer is FAT12, more FAT32.
                if (clusterCount < 4085 || clusterCount > 65524)
                {
                    return Fail("The card is not formatted as FAT16.");
                }
                return true;
            });
        }

        public bool VerifyNRGDir()
        {
            return Step("Checking the folder NRG", () =>
            {
                // The name is padded to the 11 bytes of an 8.3 entry, and 0x10 is the directory
                // attribute bit.
                int firstCluster = FindRootEntry("NRG        ", 0x10);
                if (firstCluster < 0) { return Fail("The folder NRG was not found on the card."); }

                dirChain.Clear();
                // Values from 0xFFF8 up end a FAT16 chain.
                for (int cluster = firstCluster; cluster < 0xFFF8; cluster = ReadFatEntry(1, cluster))
                {
                    // Valid data clusters run from 2 to clusterCount + 1; the count check stops
                    // the loop on a cycle.
                    if (cluster < 2 || cluster > clusterCount + 1 || dirChain.Count > clusterCount)
                    {
                        return Fail("The chain of the folder NRG is broken in FAT 1.");
                    }
                    dirChain.Add(cluster);
                }
                return true;
            });
        }

        public bool FindFirstFatBlock(int fatNum)
        {
            return Step("Reading FAT " + fatNum, () =>
            {
                byte[] block = ReadBlock(FatStart(fatNum));
                // A table begins with the media byte followed by 0xFF bytes, which confirms
                // FatStart really points at a table before it is written.
                if (block[0] != mediaByte || block[1] != 0xFF || block[2] != 0xFF || block[3] != 0xFF)
                {
                    return Fail(string.Format("FAT {0} does not start at block {1}.", fatNum, FatStart(fatNum)));
                }
                return true;
            });
        }

        public bool WriteFat(int fatNum)
        {
            return Step("Writing FAT " + fatNum, () =>
            {
                // Replaces the whole table, including the folder's entries, so
                // WriteDirectoryChainFat must come afterwards.
                for (int i = 0; i < blocksPerFat; i++) { WriteBlock(FatStart(fatNum) + i, FatBlock(i)); }
                // Pushes buffered bytes to the card before any verify step reads them back.
                device.Flush();
                return true;
            });
        }

        public bool VerifyFat(int fatNum)
        {
            return Step("Verifying FAT " + fatNum, () =>
            {
                for (int i = 0; i < blocksPerFat; i++)
                {
                    byte[] expected = FatBlock(i);
                    // Compares against a freshly built block rather than a copy kept from the
                    // write.
                    byte[] found = ReadBlock(FatStart(fatNum) + i);
                    for (int b = 0; b < BlockSize; b++)
                    {
                        if (found[b] != expected[b])
                        {
                            return Fail(string.Format("FAT {0} differs from what was written at block {1}.", fatNum, FatStart(fatNum) + i));
                        }
                    }
                }
                return true;
            });
        }

        public bool WriteDirectoryChainFat(int fatNum)
        {
            return Step("Writing the chain of the folder NRG to FAT " + fatNum, () =>
            {
                // Each folder cluster points to the next one in dirChain, and the last gets
                // EndOfChain.
                for (int i = 0; i < dirChain.Count; i++) { WriteFatEntry(fatNum, dirChain[i], ChainNext(i)); }
                device.Flush();
                return true;
            });
        }

        public bool VerifyDirectoryChainFat(int fatNum)
        {
            return Step("Verifying the chain of the folder NRG in FAT " + fatNum, () =>
            {
                for (int i = 0; i < dirChain.Count; i++)
                {
                    if (ReadFatEntry(fatNum, dirChain[i]) != ChainNext(i))
                    {
                        return Fail(string.Format("FAT {0} entry {1} of the folder NRG is wrong.", fatNum, dirChain[i]));
                    }
                }
                return true;
            });
        }

        public void CloseDevice()
        {
            Step("Closing the device", () =>
            {
                // Safe to call when OpenDevice failed or never ran.
                if (device != null) { device.Close(); }
                return true;
            });
            device = null;
        }

        // Runs one step, so that an exception reaches the UI as lastError, never thrown.
        private bool Step(string what, Func<bool> body)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                // Folds the exception message into lastError after the step's name.
                return Fail(what + " failed: " + ex.Message);
            }
        }

        private bool Fail(string reason)
        {
            lastError = reason;
            return false;
        }

        private long FatStart(int fatNum)
        {
            // Any number other than 2 selects FAT 1.
            return (fatNum == 2) ? fat2Start : fat1Start;
        }

        // Block i of the table the logger wants: every cluster links to the next, the last ends.
        private byte[] FatBlock(int i)
        {
            byte[] block = new byte[BlockSize];
            // Data clusters are numbered from 2, so the last one is clusterCount + 1.
            long lastCluster = clusterCount + 1;
            for (int e = 0; e < BlockSize / 2; e++)
            {
                long entry = (long)i * (BlockSize / 2) + e;
                int value = 0;
                // With clusterCount 5117 and media byte 0xF8: entry 0 is 0xFFF8, entry 1 is
                // 0xFFFF, entry 2 is 3, entry 5118 is 0xFFFF and later entries are 0 (free).
                if (entry == 0) { value = 0xFF00 | mediaByte; }
                else if (entry == 1 || entry == lastCluster) { value = EndOfChain; }
                else if (entry < lastCluster) { value = (int)entry + 1; }
                // Entries are stored little-endian.
                block[e * 2] = (byte)value;
                block[e * 2 + 1] = (byte)(value >> 8);
            }
            return block;
        }

        private int ChainNext(int i)
        {
            // The last cluster of the chain ends it rather than linking on.
            return (i + 1 < dirChain.Count) ? dirChain[i + 1] : EndOfChain;
        }

        // Returns the first cluster of the root entry with this 8.3 name and attribute, or -1.
        private int FindRootEntry(string name, int attribute)
        {
            // The FAT16 root directory is a fixed area between rootStart and dataStart.
            for (long blk = rootStart; blk < dataStart; blk++)
            {
                byte[] block = ReadBlock(blk);
                for (int off = 0; off < BlockSize; off += 32)
                {
                    // A first byte of 0 marks the end of the used entries.
                    if (block[off] == 0) { return -1; }
                    if (Encoding.ASCII.GetString(block, off, 11) == name && (block[off + 11] & attribute) != 0)
                    {
                        // Offset 26 holds the low word of the first cluster, which is the whole
                        // number on FAT16.
                        return BitConverter.ToUInt16(block, off + 26);
                    }
                }
            }
            return -1;
        }

        private int ReadFatEntry(int fatNum, int cluster)
        {
            // Entries are 2 bytes, 256 per block; cluster 300 is at byte 600, which is block 1 of
            // the table, byte 88.
            byte[] block = ReadBlock(FatStart(fatNum) + cluster * 2 / BlockSize);
            return BitConverter.ToUInt16(block, cluster * 2 % BlockSize);
        }

        // Windows writes a raw volume in whole blocks only, so the entry's block is rewritten.
        private void WriteFatEntry(int fatNum, int cluster, int value)
        {
            // Same block and offset arithmetic as ReadFatEntry.
            long blk = FatStart(fatNum) + cluster * 2 / BlockSize;
            byte[] block = ReadBlock(blk);
            block[cluster * 2 % BlockSize] = (byte)value;
            block[cluster * 2 % BlockSize + 1] = (byte)(value >> 8);
            WriteBlock(blk, block);
        }

        private byte[] ReadBlock(long blk)
        {
            byte[] block = new byte[BlockSize];
            device.Seek(blk * BlockSize, SeekOrigin.Begin);
            // A short read throws, and Step turns it into lastError.
            if (device.Read(block, 0, BlockSize) != BlockSize)
            {
                throw new IOException(string.Format("Block {0} could not be read.", blk));
            }
            return block;
        }

        private void WriteBlock(long blk, byte[] block)
        {
            device.Seek(blk * BlockSize, SeekOrigin.Begin);
            device.Write(block, 0, BlockSize);
        }
    }
}
