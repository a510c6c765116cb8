using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace SMTPClient
{
    /// <summary>
    /// AES-128 in CBC mode with no padding. EncryptBytes and DecryptBytes must use the same key and
    /// vector, so changing either makes previously stored cipher text unreadable.
    /// </summary>
    public class AESEncryption
    {
        public const int KEY_128BITS = 16;
        public const String ENCRYPTION_FILE = "Encryption.txt";
        public const String DEFAULT_AES_KEY = "CHANGE_ME_KEY_16";

        /// <summary>
        /// Environment.CurrentDirectory is the process working directory, so Encryption.txt is
        /// looked up relative to where the process was started.
        /// </summary>
        public String GetCurrentDirectory()
        {
            string sCurrentDirectory = Environment.CurrentDirectory;
            DirectoryInfo dirInfo = new DirectoryInfo(sCurrentDirectory);
            return dirInfo.FullName;
        }

        public byte[] key = new byte[KEY_128BITS];
        public byte[] vector = {0x00, 0x00, 0x00, 0x00,
                                0x00, 0x00, 0x00, 0x00,
                                0x00, 0x00, 0x00, 0x00,
                                0x00, 0x00, 0x00, 0x00,};
        /// <summary>
        /// Default constructor which opens the file "Encryption.txt" to read the key
        /// </summary>
        public AESEncryption()
        {
            key = GetAESKey();
        }

        ~AESEncryption()
        {
        }

        /// <summary>
        /// Creates the encryption key (128 bits) by either opening the "Encryption.txt" file 
        /// if present in the .exe directory or using the default key defined in this class
        /// </summary>
        /// <returns></returns>
        public byte[] GetAESKey()
        {
            byte[] keyDefault = new byte[KEY_128BITS];
            String fileName = Path.Combine(GetCurrentDirectory(), ENCRYPTION_FILE);
            int i;
            try
            {
                if (File.Exists(fileName))
                {
                    TextReader textReader = new StreamReader(fileName);
                    if (textReader == null)
                    {
                        textReader.Close();
                        throw new Exception();
                    }
                    else
                    {
                        // Each of the first 16 characters becomes one key byte. A missing or
                        // shorter line, or a character above 255, throws, and the catch below uses
                        // the default key instead.
                        String keyLine = textReader.ReadLine();
                        for (i = 0; i < KEY_128BITS; i++)
                            keyDefault[i] = Convert.ToByte(keyLine[i]);
                    }
                    textReader.Close();
                }
                else
                {
                    for (i = 0; i < KEY_128BITS; i++)
                        keyDefault[i] = Convert.ToByte(DEFAULT_AES_KEY[i]);
                }
            }
            catch
            {
                // All 16 bytes are overwritten, so a partly read file key is never mixed with the
                // default.
                for (i = 0; i < KEY_128BITS; i++)
                    keyDefault[i] = Convert.ToByte(DEFAULT_AES_KEY[i]);
            }
            return keyDefault;
        }

        /// <summary>
        /// This method is used to encrypt the data
        /// </summary>
        /// <param name="message">byte array to encrypt</param>
        /// <returns>encrypted byte array</returns>
        public byte[] EncryptBytes(byte[] message)
        {
            int i = 0;
            if (message == null || message.Length == 0)
                return message;
            MemoryStream mStream = new MemoryStream();
            Rijndael Algorithm = Rijndael.Create();

            if (Algorithm == null)
                throw new ArgumentNullException();

            // For example, 20 bytes give dvsr 4 and a 32-byte array. When the length is already a
            // multiple of 16, the array gets a spare block, but the loop below leaves i at the
            // length, so only the real bytes are encrypted.
            int dvsr = message.Length % KEY_128BITS;
            byte[] array = new byte[message.Length + (KEY_128BITS - dvsr)];
            Buffer.BlockCopy(message, 0, array, 0, message.Length);

            Algorithm.Key = key;
            Algorithm.IV  = vector;
            Algorithm.Mode = CipherMode.CBC;
            Algorithm.Padding = PaddingMode.None;

            i = message.Length;
            // PaddingMode.None needs whole blocks, so the tail is filled with zeros. After
            // decryption, the caller cuts the text at the first '\0'.
            while (i % KEY_128BITS != 0)
            {
                array[i++] = 0;
            }

            using (CryptoStream cStream = new CryptoStream(mStream, Algorithm.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cStream.Write(array, 0, i);
                cStream.FlushFinalBlock();
                cStream.Close();
                return mStream.ToArray();
            }
        }

        /// <summary>
        /// Drops trailing zero bytes. An all-zero array comes back empty because FindLastIndex
        /// returns -1.
        /// </summary>
        public static byte[] TrimEnd(byte[] array)
        {
            int lastIndex = Array.FindLastIndex(array, b => b != 0);

            Array.Resize(ref array, lastIndex + 1);
            return array;
        }

        /// <summary>
        /// Helper function to convert byte array to Hex string
        /// </summary>
        /// <param name="data">byte array to convert into hex string</param>
        /// <returns>hex value in string</returns>
        private string ByteArrayToHexString(byte[] data)
        {
            return data == null ? String.Empty : BitConverter.ToString(data).Replace("-", String.Empty);
        }
        /// <summary>
        /// This method is used to decrypt the data
        /// </summary>
        /// <param name="bMessage">byte array to decrypt</param>
        /// <returns>decrypted byte array</returns>
        public byte[] DecryptBytes(byte[] bMessage)
        {
            // The input is a fixed-size field whose unused tail is zero, and an all-zero field
            // returns empty here. After trimming, the length is rounded up to whole blocks, for
            // example 37 bytes to 48.
            byte[] message = bMessage == null ? null : TrimEnd(bMessage);

            if (message == null || message.Length == 0)
                return message;
            // TrimEnd also takes the zero bytes that end the cipher text itself: give back whole blocks
            Array.Resize(ref message, (message.Length + KEY_128BITS - 1) / KEY_128BITS * KEY_128BITS);
            // The stream wraps message itself, so the decrypted bytes are written over the same
            // array and ToArray returns its full rounded length. If decryption throws, the catch
            // keeps whatever the array holds at that point.
            MemoryStream mStream = new MemoryStream(message);
            Rijndael Algorithm = Rijndael.Create();

            if (Algorithm == null)
                throw new ArgumentNullException();
            try
            {

                Algorithm.Key = key;
                Algorithm.IV = vector;
                Algorithm.Mode = CipherMode.CBC;
                Algorithm.Padding = PaddingMode.None;

                using (CryptoStream cStream = new CryptoStream(mStream, Algorithm.CreateDecryptor(), CryptoStreamMode.Write))
                {                    
                    cStream.Write(message, 0, message.Length);
                    cStream.FlushFinalBlock();
                    cStream.Close();
                }
            }
            catch
            {
            }
            return mStream.ToArray();
        }
    }
}
