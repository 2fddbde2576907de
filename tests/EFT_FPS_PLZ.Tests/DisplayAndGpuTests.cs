/*
 * Reads back, with big-endian reads, the ICC profile Mhc2ProfileBuilder makes from a 768-entry
 * ramp: header size and signature, tag table and the three MHC2 tables. Also checks that
 * AmdSettings answers out-of-range levels with a failure tuple.
 */
using System.Buffers.Binary;
using System.Text;

namespace EFT_FPS_PLZ.Tests;

public class DisplayAndGpuTests
{
    [Fact]
    public void Mhc2Profile_HasConsistentSizeTagsAndTheRampAsLuts()
    {
        var ramp = new ushort[768];
        for (int i = 0; i < 256; i++)
        {
            // Red rises to 255 × 257 = 65535, green is the same reversed, and blue tops out at 255
            // × 128 = 32640, so each channel's table can be told apart.
            ramp[i] = (ushort)(i * 257);
            ramp[256 + i] = (ushort)(65535 - i * 257);
            ramp[512 + i] = (ushort)(i * 128);
        }

        byte[] icc = Mhc2ProfileBuilder.Build(ramp, "test profile");

        // The first header field is the profile's total size and must equal the array length;
        // "acsp" at offset 36 is the ICC file signature.
        Assert.Equal((uint)icc.Length, BinaryPrimitives.ReadUInt32BigEndian(icc));
        Assert.Equal("acsp", Encoding.ASCII.GetString(icc, 36, 4));
        // The tag count follows the 128-byte header, and after it come 12-byte entries of
        // signature, offset and size.
        uint tagCount = BinaryPrimitives.ReadUInt32BigEndian(icc.AsSpan(128));
        Assert.Equal(11u, tagCount);
        int mhc2Offset = -1, mhc2Size = -1;
        for (int t = 0; t < tagCount; t++)
        {
            int entry = 132 + t * 12;
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(icc.AsSpan(entry + 4));
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(icc.AsSpan(entry + 8));
            Assert.Equal(0, offset % 4);
            Assert.InRange(offset + size, 0, icc.Length);
            if (Encoding.ASCII.GetString(icc, entry, 4) == "MHC2") (mhc2Offset, mhc2Size) = (offset, size);
        }
        // Three tables of 8 header bytes plus 256 four-byte values take 3096 of the tag's 3180
        // bytes.
        Assert.Equal(3180, mhc2Size);

        for (int channel = 0; channel < 3; channel++)
        {
            // Each table's offset is stored 24, 28 or 32 bytes into the tag and counts from the
            // tag's start.
            int lut = mhc2Offset + (int)BinaryPrimitives.ReadUInt32BigEndian(icc.AsSpan(mhc2Offset + 24 + 4 * channel));
            Assert.Equal("sf32", Encoding.ASCII.GetString(icc, lut, 4));
            for (int i = 0; i < 256; i++)
            {
                // Values are s15Fixed16, so 0..65535 is rescaled to 0..65536: 65535 becomes 65536
                // (1.0).
                int expected = (int)Math.Round(ramp[channel * 256 + i] / 65535.0 * 65536.0);
                Assert.Equal(expected, BinaryPrimitives.ReadInt32BigEndian(icc.AsSpan(lut + 8 + 4 * i)));
            }
        }

        Assert.Throws<ArgumentException>(() => Mhc2ProfileBuilder.Build(new ushort[767], "short"));
    }

    [Fact]
    public void AmdSettings_RefusesOutOfRangeLevels()
    {
        // Values on both sides of each accepted range come back as (false, message).
        Assert.Equal((false, "Invalid TFQ level"), AmdSettings.SetTextureFilteringQuality(3));
        Assert.Equal((false, "Invalid TFQ level"), AmdSettings.SetTextureFilteringQuality(-1));
        Assert.Equal((false, "Invalid shader cache mode"), AmdSettings.SetShaderCacheMode(0));
        Assert.Equal((false, "Invalid shader cache mode"), AmdSettings.SetShaderCacheMode(3));
    }
}
