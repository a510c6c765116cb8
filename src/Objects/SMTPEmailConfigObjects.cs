using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace SMTPClient.Objects
{


    /// <summary>
    /// Holds the fixed-size record type stored in the configuration file.
    /// </summary>
    public class EmailClassObjects
    {

        #region Variables
        /// <summary>
        ///  Email information transfering from the application to email configuration file
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct sEmailConfiguration
        {
            /// <summary>
            /// With 255-byte string fields and Pack 4, a record is 1536 bytes and record n starts
            /// at n × 1536. Changing field order, SizeConst or Pack moves every offset, including
            /// 767 and 1022 used for the credentials.
            /// </summary>
            public short iStatusFlag;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sParam_First;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sParam_Second;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sParam_Third;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sParam_Fourth;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sParam_Fifth;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string sReserved;
            public Int16 iReserved;

            public sEmailConfiguration(int i)
            {
                if (i == 0)
                {
                    sParam_First = "SE@MAILHOST.EXAMPLE";
                    sParam_Second = "0.0.0.0";
                    sParam_Third = "25";
                    sParam_Fourth = "";
                    sParam_Fifth = "";
                    sReserved = "";
                    iStatusFlag = 0;
                    iReserved = 0;
                }
                else
                {
                    sParam_First = "";
                    sParam_Second = "";
                    sParam_Third = "";
                    sParam_Fourth = "";
                    sParam_Fifth = "";
                    sReserved = "";
                    iStatusFlag = 0;
                    iReserved = 0;
                }
            }
        }
        #endregion
        public EmailClassObjects()
        {
        }
    }

    /// <summary>
    /// Wraps one FileStream. Open or Open_WithoutCreate must come before any read or write, and
    /// failures are reported through return values or isReady rather than exceptions.
    /// </summary>
    public class FilesUtils
    {
        FileStream fs;

        /// <summary>
        /// Opens the given filename for read and write
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public bool Open(string FileName)
        {
            bool bStatus = false;
            try
            {
                // FileShare.ReadWrite lets other handles, such as the writer of the file, keep it
                // open while this one reads or writes.
                fs = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                bStatus = true;
            }
            catch
            {
                bStatus = false;
            }

            return bStatus;
        }

        /// <summary>
        /// Open the file for read and write without creating it.
        /// If the file is not there then the first open fails
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public bool Open_WithoutCreate(string FileName)
        {
            bool bStatus = false;
            try
            {
                fs = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                bStatus = true;
            }
            catch
            {
                bStatus = false;
            }

            return bStatus;
        }

        /// <summary>
        /// This method writes the data into the disk.
        /// It serializes the given object into bytes and writes into the disk
        /// </summary>
        /// <param name="index"></param>
        /// <param name="WtStrObj"></param>
        /// <returns></returns>
        public bool Write(int index, object WtStrObj)
        {
            bool bStatus = false;
            try
            {
                // Record index × record size gives the byte position. Writing past the end extends
                // the file.
                int pos = index * Marshal.SizeOf(WtStrObj);
                //  Using the pos var as the offset, seek the within the file
                fs.Seek(pos, SeekOrigin.Begin);
                int rawdatasize = Marshal.SizeOf(WtStrObj);
                IntPtr buffer = Marshal.AllocHGlobal(rawdatasize);
                Marshal.StructureToPtr(WtStrObj, buffer, false);
                byte[] rawdata = new byte[rawdatasize];
                Marshal.Copy(buffer, rawdata, 0, rawdatasize);
                Marshal.FreeHGlobal(buffer);
                //  write the current file pointer with the size of the object
                fs.Write(rawdata, 0, Marshal.SizeOf(WtStrObj));
                bStatus = true;
            }
            catch
            {
            }

            return bStatus;
        }

        /// <summary>
        /// This method reads the data from the disk. The data will be serialized. This method converts
        /// the serialized stream to its corresponding object using PTRTOSTRUCTURE method.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="RdStrObj"></param>
        /// <returns></returns>
        public object Read(int index, object RdStrObj, ref bool isReady)
        {
            try
            {
                //### Reading ###
                Type RdStrObjType = RdStrObj.GetType();
                int pos = index * Marshal.SizeOf(RdStrObjType);
                //  Using the pos var as the offset, seek the within the file
                fs.Seek(pos, SeekOrigin.Begin);
                byte[] data = new byte[Marshal.SizeOf(RdStrObjType)];
                int bytesread = fs.Read(data, 0, Marshal.SizeOf(RdStrObjType));
                if (!(bytesread == Marshal.SizeOf(RdStrObjType)))
                {
                    throw (new Exception());
                }
                GCHandle Gch = GCHandle.Alloc(data, GCHandleType.Pinned);
                object obj = Marshal.PtrToStructure(Gch.AddrOfPinnedObject(),
                    RdStrObjType);
                Gch.Free();
                isReady = true;
                return obj;
            }
            catch
            {
                isReady = false;
                return RdStrObj;
            }
        }


        /// <summary>
        /// This method reads the data from the disk. The data will be serialized. This method converts
        /// the serialized stream to its corresponding object using PTRTOSTRUCTURE method.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="RdStrObj"></param>
        /// <returns></returns>
        public object ReadData(int index, object RdStrObj, ref bool isReady)
        {
            try
            {
                //### Reading ###
                Type RdStrObjType = RdStrObj.GetType();
                int pos = index * Marshal.SizeOf(RdStrObjType);
                //  Using the pos var as the offset, seek the within the file
                fs.Seek(pos, SeekOrigin.Begin);
                byte[] data = new byte[Marshal.SizeOf(RdStrObjType)];
                byte[] data1 = new byte[Marshal.SizeOf(RdStrObjType)];
                int bytesread = fs.Read(data, 0, Marshal.SizeOf(RdStrObjType));
                if (!(bytesread == Marshal.SizeOf(RdStrObjType)))
                {
                    throw (new Exception());
                }
                for (int i = 0; i < Marshal.SizeOf(RdStrObjType); i++)
                {
                    if (data[i] != 0)
                        data1[i] = data[i];
                    else
                        break;
                }
                GCHandle Gch = GCHandle.Alloc(data1, GCHandleType.Pinned);
                object obj = Marshal.PtrToStructure(Gch.AddrOfPinnedObject(),
                    RdStrObjType);
                Gch.Free();
                isReady = true;
                return obj;
            }
            catch
            {
                isReady = false;
                return null;
            }
        }

        /// <summary>
        /// This method reads the given number of bytes from the disk at the given offset.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="iOffset"></param>
        /// <param name="iSizeToRead"></param>
        /// <returns></returns>
        public byte[] ReadByByte(int index, int iOffset, int iSizeToRead, ref bool isReady)
        {
            try
            {
                //### Reading ###
                byte[] RspBuff = new byte[iSizeToRead];
                //  Using the offset, seek the within the file
                fs.Seek(iOffset, SeekOrigin.Begin);
                
                int bytesread = fs.Read(RspBuff, 0, iSizeToRead);
                if (!(bytesread == iSizeToRead))
                {
                    throw (new Exception());
                }
                isReady = true;
                return RspBuff;
            }
            catch
            {
                isReady = false;
                return null;
            }
        }

        /// <summary>
        /// This method reads the data from the disk. The data will be serialized. This method converts
        /// the serialized stream to its corresponding object using PTRTOSTRUCTURE method.
        /// </summary>
        /// <param name="RdStrObj"></param>
        /// <returns></returns>
        public object Read_NoSeek(object RdStrObj, ref bool isReady)
        {
            try
            {
                //### Reading ###
                Type RdStrObjType = RdStrObj.GetType();
                byte[] data = new byte[Marshal.SizeOf(RdStrObjType)];

                int bytesread = fs.Read(data, 0, Marshal.SizeOf(RdStrObjType));
                if (!(bytesread == Marshal.SizeOf(RdStrObjType)))
                {
                    throw (new Exception());
                }
                GCHandle Gch = GCHandle.Alloc(data, GCHandleType.Pinned);
                object obj = Marshal.PtrToStructure(Gch.AddrOfPinnedObject(),
                    RdStrObjType);
                Gch.Free();
                isReady = true;
                return obj;
            }
            catch
            {
                isReady = false;
                return RdStrObj;
            }
        }

        /// <summary>
        ///  This method reads the data from the disk. The data will be serialized. This method converts
        /// the serialized stream to its corresponding object using PTRTOSTRUCTURE method.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="RdStrObj"></param>
        /// <returns></returns>
        public object Read(int index, object RdStrObj)
        {
            bool isReady = false;
            return Read(index, RdStrObj, ref isReady);
        }

        /// <summary>
        /// Close file
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            bool bStatus = false;
            try
            {
                fs.Close();
                bStatus = true;
            }
            catch
            {
            }

            return bStatus;
        }
    }



    /// <summary>
    /// Each method opens and closes the file itself, so no handle is held between calls.
    /// </summary>
    public class SMTPEmailConfigObject
    {
        /// <summary>
        /// To set email send status in flag
        /// </summary>
        /// <param name="path">Email configration path</param>
        /// <param name="iEmailIndex">Specific email will be send</param>
        /// <returns></returns>
        public static bool SetEmailSendStatus(string path, int iEmailIndex)
        {
            FilesUtils objFilesUtils = new FilesUtils();
            bool bStatus = false;
            EmailClassObjects.sEmailConfiguration objEmailConfigration = new EmailClassObjects.sEmailConfiguration(iEmailIndex);
            if (objFilesUtils.Open(path))
            {
                bStatus = objFilesUtils.Write(iEmailIndex, objEmailConfigration);
            }
            objFilesUtils.Close();
            return bStatus;
        }

        /// <summary>
        /// Server file return the email configuration Information 
        /// </summary>
        /// <param name="path">Email configration path</param>
        /// <param name="iMax_Email_Index">Max email support</param>
        /// <param name="Status">Status of email sending</param>
        /// <returns></returns>
        public static List<EmailClassObjects.sEmailConfiguration> GetEmailConfiguration(string path, int iMax_Email_Index, ref bool Status)
        {
            FilesUtils objFilesUtils = new FilesUtils();
            List<EmailClassObjects.sEmailConfiguration> objEmailConfigration = new List<EmailClassObjects.sEmailConfiguration>();
            EmailClassObjects.sEmailConfiguration sEmailConfigurationObj = new EmailClassObjects.sEmailConfiguration(0);
            if (objFilesUtils.Open(path))
            {
                for (int iEmailIndex = 0; iEmailIndex < iMax_Email_Index; iEmailIndex++)
                {
                    sEmailConfigurationObj =
                        (EmailClassObjects.sEmailConfiguration)objFilesUtils.Read(iEmailIndex, new EmailClassObjects.sEmailConfiguration(iEmailIndex), ref Status);
                    objEmailConfigration.Add(sEmailConfigurationObj);
                }
            }
            objFilesUtils.Close();
            return objEmailConfigration;
        }

        /// <summary>
        /// Server file return the email configuration Information 
        /// </summary>
        /// <param name="path">Email configration path</param>
        /// <param name="iEmailIndex">Index of the email configuration to read</param>
        /// <param name="Status">Status of email sending</param>
        /// <returns></returns>
        public static EmailClassObjects.sEmailConfiguration GetEmailConfigurationByIndex(string path, int iEmailIndex, ref bool Status)
        {
            FilesUtils objFilesUtils = new FilesUtils();
            EmailClassObjects.sEmailConfiguration sEmailConfigurationObj = new EmailClassObjects.sEmailConfiguration(0);
            if (objFilesUtils.Open(path))
            {
                sEmailConfigurationObj =
                        (EmailClassObjects.sEmailConfiguration)objFilesUtils.Read(iEmailIndex, sEmailConfigurationObj, ref Status);
            }
            objFilesUtils.Close();
            return sEmailConfigurationObj;
        }

        public bool GetSMTPAuthorizationParameters(string path, ref string sUsername, ref string sPassword)
        {
            
            bool Status = false;
            AESEncryption objAESEncryption = new AESEncryption();
            int iSize = 255;
            // 767 = 2 + 3 × 255 is where sParam_Fourth of record 0 starts, and 767 + 255 = 1022 is
            // its sParam_Fifth. Both hold 255 bytes of cipher text.
            int iOffset = 767;
            sUsername = System.Text.Encoding.ASCII.GetString(objAESEncryption.DecryptBytes(
                GetEmailConfiguration(path, iSize, iOffset, ref Status)));
            iOffset = iOffset + iSize;
            sPassword = System.Text.Encoding.ASCII.GetString(objAESEncryption.DecryptBytes(
                GetEmailConfiguration(path, iSize, iOffset, ref Status)));

            // Status reflects only the password read.
            return Status;
        }

        public static byte[] GetEmailConfiguration(string path, int iSize, int iOffset, ref bool Status)
        {
            FilesUtils objFilesUtils = new FilesUtils();
            byte[] RspBuff = new byte[iSize];
            if (objFilesUtils.Open(path))
            {
                RspBuff =
                    objFilesUtils.ReadByByte(0, iOffset, iSize, ref Status) ?? RspBuff;
            }
            objFilesUtils.Close();
            return RspBuff;
        }
    }
}
