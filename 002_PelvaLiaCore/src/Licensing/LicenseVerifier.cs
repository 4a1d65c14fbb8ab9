/*
 * Checks a licence key of the form base64url(body).base64url(signature). The signature must be a
 * 64-byte Ed25519 signature over the raw body bytes, made with the configured public key, and the
 * body must be a JSON object whose fields are then checked. The checks run in a fixed order, so a
 * key that breaks several rules is reported by the first one it breaks: Malformed,
 * VerificationUnavailable, Invalid signature or content, WrongApp, WrongMajor, and for plan keys
 * IssuedInFuture. A key with a `plan` string becomes a Plan licence with an expiry, and a key
 * without one becomes a Lifetime licence. Encode and the base64url helpers build the same form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Licensing;

/// <summary>Checks a licence key's Ed25519 signature and the fields it carries.</summary>
public sealed class LicenseVerifier
{
    private readonly string _publicKeyBase64;
    private readonly string _appSlug;
    private readonly int _runningMajor;
    private readonly TimeSpan _tolerance;

    /// <summary>
    /// `futureIssuedTolerance` limits how far a plan key's `iat` may lie ahead of the clock.
    /// Without it, the LicensePlanSettings default applies.
    /// </summary>
    public LicenseVerifier(
        string publicKeyBase64 = "n7zyIhGY+nfx7NUaqyt5WgsxUyiB9gaCTMCV9ljT080=",
        string appSlug = "pelvalia-windows",
        int runningMajor = 1,
        TimeSpan? futureIssuedTolerance = null)
    {
        _publicKeyBase64 = publicKeyBase64;
        _appSlug = appSlug;
        _runningMajor = runningMajor;
        _tolerance = futureIssuedTolerance ?? LicensePlanSettings.DefaultFutureIssuedTolerance;
    }

    public int RunningMajor => _runningMajor;

    public LicenseVerifyResult Verify(string key, DateTimeOffset? now = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;

        // Exactly one dot is required. More or fewer dots, or a part that fails to decode, gives
        // Malformed.
        var parts = key.Split('.');
        byte[]? body = null, signature = null;
        if (parts.Length == 2)
        {
            body = Base64UrlDecode(parts[0]);
            signature = Base64UrlDecode(parts[1]);
        }
        if (body is null || signature is null)
            return LicenseVerifyResult.Fail(LicenseVerifyFailure.Malformed, 0);

        Ed25519PublicKeyParameters pub;
        // The public key is decoded on every call, and a bad configured key is reported as
        // VerificationUnavailable rather than as a bad licence.
        try { pub = new Ed25519PublicKeyParameters(Convert.FromBase64String(_publicKeyBase64), 0); }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        { return LicenseVerifyResult.Fail(LicenseVerifyFailure.VerificationUnavailable, 0); }

        // Ed25519 signatures are always 64 bytes, so any other length is rejected before
        // verification.
        if (signature.Length != 64)
            return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);
        var verifier = new Ed25519Signer();
        verifier.Init(false, pub);
        // The signature covers the decoded body bytes, so any change to the JSON text, even to
        // whitespace, invalidates the key.
        verifier.BlockUpdate(body, 0, body.Length);
        if (!verifier.VerifySignature(signature))
            return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);

        JsonElement p;
        try
        {
            // The body is parsed only after the signature passes, so unsigned input never reaches
            // the JSON parser.
            p = JsonDocument.Parse(body).RootElement;
            if (p.ValueKind != JsonValueKind.Object) return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);
        }
        catch (JsonException) { return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0); }

        // Every field checked as kind as well as presence — a JSON null or wrong-typed value must fail
        // as "invalid", never as a bogus app or a silently negative date.
        if (Str(p, "app") is not { } app || Str(p, "email") is not { } email || Str(p, "order") is not { } order ||
            Int(p, "major") is not { } major || Int(p, "iat") is not { } iat)
            return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);

        IReadOnlyList<string>? packs = null;
        // `packs` may be absent or null, which leaves packs null. Otherwise it must be an array of
        // strings only; for example, ["movie", 3] is Invalid.
        if (p.TryGetProperty("packs", out var packsEl) && packsEl.ValueKind != JsonValueKind.Null)
        {
            if (packsEl.ValueKind != JsonValueKind.Array)
                return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);
            var list = new List<string>();
            foreach (var el in packsEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.String) return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);
                list.Add(el.GetString()!);
            }
            packs = list;
        }

        if (app != _appSlug) return LicenseVerifyResult.Fail(LicenseVerifyFailure.WrongApp, 0);
        // The key's own major is returned so that FailureMessage can name it.
        if (major != _runningMajor) return LicenseVerifyResult.Fail(LicenseVerifyFailure.WrongMajor, (int)major);

        // `iat` is read as Unix seconds.
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(iat);
        // A plan key must also carry a non-empty `sub` and an `exp`.
        if (Str(p, "plan") is { } planRaw)
        {
            var sub = Str(p, "sub");
            // For example, a key with `plan` set but `sub` missing or empty, or `exp` not an
            // integer, is Invalid as a whole; an empty `plan` string is Invalid too.
            if (Int(p, "exp") is not { } exp || string.IsNullOrEmpty(sub) || planRaw.Length == 0)
                return LicenseVerifyResult.Fail(LicenseVerifyFailure.Invalid, 0);
            // Only plan keys are checked for a future issue time. For example, with a 5-minute
            // tolerance, an `iat` 10 minutes ahead fails and one 3 minutes ahead passes.
            if (issuedAt - current > _tolerance)
                return LicenseVerifyResult.Fail(LicenseVerifyFailure.IssuedInFuture, 0);
            return LicenseVerifyResult.Ok(new VerifiedLicense(
                app, (int)major, email, order, issuedAt, packs, LicenseKind.Plan, planRaw, sub,
                DateTimeOffset.FromUnixTimeSeconds(exp)));
        }
        // Lifetime keys carry no expiry. `sub` is kept if it is present but is not required.
        return LicenseVerifyResult.Ok(new VerifiedLicense(
            app, (int)major, email, order, issuedAt, packs, LicenseKind.Lifetime, null, Str(p, "sub"), null));
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static long? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : (long?)null;

    /// <summary>
    /// Restores the standard alphabet and the padding; for example, a 6-character input gains two
    /// '=' characters. An input whose length leaves 1 when divided by 4 cannot be valid base64, so
    /// it returns null.
    /// </summary>
    public static byte[]? Base64UrlDecode(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        while (b.Length % 4 != 0) b += "=";
        try { return Convert.FromBase64String(b); } catch (FormatException) { return null; }
    }

    /// <summary>
    /// The inverse of Base64UrlDecode: padding is dropped, and '+' and '/' become '-' and '_'.
    /// </summary>
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Encodes a signed key.</summary>
    public static string Encode(string json, byte[] signature) =>
        Base64UrlEncode(Encoding.UTF8.GetBytes(json)) + "." + Base64UrlEncode(signature);
}
