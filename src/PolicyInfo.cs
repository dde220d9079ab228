/*
 * Holds the fields of a policy and of a purchase ticket, and verifies signed JSON. Verify checks
 * an ECDSA P-256/SHA-256 signature over the ASCII bytes of the base64url text p, using the public
 * point (x, y). Only if that check passes does it decode p to UTF-8 JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// ポリシーの中身。
/// </summary>
class PolicyInfo
{
    public double IssuedAt, ValidUntil;
    /// <summary>
    /// These defaults stand until parsed values replace them.
    /// </summary>
    public string Mode = "free", MinVersion = "0.0.0", Message = "", Desktop = "on";
    public HashSet<string> Free = new HashSet<string>();
}

/// <summary>
/// 購入券の本体。
/// </summary>
class TicketInfo
{
    public double IssuedAt, ValidUntil;
    public string Lic = "", Plan = "", InstallId = "";
    public HashSet<string> Features = new HashSet<string>();
}

static class SignedJson
{
    /// <summary>検証して本体の JSON を返す。壊れていれば null。</summary>
    public static string Verify(string p, string s, byte[] x, byte[] y)
    {
        try
        {
            // Empty input and payloads over 8000 characters are refused before any decoding.
            if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(s) || p.Length > 8000) return null;
            byte[] sig = FromB64Url(s);
            // The signature must be exactly 64 raw bytes, r followed by s, which is the format
            // VerifyData checks by default.
            if (sig.Length != 64) return null;
            var ep = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            using (var ecdsa = ECDsa.Create(ep))
            {
                // The signature covers the encoded text p, not the decoded JSON.
                if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(p), sig, HashAlgorithmName.SHA256)) return null;
            }
            // Any exception, such as bad base64 or a bad key point, makes Verify return null.
            return Encoding.UTF8.GetString(FromB64Url(p));
        }
        catch { return null; }
    }

    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Missing padding is restored: "YQ" becomes "YQ==", which decodes to one byte. A remainder
        // of 1 is left unpadded, so FromBase64String throws.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}
