/*
 * Decides whether the program may run: either a stored key passes ECDSA verification against the
 * embedded public key and matches this machine's code, or the 14-day trial still has days left. A
 * key is a payload and a signature in base64url joined by a dot, and the payload is JSON for
 * Payload. Activate stores a key under HKCU only after Verify accepts it, and Current re-verifies
 * it on every read. The trial start is the earliest date found across two registry values and two
 * files, and reading it rewrites all copies. A stored last-seen time that the clock falls more
 * than a day behind ends the trial.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ValtaLin.Services;

/// <summary>
/// الترخيص (مفتاح موقّع بالـECDSA ومربوط ببصمة الجهاز) والفترة التجريبية.
/// </summary>
public static class License
{
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqsED+L1bEaX8yHY9JzhPf9bLIIJ6\n" +
        "m9w+xAfugX5MKM82e4L/vP/SaBHFxA+FpGISM7v6jLdHkdNDYYKQCs+uJg==\n" +
        "-----END PUBLIC KEY-----";

    public const int TrialDays = 14;
    private const string RegPath = @"Software\ValtaLin";

    private static readonly string[] TrialFiles =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "cg.sys"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "CLR_v4.0", "UsageLogs", "cg.dat"),
    };

    /// <summary>بصمة الجهاز: SHA-256 للـMachineGuid، أربع مجموعات.</summary>
    public static string MachineCode
    {
        get
        {
            string guid;
            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process; a missing key or
                // value, or any exception, falls back to the machine name.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch { guid = Environment.MachineName; }
            // Takes the first 16 uppercase hex digits of the hash and splits them into four
            // dash-joined groups of four, shaped like XXXX-XXXX-XXXX-XXXX.
            var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"valtalin|{guid}")))[..16];
            return string.Join("-", Enumerable.Range(0, 4).Select(i => h.Substring(i * 4, 4)));
        }
    }

    /// <summary>
    /// m must equal the machine code, e is either never or a parsable date string, and g is shown
    /// in StatusText.
    /// </summary>
    public record Payload(string m, string e /*تاريخ أو never*/, string g /*اسم الصالة*/);

    public static Payload? Verify(string key, string? machine = null, DateTime? today = null)
    {
        try
        {
            // Any failure returns null rather than throwing, whether from bad base64, malformed
            // JSON or an unparsable e.
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return null;
            var payload = B64(parts[0]);
            var sig = B64(parts[1]);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(PublicKeyPem.Replace("        ", ""));
            // The signature covers the raw payload bytes, and this overload expects it as the
            // fixed-size r and s values concatenated.
            if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return null;
            var p = JsonSerializer.Deserialize<Payload>(payload);
            // machine and today default to this computer and the current date; a key whose e
            // equals today still passes and fails from the next day.
            if (p == null || p.m != (machine ?? MachineCode)) return null;
            if (p.e != "never" && DateTime.Parse(p.e) < (today ?? DateTime.Today)) return null;
            return p;
        }
        catch { return null; }
    }

    private static byte[] B64(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    // ═════════ عنده الجهاز ═════════

    private static string? StoredKey
    {
        get { try { using var k = Registry.CurrentUser.OpenSubKey(RegPath); return k?.GetValue("key") as string; } catch { return null; } }
    }

    public static bool Activate(string key)
    {
        if (Verify(key) is null) return false;
        using var k = Registry.CurrentUser.CreateSubKey(RegPath);
        k.SetValue("key", key.Trim());
        return true;
    }

    /// <summary>
    /// Reads and verifies the stored key on every access, so an expired key, or one for another
    /// machine, counts as no license.
    /// </summary>
    public static Payload? Current => StoredKey is { } k ? Verify(k) : null;
    public static bool Licensed => Current is not null;

    /// <summary>
    /// XORs the ticks with a fixed constant and base64-encodes the decimal text; Unscramble
    /// reverses this and returns null on null or unreadable input.
    /// </summary>
    private static string Scramble(DateTime d) => Convert.ToBase64String(Encoding.UTF8.GetBytes((d.Ticks ^ 0x5A5A5A5A5A5AL).ToString()));
    private static DateTime? Unscramble(string? s)
    {
        try { return s is null ? null : new DateTime(long.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s))) ^ 0x5A5A5A5A5A5AL); }
        catch { return null; }
    }

    /// <summary>
    /// أقدم تاريخ بين كل النسخ المحفوظة، وبيتكتب تاني في كل الأماكن.
    /// </summary>
    private static DateTime FirstRun
    {
        get
        {
            var found = new List<DateTime>();
            try
            {
                // CreateSubKey also creates RegPath if it is absent, so even a read leaves the key
                // in place.
                using var k = Registry.CurrentUser.CreateSubKey(RegPath);
                if (k.GetValue("i") is string s && DateTime.TryParse(s, out var d)) found.Add(d);
                if (Unscramble(k.GetValue("t") as string) is { } e) found.Add(e);
            }
            catch { }
            foreach (var f in TrialFiles)
                try { if (File.Exists(f) && Unscramble(File.ReadAllText(f)) is { } t) found.Add(t); } catch { }

            // The minimum wins, so deleting or resetting any one copy cannot move the start later;
            // with no copies the trial starts today. Every read then rewrites i, t and both files
            // with this date.
            var first = found.Count > 0 ? found.Min().Date : DateTime.Today;
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RegPath);
                k.SetValue("i", first.ToString("yyyy-MM-dd"));
                k.SetValue("t", Scramble(first));
            }
            catch { }
            foreach (var f in TrialFiles)
                try { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, Scramble(first)); File.SetAttributes(f, FileAttributes.Hidden | FileAttributes.System); }
                catch { }
            return first;
        }
    }

    /// <summary>
    /// الساعة رجعت أكتر من يوم قبل آخر تشغيل محفوظ = الترايل انتهى.
    /// آخر تشغيل محفوظ بيمشي مع الساعة لقدام بس.
    /// </summary>
    private static bool ClockRolledBack
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RegPath);
                var last = Unscramble(k.GetValue("s") as string);
                // Example: a last-seen time 30 hours ahead of now returns true, while 12 hours
                // ahead returns false and leaves s untouched, because s only moves forward.
                if (last is not null && DateTime.Now < last.Value.AddDays(-1)) return true;
                if (last is null || DateTime.Now > last.Value)
                    k.SetValue("s", Scramble(DateTime.Now));
            }
            catch { }
            return false;
        }
    }

    public static int TrialDaysLeft => ClockRolledBack
        ? 0 : Math.Max(0, TrialDays - (DateTime.Today - FirstRun).Days);

    /// <summary>
    /// Licensed is checked first, so on a licensed machine the trial values are neither read nor
    /// rewritten.
    /// </summary>
    public static bool CanRun => Licensed || TrialDaysLeft > 0;

    /// <summary>
    /// Current is read once per call, and e is shown exactly as it is stored in the key.
    /// </summary>
    public static string StatusText => Current is { } p
        ? (p.e == "never" ? "✔ نسخة مفعّلة — " + p.g : $"✔ مفعّلة لحد {p.e} — " + p.g)
        : $"نسخة تجريبية — باقي {TrialDaysLeft} يوم";
}
