/*
 * Holds the key material LicenseManager uses by default to verify signatures on stored and
 * downloaded policies and tickets.
 */
using System;

/// <summary>
/// ライセンス署名の検証鍵（公開鍵の座標）。
/// </summary>
static class LicenseKey
{
    public const string Fingerprint = "68F70C186B0DCCA1";
    public static readonly byte[] X = Convert.FromBase64String("8cFOsoXC8WB25ihmj6P7+BSF3Co79CGzhMDBjNdF0e8=");
    public static readonly byte[] Y = Convert.FromBase64String("vhyaCM3WMeViO66HU8sGqaHkQ2TBqZCnU/CO35bt+ck=");
}
