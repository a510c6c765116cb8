using System;
using System.IO;
using System.Text;
using SMTPClient.Objects;
using Xunit;

namespace SMTPClient.Tests
{
    public class EmailTests
    {
        private static Email NewEmailFile(out string sFolder, out string sFile)
        {
            sFolder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            sFile = sFolder + "EmailConfiguration.dat";
            Email email = new Email(sFile, "ALL");
            email.CheckDBAlreadyExists(sFolder, "EmailConfiguration.dat");
            return email;
        }

        [Fact]
        public void LoginIsDecryptedWithTheKeyOfEncryptionTxtElseTheDefaultKey()
        {
            string sCurrentDirectory = Environment.CurrentDirectory;
            Email email = NewEmailFile(out string sFolder, out string sFile);
            try
            {
                Environment.CurrentDirectory = sFolder;
                foreach (string sKey in new[] { AESEncryption.DEFAULT_AES_KEY, "0123456789ABCDEF" })
                {
                    if (sKey != AESEncryption.DEFAULT_AES_KEY)
                        File.WriteAllText(sFolder + "Encryption.txt", sKey + "\n");
                    AESEncryption aes = new AESEncryption();
                    aes.key = Encoding.ASCII.GetBytes(sKey);
                    using (FileStream fs = new FileStream(sFile, FileMode.Open))
                    {
                        fs.Seek(767, SeekOrigin.Begin);
                        fs.Write(aes.EncryptBytes(Encoding.ASCII.GetBytes("mailuser")));
                        fs.Seek(1022, SeekOrigin.Begin);
                        fs.Write(aes.EncryptBytes(Encoding.ASCII.GetBytes("s3cret")));
                    }
                    string sUsername = string.Empty;
                    string sPassword = string.Empty;
                    Assert.True(email.GetSMTPAuthorizationParameters(sFile, ref sUsername, ref sPassword));
                    Assert.Equal(("mailuser", "s3cret"), (sUsername.Split('\0')[0], sPassword.Split('\0')[0]));
                }
            }
            finally
            {
                Environment.CurrentDirectory = sCurrentDirectory;
            }
        }
    }
}
