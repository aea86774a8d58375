/*
 * Helpers used across the plugin: string encryption for stored settings, recording the last
 * downloaded table through Storage, deflate compression, JSON wrappers, a screen snapshot with a
 * 3×3 blur for controls, and small checks for text, network and links. Encrypt and Decrypt form a
 * pair. Encrypt reverses the text, derives a key from a fixed passphrase and a fresh random salt,
 * encrypts with Rijndael in CBC mode using a 256-bit block, and emits base64 of salt, IV and
 * ciphertext. Decrypt splits that layout and undoes each step. GaussianBlur builds a kernel and
 * hands it to Conv3x3, which writes the filtered pixels back into the given bitmap.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Newtonsoft.Json;
using System.Drawing;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace RalraLio.core
{
    class Utils
    {
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        const int Keysize = 256;
        const String mSalt = "@magicTelsavan#";

        // This constant determines the number of iterations for the password bytes generation function.
        const int DerivationIterations = 1000;
        /// <summary>
        /// The output is 32 bytes of salt, then 32 bytes of IV, then the ciphertext, all base64
        /// encoded. Because salt and IV are random, the same input gives a different string on
        /// every call. For example, an empty string pads to one 32-byte block, which makes 96
        /// bytes, or 128 base64 characters.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            string passPhrase = mSalt;      // Can be any string

            // reverse we don't know 动态库里怎么存
            String toEncrypt = plainText;
            // Characters are reversed before encryption and Decrypt reverses them again, so a
            // round trip returns the original text.
            char[] array = toEncrypt.ToCharArray();
            Array.Reverse(array);
            toEncrypt = new string(array);

            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(toEncrypt);
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                // Rfc2898 with 1000 iterations turns the passphrase and the salt into a 32-byte
                // key.
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block is a Rijndael setting outside AES, so the IV must be 32
                    // bytes. That is why the IV comes from the same 32-byte generator as the salt.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the padded last block before the memory
                                // stream's bytes are taken.
                                cryptoStream.FlushFinalBlock();
                                var cipherTextBytes = saltStringBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Splits the decoded bytes at offsets 32 and 64 into salt, IV and ciphertext, then
        /// rebuilds the same key from the passphrase and salt. Input that is not base64 throws
        /// FormatException. Bytes not produced by Encrypt usually fail padding removal with a
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            string passPhrase = mSalt;
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The buffer is as long as the ciphertext. That is enough because
                                // PKCS7 makes the ciphertext longer than the plaintext. Only
                                // decryptedByteCount bytes are decoded.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();

                                //reverse string we don't know 动态库里怎么存
                                char[] array = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).ToCharArray();
                                Array.Reverse(array);
                                return new string(array);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Used for both salt and IV, each 32 bytes, freshly drawn on every Encrypt.
        /// </summary>
        static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[Keysize / 8];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
        /// <summary>
        /// Saves all three values and then commits them. If any step throws, Reload drops the
        /// uncommitted values so memory matches the stored settings, and false is returned.
        /// </summary>
        public static bool RecordLastDownload(string datasetName, string datasetId, string displayType)
        {
            try
            {
                Storage.Save(StorageKey.LastDownloadTableId, datasetId);
                Storage.Save(StorageKey.LastDownloadTableName, datasetName);
                Storage.Save(StorageKey.LastDownloadDisplayType, displayType);
                Storage.Persist();
                return true;
            }
            catch
            {
                Storage.Reload();
                return false;
            }
        }
        /// <summary>
        /// Succeeds only when all three entries read back on this machine. When it returns false,
        /// the ref arguments may be partly filled.
        /// </summary>
        public static bool GetLastDownload(ref string datasetName, ref string datasetId, ref string displayType)
        {
            bool valNameRead = Storage.Get(StorageKey.LastDownloadTableName, ref datasetName);
            bool valIdRead = Storage.Get(StorageKey.LastDownloadTableId, ref datasetId);
            bool valDTypeRead = Storage.Get(StorageKey.LastDownloadDisplayType, ref displayType);
            return valNameRead && valIdRead && valDTypeRead;
        }
        /// <summary>
        /// Writes the text as UTF-8 through a deflate stream into memory. Finish must run before
        /// reading, so that the final compressed block and trailer are in the buffer. The stream is
        /// then rewound and copied out whole. A null input gives a null output.
        /// </summary>
        public static byte[] CompressString(string text)
        {
            if (text == null)
                return null;

            using (Stream input = new MemoryStream())
            {
                using (var compressorStream = new DeflaterOutputStream(input))
                using (var writer = new StreamWriter(compressorStream))
                {
                    writer.Write(text);
                    writer.Flush();

                    compressorStream.Finish();

                    byte[] output = new byte[input.Length];
                    input.Seek(0, SeekOrigin.Begin);
                    input.Read(output, 0, output.Length);

                    return output;
                }
            }
        }
        /// <summary>
        /// The inverse of CompressString. The reader decodes UTF-8 unless a byte order mark says
        /// otherwise. Bytes that are not a deflate stream make ReadToEnd throw.
        /// </summary>
        public static string DecompressString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            using (Stream input = new MemoryStream(bytes))
            {
                using (var decompressorStream = new InflaterInputStream(input))
                using (var reader = new StreamReader(decompressorStream))
                {
                    var unzippedResult = reader.ReadToEnd();
                    return unzippedResult;
                }
            }
        }
        /// <summary>
        /// Any exception from Json.NET becomes false, and serializedString keeps its previous
        /// value.
        /// </summary>
        public static bool Serialize(Object obj, ref string serializedString)
        {
            try
            {
                serializedString = JsonConvert.SerializeObject(obj);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On failure obj keeps its previous value rather than being reset.
        /// </summary>
        public static bool Deserialize<T>(string serializedString, ref T obj)
        {
            try
            {
                obj = JsonConvert.DeserializeObject<T>(serializedString);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies whatever is currently on screen over the control's client area, so any window on
        /// top of it appears in the image. The bitmap takes the control's outer Size, but only the
        /// client rectangle is copied into it from the top-left corner.
        /// </summary>
        public static Bitmap TakeSnapshot(Control ctl)
        {
            Bitmap theSnapshot = new Bitmap(ctl.Size.Width, ctl.Size.Height);
            using (Graphics g = Graphics.FromImage(theSnapshot))
            {
                g.CopyFromScreen(ctl.PointToScreen(ctl.ClientRectangle.Location), new Point(0, 0), ctl.ClientRectangle.Size);
            }
            return theSnapshot;
        }
        /// <summary>
        /// The edge cells are 2 and the center is nWeight. Factor nWeight + 12 equals the weight
        /// sum when the four corners are 1, since 4×1 + 4×2 + nWeight = nWeight + 12, so brightness
        /// is kept. For example, nWeight 4 divides by 16. nWeight -12 gives Factor 0, and Conv3x3
        /// then returns false.
        /// </summary>
        public static bool GaussianBlur(Bitmap b, int nWeight)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(1);
            m.Pixel = nWeight;
            m.TopMid = m.MidLeft = m.MidRight = m.BottomMid = 2;
            m.Factor = nWeight + 12;

            return Conv3x3(b, m);

        }
        /// <summary>
        /// Applies the 3×3 kernel to every pixel except a one-pixel border. It reads from a clone,
        /// so pixels already filtered never feed later ones. Both bitmaps are locked as 24-bit,
        /// with three bytes per pixel in B, G, R order. When Factor is zero it returns false and
        /// leaves the bitmap unchanged.
        /// </summary>
        private static bool Conv3x3(Bitmap b, ConvMatrix m)
        {
            // Avoid divide by zero errors
            if (0 == m.Factor)
                return false;

            Bitmap bSrc = (Bitmap)b.Clone();

            // GDI+ still lies to us - the return format is BGR, NOT RGB. 
            System.Drawing.Imaging.BitmapData bmData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bmSrc = bSrc.LockBits(new Rectangle(0, 0, bSrc.Width, bSrc.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb); ;
            int stride = bmData.Stride;
            // stride2 reaches the bottom row of the 3×3 window, two rows below its top row.
            int stride2 = stride * 2;
            IntPtr Scan0 = bmData.Scan0;
            IntPtr SrcScan0 = bmSrc.Scan0;

            unsafe
            {
                byte* p = (byte*)(void*)Scan0;
                byte* pSrc = (byte*)(void*)SrcScan0;

                // After the inner loop has moved width - 2 pixels, nOffset jumps to the next row's
                // start. For width 10 and stride 32, the loop moves 24 bytes and nOffset is 32 + 6
                // - 30 = 8, which makes exactly one stride.
                int nOffset = stride + 6 - b.Width * 3;
                int nWidth = b.Width - 2;
                int nHeight = b.Height - 2;

                int nPixel;

                // p and pSrc point at the top-left byte of the current 3×3 window. The result goes
                // to the window's center, one row down (stride) and one pixel across (3 bytes).
                for (int y = 0; y < nHeight; ++y)
                {
                    for (int x = 0; x < nWidth; ++x)
                    {
                        // Byte 2 of each pixel is red, so this pass writes red into p[5 + stride],
                        // the center pixel's red byte, and the next two passes do green (byte 1)
                        // and blue (byte 0). Each sum is divided by Factor with integer
                        // truncation, shifted by Offset and clamped to 0–255.
                        nPixel = ((((pSrc[2] * m.TopLeft) + (pSrc[5] * m.TopMid) + (pSrc[8] * m.TopRight) +
                            (pSrc[2 + stride] * m.MidLeft) + (pSrc[5 + stride] * m.Pixel) + (pSrc[8 + stride] * m.MidRight) +
                            (pSrc[2 + stride2] * m.BottomLeft) + (pSrc[5 + stride2] * m.BottomMid) + (pSrc[8 + stride2] * m.BottomRight)) / m.Factor) + m.Offset);

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        p[5 + stride] = (byte)nPixel;

                        nPixel = ((((pSrc[1] * m.TopLeft) + (pSrc[4] * m.TopMid) + (pSrc[7] * m.TopRight) +
                            (pSrc[1 + stride] * m.MidLeft) + (pSrc[4 + stride] * m.Pixel) + (pSrc[7 + stride] * m.MidRight) +
                            (pSrc[1 + stride2] * m.BottomLeft) + (pSrc[4 + stride2] * m.BottomMid) + (pSrc[7 + stride2] * m.BottomRight)) / m.Factor) + m.Offset);

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        p[4 + stride] = (byte)nPixel;

                        nPixel = ((((pSrc[0] * m.TopLeft) + (pSrc[3] * m.TopMid) + (pSrc[6] * m.TopRight) +
                            (pSrc[0 + stride] * m.MidLeft) + (pSrc[3 + stride] * m.Pixel) + (pSrc[6 + stride] * m.MidRight) +
                            (pSrc[0 + stride2] * m.BottomLeft) + (pSrc[3 + stride2] * m.BottomMid) + (pSrc[6 + stride2] * m.BottomRight)) / m.Factor) + m.Offset);

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        p[3 + stride] = (byte)nPixel;

                        p += 3;
                        pSrc += 3;
                    }
                    p += nOffset;
                    pSrc += nOffset;
                }
            }

            // Both locks are released before the clone is disposed, and the filtered pixels stay
            // in b.
            b.UnlockBits(bmData);
            bSrc.UnlockBits(bmSrc);
            bSrc.Dispose();

            return true;
        }
        /// <summary>
        /// True if any character is in Unicode's OtherLetter category. That covers CJK ideographs
        /// but also other scripts without letter case, such as kana, Hangul or Arabic. A null value
        /// throws.
        /// </summary>
        public static bool HasChinese(string value)
        {
            return value.Any(c => char.GetUnicodeCategory(c) ==
                                  System.Globalization.UnicodeCategory.OtherLetter);
        }
        /// <summary>
        /// Reports only that some network interface is up, not that the server can be reached.
        /// </summary>
        public static bool IsNetworkAlive()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        /// <summary>
        /// A 24-hour pattern with seconds and no time zone.
        /// </summary>
        public static string GetSupportedDateTimeFormat()
        {
            return "yyyy-MM-dd HH:mm:ss";
        }
        /// <summary>
        /// Opens the link in the user's browser; where none can be started, the link is shown so
        /// it can be copied.
        /// </summary>
        public static void OpenURL(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                MessageBox.Show(url, "请在浏览器中打开", MessageBoxButtons.OK);
            }
        }
    }
}
