/*
 * Turns a raw binary into a firmware upgrade image. Main reads the input file, sums its bytes into
 * a 32-bit total and gets a checksum from CRC32.GetCRC32. It then writes one frame-sized header
 * block followed by the unchanged file bytes to the output path. Arguments are positional: input
 * file, version, output file, frame size and firmware type. The file helpers print exceptions to
 * the console instead of throwing; a null from the byte reader makes Main stop.
 */
using System;
using System.IO;

namespace FirmWare
{
    class Program
    {
        /// <summary>
        /// Holds the input image for Main: its bytes, their length and their wrapping byte sum.
        /// </summary>
        private class OriginalFileInfor
        {
            public uint fileSum;
            public int fileSize;
            public byte[] fileData;
        }

        /// <summary>
        /// Allocates a buffer the size of the stream and reads it with a single Read call.
        /// filelength is set only on success; on an exception it keeps its old value and null is
        /// returned.
        /// </summary>
        private static byte[] ReadFile(string fileName, ref int filelength)
        {
            try
            {
                using FileStream fileStream = new FileStream(fileName, FileMode.Open);

                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, (int)fileStream.Length);
                filelength = (int)fileStream.Length;
                fileStream.Close();
                return buffer;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
            }
            return null;
        }
        /// <summary>
        /// Reads the whole file as text through a StreamReader, returning null after printing any
        /// exception.
        /// </summary>
        private static string ReadFile(string fileName)
        {
            string strData = string.Empty;
            try
            {
                using FileStream fileStream = new FileStream(fileName, FileMode.Open);
                StreamReader sr = new StreamReader(fileStream);

                strData = sr.ReadToEnd();
                sr.Close();
                fileStream.Close();
                return strData;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
            }
            return null;
        }


        /// <summary>
        /// FileMode.Create truncates an existing file, so the data replaces it rather than being
        /// appended.
        /// </summary>
        private static void WriteFile(string fileName, byte[] data)
        {
            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Create);
                fileStream.Write(data, 0, data.Length);
                fileStream.Close();
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
            }
        }

        private static void WriteFile(string fileName, string data)
        {
            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Create);
                StreamWriter sw = new StreamWriter(fileStream);

                sw.Write(data);
                sw.Flush();
                sw.Close();
                fileStream.Close();
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
            }
        }
        /// <summary>
        /// Emits two lowercase hex digits per byte, so [0x0A, 0xFF] gives "0aff"; null input gives
        /// an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes) // 0xae00cf => "ae00cf"
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                System.Text.StringBuilder strB = new System.Text.StringBuilder();

                foreach (byte b in bytes)
                {
                    strB.Append(b.ToString("x2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }
        static void Main(string[] args)
        {
            OriginalFileInfor originalFile = new OriginalFileInfor();
            string fileName = "project.bin";
            string upgradeVersion, outputFilePath;//生成文件路径
            int perFramSize = 512, fileType = 0;                  //frame size must be multiple of 64(定义每一帧大小)
            if (args.Length > 4)
            {
                fileName = args[0];
                upgradeVersion = args[1];
                outputFilePath = args[2];
                // The frame must hold the 36 header bytes, or the header and frame count can't be made.
                if (!int.TryParse(args[3], out perFramSize) || perFramSize < 36)
                {
                    Console.WriteLine("帧参数出错");
                    return;
                }
                // This check and the multiple-of-64 check only print a message; execution
                // continues with the given size.
                if (perFramSize > 1024)
                {
                    Console.WriteLine("帧长度不能超过1024");
                }
                if (perFramSize%64 != 0)
                {
                    Console.WriteLine("帧大小必须是64的整数倍");
                }

                // On a failed parse TryParse leaves fileType at 0, and the build still goes ahead.
                if (!int.TryParse(args[4], out fileType))
                {
                    Console.WriteLine("固件类型异常");
                }
            }
            else
            {
                Console.WriteLine("firmware.exe 原始文件 升级版本 升级文件名 帧大小 固件类型");
                return;
            }

            originalFile.fileSize = 0;
            originalFile.fileData = ReadFile(fileName, ref originalFile.fileSize);
            if (originalFile.fileData == null)
            {
                return;
            }

            //step1 : calc normal sum
            if (originalFile.fileData != null && originalFile.fileSize > 0)
            {
                // The uint sum wraps modulo 2^32; for bytes 0xFF and 0x01 it is 0x100.
                originalFile.fileSum = 0;
                for (int i = 0; i < originalFile.fileSize; i++)
                {
                    originalFile.fileSum += originalFile.fileData[i];
                }
            }

            // The buffer holds one whole header frame followed by the file, for example 512 + 1000
            // = 1512 bytes. The header uses only the first 36 bytes, and the rest of that frame
            // stays zero.
            byte[] fileData = new byte[originalFile.fileSize + perFramSize];                   //增加了一帧头数据
            Array.Clear(fileData, 0, fileData.Length);

            using FileStream fs = new FileStream(outputFilePath, FileMode.Create);

            // The version is encoded with Encoding.Default. Only its first 12 bytes are kept, in
            // bytes 2–13, and shorter text leaves the rest zero.
            byte[] versionArry = System.Text.Encoding.Default.GetBytes(upgradeVersion);

            int cnt = 0;

            fileData[cnt++] = 0x55;
            fileData[cnt++] = 0xaa;
            Array.Copy(versionArry, 0, fileData, cnt, Math.Min(versionArry.Length, 12));//length of version is 12byte

            cnt += 12;
            fileData[cnt++] = (byte)fileType;           //0表示静态，1 表示动态
            // Skips the five bytes 15–19, which stay zero, so the CRC starts at byte 20.
            cnt += 5;

            //step2 : calc crc
            uint crc = CRC32.GetCRC32(originalFile.fileData, originalFile.fileSize);//original file crc

            // The CRC, size and sum are each stored big-endian in bytes 20–23, 24–27 and 28–31.
            fileData[cnt++] = ((byte)(crc >> 24));
            fileData[cnt++] = ((byte)(crc >> 16));
            fileData[cnt++] = ((byte)(crc >> 8));
            fileData[cnt++] = ((byte)(crc));

            fileData[cnt++] = ((byte)(originalFile.fileSize >> 24));
            fileData[cnt++] = ((byte)(originalFile.fileSize >> 16));
            fileData[cnt++] = ((byte)(originalFile.fileSize >> 8));
            fileData[cnt++] = ((byte)(originalFile.fileSize));

            fileData[cnt++] = ((byte)(originalFile.fileSum >> 24));
            fileData[cnt++] = ((byte)(originalFile.fileSum >> 16));
            fileData[cnt++] = ((byte)(originalFile.fileSum >> 8));
            fileData[cnt++] = ((byte)(originalFile.fileSum));

            // The frame size is stored in two big-endian bytes, so 512 becomes 0x02 0x00.
            fileData[cnt++] = ((byte)(perFramSize >> 8)); //frame size must be multiple of 64
            fileData[cnt++] = ((byte)(perFramSize));
            
            // Ceiling division over the file data only, not counting the header frame: 1000 / 512
            // gives 1 with remainder 488, so frameCount becomes 2.
            ushort frameCount = (ushort)(originalFile.fileSize / perFramSize);

            if((originalFile.fileSize % perFramSize)>0)
            {
                frameCount++;
            }

            fileData[cnt++] = ((byte)(frameCount >> 8));
            fileData[cnt++] = ((byte)(frameCount));

            //step3: copy original file!
            Array.Copy(originalFile.fileData, 0, fileData,  perFramSize, originalFile.fileSize);

            // The header frame is written first, then the file bytes that were copied in at offset
            // perFramSize.
            fs.Write(fileData, 0, originalFile.fileSize + perFramSize);
            //End!
            fs.Close();
        }
    }
}
