/*
 * Manages per-installation activation that decides whether generated PDFs carry a demo watermark.
 * The first read of InstallationId creates a random identifier and stores it in the user's
 * application data folder, and later reads reuse it. A twelve-digit passcode is derived
 * deterministically from that identifier and a constant seed. Activate stores a passcode only when
 * it matches, and IsActivated recomputes the match on every call.
 */
using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OBSAFEN
{
    public static class License8949
    {
        public const int EditionYear = 2026;
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelnoRio", "Form8949Manager", "Edition2025_2026");
        private static readonly string IdPath = Path.Combine(Folder, "installation.id");
        private static readonly string CodePath = Path.Combine(Folder, "registration.dat");
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const string SharedPasscodeSeed = "PASSCODE-SEED-PLACEHOLDER";

        public static string InstallationId
        {
            get
            {
                Directory.CreateDirectory(Folder);
                try
                {
                    // A saved ID that fails validation, or an IOException while reading it, leads
                    // to a new ID that overwrites the file. A new ID changes the expected
                    // passcode. Other exceptions are not caught here.
                    if (File.Exists(IdPath))
                    {
                        string saved = File.ReadAllText(IdPath).Trim().ToUpperInvariant();
                        if (ValidInstallationId(saved)) return saved;
                    }
                }
                catch (IOException) { }
                byte[] bytes = new byte[12];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                    generator.GetBytes(bytes);
                StringBuilder sb = new StringBuilder(12);
                // The alphabet has 32 characters and 256 is a multiple of 32, so each character is
                // equally likely. It excludes I, O, 0 and 1.
                foreach (byte b in bytes) sb.Append(Alphabet[b % Alphabet.Length]);
                string raw = sb.ToString();
                // The result always has the shape POI-XXXX-XXXX-XXXX, which is 18 characters.
                string id = "POI-" + raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
                File.WriteAllText(IdPath, id);
                return id;
            }
        }

        private static bool ValidInstallationId(string id)
        {
            if (id == null || id.Length != 18 || !id.StartsWith("POI-", StringComparison.Ordinal) || id[8] != '-' || id[13] != '-') return false;
            string raw = Normalize(id);
            // After the dashes are stripped, a well-formed ID is 15 characters: "POI" plus 12
            // characters from the alphabet.
            if (raw.Length != 15 || !raw.StartsWith("POI", StringComparison.Ordinal)) return false;
            foreach (char c in raw.Substring(3))
                if (Alphabet.IndexOf(c) < 0) return false;
            return true;
        }

        private static string Normalize(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (value ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the first 12 digits and groups them by four, so "12345" becomes "1234-5".
        /// Only a full code reaches the 14-character length that Activate requires.
        /// </summary>
        public static string FormatPasscode(string value)
        {
            StringBuilder sb = new StringBuilder(12);
            foreach (char c in value ?? "")
                if (c >= '0' && c <= '9' && sb.Length < 12) sb.Append(c);
            string digits = sb.ToString();
            if (digits.Length <= 4) return digits;
            if (digits.Length <= 8) return digits.Substring(0, 4) + "-" + digits.Substring(4);
            return digits.Substring(0, 4) + "-" + digits.Substring(4, 4) + "-" + digits.Substring(8);
        }

        private static string ExpectedPasscode(string installationId)
        {
            // The normalized ID drops dashes and case, so any spelling of the same ID gives the
            // same code.
            string material = Normalize(installationId) + "|" + SharedPasscodeSeed;
            // 64-bit FNV-1a over the material, with each character cut to its low byte.
            ulong hash = 1469598103934665603UL;
            foreach (char c in material)
            {
                hash ^= (byte)c;
                hash *= 1099511628211UL;
            }
            // Mixes the high half into the low half before reducing modulo 10^12. The result is
            // padded to 12 digits and grouped 4-4-4.
            hash ^= (hash >> 32);
            ulong code = hash % 1000000000000UL;
            string digits = code.ToString("000000000000", CultureInfo.InvariantCulture);
            return digits.Substring(0, 4) + "-" + digits.Substring(4, 4) + "-" + digits.Substring(8, 4);
        }

        public static bool IsActivated()
        {
            try
            {
                // Reformats the stored text before comparing, so extra spaces or characters in the
                // file do not matter. Any exception, including a failure to create the ID, counts
                // as not activated.
                return File.Exists(CodePath) && String.Equals(FormatPasscode(File.ReadAllText(CodePath).Trim()), ExpectedPasscode(InstallationId), StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public static bool Activate(string passcode)
        {
            string clean = FormatPasscode(passcode);
            if (clean.Length != 14 || !String.Equals(clean, ExpectedPasscode(InstallationId), StringComparison.Ordinal)) return false;
            Directory.CreateDirectory(Folder);
            // The file holds the formatted form, for example "1234-5678-9012".
            File.WriteAllText(CodePath, clean);
            return true;
        }

        public static string TrialInfo()
        {
            if (!IsActivated()) return "DEMO — PDFs contain a DEMO watermark";
            return "REGISTERED — watermark removed";
        }
    }
}
