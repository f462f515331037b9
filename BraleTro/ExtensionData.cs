/*
 * Keeps the current user's extension and a user URI hash in static fields. They are filled either
 * from a given extension or from the local connector's status endpoint. CurrentLoggingDirectory
 * uses the hash as the device folder name for logs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BraleTro;

namespace BraleTro
{
    public static class ExtensionData
    {
        public static string RalvirexExt;
        public static string UserUriHash;

        public static void SetExtensionData(string extension)
        {
            // Hashes the value as passed, so a sip: prefix is part of the hash but is stripped
            // from RalvirexExt.
            UserUriHash = ComputeSHA1(extension);
            RalvirexExt = extension.Replace("sip:", string.Empty);
        }

        public static void LoadExtensionDataFromConnector()
        {
            using (var client = new HttpClient())
            {
                string response = null;
                try
                {
                    // Blocks on .Result; a failed request or bad JSON is caught below, leaving
                    // both fields at their earlier values.
                    response = client.GetStringAsync(SkyperConfig.HttpPrefix + "get/status").Result;
                    if (response != null)
                    {
                        dynamic r = JsonConvert.DeserializeObject(response);
                        // Reads Connector.userUriHash and Lync.userUri from the status JSON.
                        UserUriHash = r.Connector.userUriHash;
                        RalvirexExt = r.Lync.userUri;
                    }
                   
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex);
                }
            }
        }

        static string ComputeSHA1(string extension)
        {
            using (SHA1 sha1Hash = SHA1.Create())
            {
                //From String to byte array
                byte[] data = sha1Hash.ComputeHash(Encoding.UTF8.GetBytes(extension));
                var sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data  
                // and format each one as a hexadecimal string. 
                foreach (var t in data)
                {
                    sBuilder.Append(t.ToString("x2"));
                }

                // The twenty SHA-1 bytes become 40 hex digits, each byte as two lowercase digits,
                // and the whole string is then uppercased; for example, byte 0xab gives AB.
                return sBuilder.ToString().ToUpper();
            }
        }
    }
}
