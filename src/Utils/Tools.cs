/*
 * Static helpers, mostly extension methods: resizing a photo to a JPEG of a given width, mapping
 * Cyrillic capitals to look-alike Latin letters, picking out Cyrillic capitals that have no such
 * look-alike, AES-encrypting a string to Base64, and rendering text as a PNG QR code. Both
 * Cyrillic helpers upper-case their input first. They rely on the static map and the
 * restricted-letter string, which share no letters. The other methods are independent of each
 * other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Drawing.Imaging;
using TelnoLio.IKS.Models;
using System.Drawing;
using QRCoder;

namespace TelnoLio.IKS.Utils
{
    public static class Tools
    {
        /// <summary>
        /// Each key is a Cyrillic capital whose printed shape matches the Latin capital it maps to.
        /// </summary>
        private static readonly Dictionary<char, char> NumCharsMapCyrToLat = new Dictionary<char, char>()
        {
            {'А', 'A'}, {'В', 'B'}, {'Е', 'E'}, {'К', 'K'},
            {'М', 'M'}, {'Н', 'H'}, {'О', 'O'}, {'Р', 'P'},
            {'С', 'C'}, {'Т', 'T'}, {'У', 'Y'}, {'Х', 'X'}
        };

        public static byte[] TransformPhoto(this byte[] photoSource, int photoWidth)
        {
            byte[] result = null;
            try
            {
                using (MemoryStream memoryStreamSource = new MemoryStream(photoSource))
                {
                    using System.Drawing.Image imgSource = System.Drawing.Image.FromStream(memoryStreamSource);
                    // The height keeps the aspect ratio using integer division: an 800×600 source
                    // at width 200 gives 600*200/800 = 150.
                    int photoTargetHeigt = imgSource.Height * photoWidth / imgSource.Width;

                    using var resizedPhoto = new Bitmap(photoWidth, photoTargetHeigt);
                    resizedPhoto.MakeTransparent(System.Drawing.Color.Black);
                    using var canvas = System.Drawing.Graphics.FromImage(resizedPhoto);
                    canvas.Clear(System.Drawing.Color.FromArgb(0, 255, 255, 255)); // transparent
                    canvas.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    canvas.DrawImage(imgSource, 0, 0, photoWidth, photoTargetHeigt);
                    canvas.Flush();

                    using (MemoryStream memoryStreamTarget = new MemoryStream())
                    {
                        resizedPhoto.Save(memoryStreamTarget, ImageFormat.Jpeg);
                        result = memoryStreamTarget.ToArray();
                    }
                }
            }
            catch { }
            // Any failure, such as bytes that are not an image or a width that yields a zero-size
            // bitmap, leaves result null.
            return result;
        }
        /// <summary>
        /// Upper-cases the whole input, so the output is always upper case; mapped letters are
        /// swapped and all others pass through. For example, "авс1" gives "ABC1". Null or empty
        /// input is returned unchanged.
        /// </summary>
        public static string TranslitirateToLat(this string token)
        {
            if(string.IsNullOrEmpty(token))
            {
                return token;
            }
            else
            {
                string result = string.Empty;
                string tokenUp = token.ToUpper();
                foreach (var ch in tokenUp)
                {
                    if (NumCharsMapCyrToLat.ContainsKey(ch))
                    {
                        result += NumCharsMapCyrToLat[ch].ToString();
                    }
                    else
                    {
                        result += ch.ToString();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Cyrillic capitals, none of which appear in the map above; Ё is in neither.
        /// </summary>
        public static readonly string RestrictedCyrillicSymbolsUppedCase = "ЙЦГШЩЗЪФЫПЛДЖЭЯЧИЬБЮ";
        /// <summary>
        /// Returns the restricted letters of the upper-cased input in their original order, keeping
        /// repeats, so "Пёс" gives "П". Null or empty input gives an empty string.
        /// </summary>
        public static string GetRestrictedCyrillicSymbols(string token)
        {
            StringBuilder result = new StringBuilder();
            if (!string.IsNullOrEmpty(token))
            {
                string tokenUp = token.ToUpper();
                foreach (var ch in tokenUp)
                {
                    if(RestrictedCyrillicSymbolsUppedCase.Contains(ch))
                    {
                        result.Append(ch);
                    }
                }
                return result.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The UTF-8 bytes of cipherKey are used as the key, so they must be 16, 24 or 32 bytes
        /// long or creating the encryptor throws; the result is the Base64 of the padded
        /// ciphertext.
        /// </summary>
        public static string AesEncrypt(string res, string cipherKey)
        {
            var plainBytes = Encoding.UTF8.GetBytes(res);
            var keyBytes = Encoding.UTF8.GetBytes(cipherKey);

            using (var crypto = new RijndaelManaged() { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7, KeySize = 128 })
            using (var encrypter = crypto.CreateEncryptor(keyBytes, null))
            {
                var encryptedBytes = encrypter.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                return Convert.ToBase64String(encryptedBytes);
            }
        }

        /// <summary>
        /// Uses error-correction level L. GetGraphic(6) draws six pixels per module, and the image
        /// is returned as PNG bytes.
        /// </summary>
        public static byte[] GenerateQr(string dataMessage)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(dataMessage, QRCodeGenerator.ECCLevel.L, false, false))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                using (Bitmap qrCodeImage = qrCode.GetGraphic(6))
                using(MemoryStream bitmapStream = new MemoryStream())
                {
                    qrCodeImage.Save(bitmapStream, System.Drawing.Imaging.ImageFormat.Png);
                    return bitmapStream.ToArray();
                }
            }
        }
    }
}
