/*
 * Runs the firmware packer end to end: each test writes an input image to a temporary folder,
 * invokes the program's entry point with input path, version, output path, frame size and a flag,
 * then checks the console text and packed bytes. The packed file is one header frame, frame-size
 * bytes long, followed by the raw image.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace FirmWare.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own fresh temporary
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("firmware").FullName;

        /// <summary>
        /// Runs the firmware program's own Main with args and returns what it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load("firmware").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so an exception thrown from Main does not leave later output
                // captured.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string Image(byte[] data)
        {
            string path = Path.Combine(folder, "in.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void PacksHeaderFrameThenImage()
        {
            string output = Path.Combine(folder, "out.bin");
            Run(Image(Encoding.ASCII.GetBytes("123456789")), "V1.2", output, "64", "1");

            // 64-byte header frame plus 9 image bytes; 0xCBF43926 at offset 20 is the standard
            // CRC-32 of "123456789", followed by length 9, frame size 0x0040 at 32 and frame count
            // 1 at 34.
            byte[] expected = new byte[73];
            new byte[] { 0x55, 0xAA, (byte)'V', (byte)'1', (byte)'.', (byte)'2' }.CopyTo(expected, 0);
            expected[14] = 0x01;
            new byte[] { 0xCB, 0xF4, 0x39, 0x26, 0, 0, 0, 9, 0, 0, 0x01, 0xDD, 0, 0x40, 0, 1 }.CopyTo(expected, 20);
            Encoding.ASCII.GetBytes("123456789").CopyTo(expected, 64);
            Assert.Equal(expected, File.ReadAllBytes(output));
        }

        [Fact]
        public void CutsLongVersionAndCountsExactFrames()
        {
            string output = Path.Combine(folder, "out.bin");
            Run(Image(new byte[1024]), "V1.2.3-build-45", output, "512", "0");

            byte[] packed = File.ReadAllBytes(output);
            Assert.Equal(512 + 1024, packed.Length);
            Assert.Equal("V1.2.3-build", Encoding.ASCII.GetString(packed, 2, 12));
            Assert.Equal(0, packed[14]);
            // Frame size 0x0200 = 512, and 1024 / 512 gives exactly 2 frames with no partial one.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x02 }, packed[32..36]);
        }

        [Fact]
        public void ChecksArguments()
        {
            string output = Path.Combine(folder, "out.bin");
            string input = Image(new byte[10]);

            Assert.Contains("firmware.exe", Run(input, "V1", output, "64"));
            Assert.False(File.Exists(output));

            Assert.Contains("帧参数出错", Run(input, "V1", output, "10", "1"));
            Assert.False(File.Exists(output));

            // This size passes the first check but is not a multiple of 64, so it is warned about
            // yet still packed: 100 header bytes + 10 image bytes = 110.
            Assert.Contains("帧大小必须是64的整数倍", Run(input, "V1", output, "100", "1"));
            Assert.Equal(110, File.ReadAllBytes(output).Length);

            Assert.Contains("FileNotFoundException", Run(Path.Combine(folder, "none.bin"), "V1", output, "64", "1"));
            // A missing input prints the exception and leaves the earlier output file untouched.
            Assert.Equal(110, File.ReadAllBytes(output).Length);
        }
    }
}
