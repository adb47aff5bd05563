/*
 * Tests CircBuf's order across the wrap-around point, a write that does not fit, and a usable
 * capacity four bytes short of the size given.
 */
using System;
using Xunit;

namespace T2Xpert.Tests
{
    /// <summary>
    /// CircBuf is the FIFO between the packet callback and the UDP thread.
    /// </summary>
    public class CircBufTests
    {
        [Fact]
        public void BytesComeBackInOrderAcrossTheWrap()
        {
            var buf = new CircBuf(16);
            buf.Write(new byte[10], 0, 10);
            buf.Read(new byte[10], 0, 10);

            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            buf.Write(data, 0, 10);
            Assert.Equal(10, buf.Load());
            // The first 10 bytes moved both ends to 10 of 16, so the new 10 bytes fill 10 to 15
            // and wrap; LoadFlat counts only the 6 contiguous bytes before the end.
            Assert.Equal(6, buf.LoadFlat());

            var back = new byte[10];
            buf.Read(back, 0, 10);
            Assert.Equal(data, back);
            Assert.Equal(0, buf.Load());
        }

        [Fact]
        public void AWriteLargerThanFreeThrowsAndLeavesTheContents()
        {
            var buf = new CircBuf(16);
            buf.Write(new byte[] { 1, 2, 3 }, 0, 3);

            // With 3 bytes stored, free space is 16 - 4 - 3 = 9, so a 10-byte write throws.
            Assert.Throws<Exception>(() => buf.Write(new byte[10], 0, 10));

            var back = new byte[3];
            Assert.Equal(3, buf.Load());
            buf.Read(back, 0, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, back);
        }

        [Fact]
        public void FourBytesOfTheSizeStayUnused()
        {
            var buf = new CircBuf(16);
            Assert.Equal(12, buf.Free());

            buf.Write(new byte[12], 0, 12);
            Assert.Equal(0, buf.Free());
            Assert.Throws<Exception>(() => buf.Write(new byte[1], 0, 1));
        }
    }
}
