/*
 * Creates a 72-byte key file holding a fixed header, 32 random secret bytes and a SHA-256 checksum
 * of the first 40 bytes, and later reads it back to turn a password into a combined credential.
 * Combine checks the file's length, header and checksum before using the secret as an HMAC-SHA256
 * key over a fixed label plus the password, returning a prefixed Base64 string. Buffers holding
 * the secret are cleared after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalviDex {
    internal static class KeyFileSecurity {
        static readonly byte[] Magic=Encoding.ASCII.GetBytes("SDXKEY01");
        public static void Create(string path){
            byte[] value=new byte[72]; // 8-byte magic + 32-byte secret + 32-byte checksum
            Buffer.BlockCopy(Magic,0,value,0,8);
            byte[] secret=new byte[32];
            using(var random=RandomNumberGenerator.Create())random.GetBytes(secret);
            Buffer.BlockCopy(secret,0,value,8,32);
            using(var sha=SHA256.Create())Buffer.BlockCopy(sha.ComputeHash(value,0,40),0,value,40,32);
            // CreateNew makes the call throw if the file already exists, so an existing key file
            // is never overwritten.
            using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.Write(value,0,value.Length);
            Array.Clear(secret,0,secret.Length);Array.Clear(value,0,value.Length);
        }
        public static string Combine(string password,string path){
            if(string.IsNullOrEmpty(password))throw new ArgumentException("Password is required.");
            byte[] value=new byte[72];
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
                if(stream.Length!=value.Length)throw new InvalidDataException("Invalid key file.");
                int read=0;while(read<value.Length){int n=stream.Read(value,read,value.Length-read);if(n==0)throw new InvalidDataException("Incomplete key file.");read+=n;}
            }
            try{
                if(value.Length!=72)throw new InvalidDataException("Invalid key file.");
                // Header and checksum differences are OR-ed into one value, so every byte is
                // compared and a single check at the end decides.
                int diff=0;for(int i=0;i<8;i++)diff|=value[i]^Magic[i];
                byte[] expected;using(var sha=SHA256.Create()){expected=sha.ComputeHash(value,0,40);for(int i=0;i<32;i++)diff|=expected[i]^value[40+i];Array.Clear(expected,0,expected.Length);}
                if(diff!=0)throw new InvalidDataException("Invalid or damaged key file.");
                byte[] secret=new byte[32];Buffer.BlockCopy(value,8,secret,0,32);
                try{using(var mac=new HMACSHA256(secret))return "SDXKEY1:"+Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes("DalviDex keyfile v1\0"+password)));}
                finally{Array.Clear(secret,0,secret.Length);}
            }finally{Array.Clear(value,0,value.Length);}
        }
    }
}
