/*
 * Hashes a file's contents with MD5 and returns the digest as a lowercase hexadecimal string.
 */
using System;
using System.IO; 
using System.Security.Cryptography;
using System.Text;

namespace SplitToHDDDS
{
    public class FileHash
    {
        public static string FileMD5(string strFile)
        {  
            string result = string.Empty;  
	        try
            { 
                byte[] bArray;
                // FileMode.Open requires the file to exist; any failure is printed and rethrown.
                using (FileStream fileStreamEx = new FileStream(strFile, FileMode.Open, FileAccess.Read))
                using (MD5CryptoServiceProvider mD5CryptoServiceProviderEx = new MD5CryptoServiceProvider())
                {
                    bArray = mD5CryptoServiceProviderEx.ComputeHash(fileStreamEx);
                }
                StringBuilder StringBuilderEx = new StringBuilder();
                for (int intLoop = 0; intLoop < bArray.Length; intLoop++)
		        {
                    // Each byte gives two lowercase hex digits, so byte 0x0A becomes "0a" and the
                    // 16-byte digest 32 characters.
                    StringBuilderEx.Append(bArray[intLoop].ToString("x2"));
		        }
                result = StringBuilderEx.ToString();
	        }
            catch(Exception ex)
            { 
                Console.WriteLine(ex.Message);
                // Rethrowing means callers never receive the empty initial result.
                throw;
            }
	        return result;  
        } 
    }
}
