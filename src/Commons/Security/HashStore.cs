/*
 * Records SHA-512 digests of files and later checks the files against them. HashStore.dat keeps
 * one path|base64-digest line per file. Store rewrites the whole store with the current digest of
 * one path. Validate compares a file's current content with its stored digest and raises EvilAfoot
 * on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public class HashStore
    {
        public enum HashMatchingResult
        {
            DIGESTMATCHES,
            FILEDOESNTEXIST,
            DIGESTDOESNTMATCH
        }

        public static readonly HashStore Instance = new HashStore();

        private static readonly string StorePath = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "HashStore.dat");

        /// <summary>
        /// Once a mismatch sets this, it stays true for the life of the instance, and nothing here
        /// clears it.
        /// </summary>
        public bool EvilAfoot { get; private set; }

        public void Store(string path)
        {
            var digests = Load();
            digests[path] = Digest(path);
            File.WriteAllLines(StorePath, digests.Select(entry => entry.Key + "|" + entry.Value));
        }

        public HashMatchingResult Validate(string path)
        {
            // Paths match by exact string, so a file stored under a different casing or form
            // reports FILEDOESNTEXIST, as does a file with no stored digest.
            if (!File.Exists(path) || !Load().TryGetValue(path, out string digest))
                return HashMatchingResult.FILEDOESNTEXIST;
            if (digest == Digest(path))
                return HashMatchingResult.DIGESTMATCHES;
            EvilAfoot = true;
            return HashMatchingResult.DIGESTDOESNTMATCH;
        }

        private static Dictionary<string, string> Load()
        {
            if (!File.Exists(StorePath))
                return new Dictionary<string, string>();
            // Base64 never contains '|', so each line splits cleanly into a path and a digest.
            return File.ReadAllLines(StorePath).Select(line => line.Split('|')).ToDictionary(entry => entry[0], entry => entry[1]);
        }

        private static string Digest(string path)
        {
            using (var sha = SHA512.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
            }
        }
    }
}
