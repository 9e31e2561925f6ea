using System.Security.Cryptography;
using System.Text;

namespace FennoRa;

/// <summary>
/// Offline-verified license. The <c>fennora.license</c> file is
/// <c>field=value</c> lines plus <c>sig=</c>, a base64 ECDSA signature over
/// those lines. The embedded public key (in source) checks the signature;
/// because the signature is over the content, the content can be tampered only
/// by someone holding the vendors private key.
/// Carries who, the edition, dates, features, the machine the key is
/// bound to ("ANY" for a key-fob style wildcard), the license id, and the
/// advertised Update level.
/// </summary>
public sealed class License
{
    // P-256 public point, X and Y coordinates.
    static readonly byte[] PubX = Convert.FromHexString(
        "65622CEE85D619932D5C72D616F64537D0C9C2DF766B09D0F3BA5F784A6502F5");
    static readonly byte[] PubY = Convert.FromHexString(
        "4D0B86236F7BCEBC4AEE4A9FEB3087D15239989CDC788DC518E12C2606C4E117");

    /// <summary>
    /// A new License is Missing until Parse sets another status, and every failure returns early
    /// with the fields read so far.
    /// </summary>
    public LicenseStatus Status = LicenseStatus.Missing;
    public string OperatorName = "";
    public string Edition = "";
    public string Issued = "";
    public string Expires = "";
    public string Features = "";
    public string Machine = "";
    public string Id = "";
    public string Updates = "";

    public bool Ok => Status == LicenseStatus.Valid;

    public string StatusText => Status switch
    {
        LicenseStatus.Valid => "valid",
        LicenseStatus.Missing => "no license",
        LicenseStatus.BadFormat => "malformed license",
        LicenseStatus.BadSignature => "invalid signature",
        LicenseStatus.Expired => "expired",
        _ => "licensed to another machine",
    };

    /// <summary>The administrator's home for the license on this machine. The
    /// app checks here too, so the key outlives the folder being deleted.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FennoRa", "fennora.license");

    /// <summary>Where the app finds its license now.</summary>
    public static License LoadDefault(string localPath, string machineId) =>
        LoadFile(PathInUse(localPath), machineId);

    /// <summary>The file in use: the ProgramData home, then the configured local
    /// file, then a license migrated over from a previous install, then next to
    /// the local file. Falls back to the home when none exists.</summary>
    public static string PathInUse(string localPath)
    {
        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CaptureBooth", "capturebooth.license");
        // The sibling file is resolved against the full path, so a bare file name means the
        // current directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(localPath)) ?? "";
        var sibling = Path.Combine(dir, "capturebooth.license");
        // The first existing file wins, in the order given. When none exists the home path is
        // returned, so LoadFile reports Missing there.
        return new[] { DefaultPath, localPath, legacy, sibling }.FirstOrDefault(File.Exists) ?? DefaultPath;
    }

    public static License LoadFile(string path, string machineId)
    {
        if (!File.Exists(path)) return new License { Status = LicenseStatus.Missing };
        // Local time decides expiry, so the day turns over at local midnight.
        return Parse(File.ReadAllBytes(path), DateTime.Now.ToString("yyyy-MM-dd"), machineId);
    }

    /// <summary>
    /// Verifies and parses. Errors travel in <see cref="License.Status"/> rather
    /// than exceptions so the app can show a message without crashing.
    /// </summary>
    public static License Parse(byte[] content, string todayIso, string machineId)
    {
        var lic = new License();
        // Latin-1 maps each byte to one char, so the text round-trips to exactly the signed bytes.
        var text = Encoding.Latin1.GetString(content);
        // The signature must begin a line of its own; everything before that newline is what was
        // signed.
        var sigIdx = text.IndexOf("\nsig=", StringComparison.Ordinal);
        if (sigIdx < 0) { lic.Status = LicenseStatus.BadFormat; return lic; }

        var signed = text[..sigIdx];
        byte[] sig;
        // Skip the five characters of "\nsig=". Trailing whitespace and newlines are trimmed
        // before decoding.
        try { sig = Convert.FromBase64String(text[(sigIdx + 5)..].Trim()); }
        catch (FormatException) { lic.Status = LicenseStatus.BadSignature; return lic; }

        // .NET verifies IEEE P1363 (raw r||s) signatures, not DER, against the embedded public key.
        var parm = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = PubX, Y = PubY } };
        using var verifier = ECDsa.Create(parm);
        // An empty signature is rejected before verification. The signature is checked before any
        // field is read, so no unsigned value sets a field.
        if (sig.Length == 0 || !verifier.VerifyData(Encoding.Latin1.GetBytes(signed), sig, HashAlgorithmName.SHA256))
        { lic.Status = LicenseStatus.BadSignature; return lic; }

        // The fields are read as UTF-8 from the same bytes, so names with accents show correctly
        // while the signature still covers the raw bytes.
        foreach (var line in Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(signed)).Split('\n'))
        {
            var eq = line.IndexOf('=');
            // Lines without '=' are skipped, and unknown keys are ignored. A repeated key keeps
            // its last value.
            if (eq < 0) continue;
            var k = line[..eq].Trim();
            var v = line[(eq + 1)..].Trim();
            switch (k)
            {
                case "operator": lic.OperatorName = v; break;
                case "edition": lic.Edition = v; break;
                case "issued": lic.Issued = v; break;
                case "expires": lic.Expires = v; break;
                case "features": lic.Features = v; break;
                case "machine": lic.Machine = v; break;
                case "id": lic.Id = v; break;
                case "updates": lic.Updates = v; break;
            }
        }

        // An empty or "ANY" machine fits every machine. An empty machine id also passes, since
        // then there is nothing to compare against.
        if (lic.Machine != "" && lic.Machine != "ANY" && machineId != "" && lic.Machine != machineId)
        { lic.Status = LicenseStatus.WrongMachine; return lic; }
        // Dates are "yyyy-MM-dd", so an ordinal compare sorts them by time. The key still works on
        // its expiry day: "2025-03-01" against "2025-03-01" is not greater.
        if (lic.Expires != "" && string.CompareOrdinal(todayIso, lic.Expires) > 0)
        { lic.Status = LicenseStatus.Expired; return lic; }

        lic.Status = LicenseStatus.Valid;
        return lic;
    }
}
