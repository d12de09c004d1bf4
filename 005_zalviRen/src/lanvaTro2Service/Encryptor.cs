/*
 * Turns strings into Base64 text of RC2-encrypted UTF-8 bytes and back again, using the key and IV
 * held in fields. Encrypt replaces the provider with a new one on each call. Decrypt uses
 * whichever provider is current, either the one created by the constructor or the one from the
 * last Encrypt.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;


/// <summary>
/// create an encryptor that encrypts user profile data so that it doesn't appear as plain text in 
/// urls passed between the client forms.  Data is also encrypted before write to cookie.
/// </summary>

namespace lanvaTro2Service
{
    /// <summary>
    /// Summary description for Encryptor.
    /// </summary>
    public class Encryptor
    {
        /// <summary>
        /// Set by the constructor and replaced by each Encrypt call. Decrypt needs it to be
        /// non-null.
        /// </summary>
        private RC2CryptoServiceProvider m_rc2 = null;

        private byte[] m_iv = { 0x00, 0x00, 0x00, 0x00,
                                0x00, 0x00, 0x00, 0x00 };
        private byte[] m_key = { 0x00, 0x00, 0x00, 0x00, 
                                 0x00, 0x00, 0x00, 0x00,
                                 0x00, 0x00, 0x00, 0x00,
                                 0x00, 0x00, 0x00, 0x00 };


        public Encryptor()
        {
            Initialise();
        }

        public string Encrypt(string stringToEncrypt)
        {
                        
            m_rc2 = new RC2CryptoServiceProvider();

            ICryptoTransform encryptor = m_rc2.CreateEncryptor(m_key,m_iv);

            MemoryStream memStream = new MemoryStream();
            CryptoStream cryptoWrite = new CryptoStream (memStream,encryptor,CryptoStreamMode.Write);   

            // The UTF-8 bytes are what get encrypted, so Decrypt must decode with UTF-8 as well.
            byte[] bytes = Encoding.UTF8.GetBytes(stringToEncrypt);
                
            cryptoWrite.Write(bytes,0,bytes.Length);
            // Writes the final padded block. Without it, the trailing bytes of the input would be
            // missing from the output.
            cryptoWrite.FlushFinalBlock();
            byte[] encryptedBytes = memStream.ToArray();
            return Convert.ToBase64String(encryptedBytes);

            
        }

        public string Decrypt(string stringToDecrypt)
        {
            byte[] encryptedBytes = Convert.FromBase64String(stringToDecrypt);

            ICryptoTransform decryptor = m_rc2.CreateDecryptor(m_key,m_iv);

            MemoryStream memStream = new MemoryStream(encryptedBytes);
            CryptoStream cryptoRead = new CryptoStream (memStream,decryptor,CryptoStreamMode.Read);          

            MemoryStream outBytes = new MemoryStream();
			
            // Reads one decrypted byte at a time until -1 marks the end of the stream.
            int bytes = cryptoRead.ReadByte();
            while (bytes != -1)
            {
                outBytes.WriteByte((byte)bytes);
                bytes = cryptoRead.ReadByte();
            }

            return Encoding.UTF8.GetString(outBytes.ToArray());           
        }

        private void Initialise()
        {
            m_rc2 = new RC2CryptoServiceProvider();
        }   
        
    }
}
