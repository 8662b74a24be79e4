/*
 * Verifies license keys of the form prefix.payload.signature against trusted Ed25519 public keys,
 * then checks product, version, expiry and whether the payload's fingerprint hash prefix matches
 * this machine, and reports the outcome as a LicenseStatus. A key that passes is encrypted with
 * Windows DPAPI for the current user and written under the state directory. The constructor
 * reloads that file and verifies it again, so a stored key reactivates only if it still passes
 * every check. _storedStatus is the shared state: construction, activation and deactivation set
 * it, and CurrentStatus reads it while reapplying the expiry check. SignLicense and the Base64Url
 * helpers are the issuing side and emit tokens in the format VerifyKeyString parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AdSwitchCleaner.Core.Services;
using AdSwitchCleaner.Core.Scanners;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace AdSwitchCleaner.Core.Licensing
{
    /// <summary>
    /// Local Ed25519 licensing authority: verifies tamper-proof signatures locally and binds to the device's hardware fingerprint.
    /// </summary>
    public sealed class Ed25519LicenseService : ILicenseGate
    {
        /// <summary>
        /// The payload's Product must equal this value under ordinal comparison, otherwise
        /// verification fails.
        /// </summary>
        public const string ProductId = "adswitch-cleaner";
        /// <summary>
        /// Every token must begin with this as its first dot-separated segment; SignLicense writes
        /// it and VerifyKeyString requires it under ordinal comparison.
        /// </summary>
        public const string KeyPrefix = "ADSW1";
        /// <summary>
        /// Holds the Base64 text of the DPAPI-protected, trimmed key string.
        /// </summary>
        private const string LicenseFileName = "license.dat";

        // Bounds pasted-key input so BCL/Base64 never sees oversized or malformed attacker-controlled data.
        private const int MaxKeyInputLength = 4096;

        // Default release public key identity (must match the developer-held Ed25519 private key).
        public const string DefaultPublicKeyId = "dev-k1";
        /// <summary>
        /// LoadDefaultPublicKeys registers this under DefaultPublicKeyId only when it decodes to
        /// exactly the Ed25519 public key size.
        /// </summary>
        public const string DefaultPublicKeyBase64 = "aGlCXCHmICfvuAOqxZ4CfVpn3iDIRCj119G0RLUqOUw=";

        private readonly string _stateDir;
        /// <summary>
        /// Maps a payload Kid to its raw public key; an entry whose length is not the Ed25519 key
        /// size is treated as unknown.
        /// </summary>
        private readonly Dictionary<string, byte[]> _trustedPublicKeys;
        /// <summary>
        /// Takes the payload's FpSource name and returns null when that source cannot be read,
        /// which verification reports as a failure.
        /// </summary>
        private readonly Func<string, MachineFingerprint?> _fingerprintResolver;
        /// <summary>
        /// Supplies the current time for every expiry comparison, both at verification and on each
        /// CurrentStatus read.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Holds the last successfully verified status, or a trial or deactivated status; it is
        /// never rewritten when expiry is detected.
        /// </summary>
        private LicenseStatus _storedStatus;

        /// <summary>
        /// Gets the current license status. Applies expiry check on each access
        /// so expired licenses return inactive without requiring a restart.
        /// </summary>
        public LicenseStatus CurrentStatus
        {
            get
            {
                // Check if the stored license has expired since last call.
                if (_storedStatus.IsActivated && _storedStatus.Payload?.ExpiresAt is { } expiresAt)
                {
                    // The comparison is strict, so a license is still active at exactly its expiry
                    // instant; the expired status is returned fresh and _storedStatus stays
                    // unchanged.
                    if (_timeProvider.GetUtcNow() > expiresAt)
                    {
                        return new LicenseStatus
                        {
                            IsActivated = false,
                            StatusTitle = "授权已过期",
                            DetailMessage = $"此授权已于 {expiresAt.ToLocalTime():yyyy-MM-dd} 到期，请输入新密钥续期。"
                        };
                    }
                }
                return _storedStatus;
            }
        }

        /// <summary>
        /// Goes through CurrentStatus so the gate stops allowing operations once the license
        /// expires, without a restart.
        /// </summary>
        public bool IsActivated => CurrentStatus.IsActivated;

        public Ed25519LicenseService(
            string? customStateDir = null,
            Dictionary<string, byte[]>? trustedPublicKeys = null,
            Func<string, MachineFingerprint?>? fingerprintResolver = null,
            TimeProvider? timeProvider = null)
        {
            _stateDir = customStateDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AdSwitchCleaner");
            _timeProvider = timeProvider ?? TimeProvider.System;
            // Adapts TryComputeForSource's bool-plus-out result to a nullable return.
            _fingerprintResolver = fingerprintResolver ?? (src => MachineFingerprintProvider.TryComputeForSource(src, out var fp) ? fp : null);
            _trustedPublicKeys = trustedPublicKeys ?? LoadDefaultPublicKeys();

            _storedStatus = new LicenseStatus
            {
                IsActivated = false,
                StatusTitle = "未激活（试用预览模式）",
                DetailMessage = "可免费扫描体检；输入授权密钥后解锁全部开关控制与软件卸载功能。"
            };

            // Must run last because VerifyKeyString relies on the trusted keys, the resolver and
            // the time provider assigned above.
            TryLoadPersistedLicense();
        }

        /// <summary>
        /// Verifies the pasted ADSW1 license locally and persists without any network call.
        /// </summary>
        public LicenseStatus ActivateWithKey(string rawKey)
        {
            // Nothing is persisted and the stored status is not touched unless full verification
            // passes.
            var res = VerifyKeyString(rawKey);
            if (!res.IsActivated)
            {
                return res;
            }

            try
            {
                // Stores the same trimmed text that VerifyKeyString checked; CurrentUser scope
                // means only this Windows user can decrypt it on reload.
                var storageBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(rawKey.Trim()),
                    null,
                    DataProtectionScope.CurrentUser);

                var persisted = Convert.ToBase64String(storageBytes);
                // _storedStatus is updated only after the write succeeds; if an exception occurs,
                // the previous status is kept even though the key itself was valid.
                SafeFileHelper.WriteTextAtomicallySafe(_stateDir, LicenseFileName, persisted);

                _storedStatus = res;
                return res;
            }
            catch (Exception ex)
            {
                return new LicenseStatus
                {
                    IsActivated = false,
                    StatusTitle = "保存激活票据失败",
                    DetailMessage = "密钥验证通过，但本地加密保存失败：" + ex.Message
                };
            }
        }

        /// <summary>
        /// Clears the current device's locally encrypted activation ticket.
        /// </summary>
        public OperationResult DeactivateLocal()
        {
            var licFile = Path.Combine(_stateDir, LicenseFileName);
            try
            {
                // A missing file counts as success; if deletion throws, the in-memory status stays
                // activated.
                if (File.Exists(licFile))
                {
                    File.Delete(licFile);
                }
            }
            catch (Exception ex)
            {
                return new OperationResult(
                    false,
                    "清除本机激活票据失败（重启后可能仍处于激活状态）：" + ex.Message,
                    false,
                    false);
            }

            // In-memory state is reset only after the ticket file is gone, so the memory state and
            // the disk state agree.
            _storedStatus = new LicenseStatus
            {
                IsActivated = false,
                StatusTitle = "未激活（试用预览模式）",
                DetailMessage = "已清除本机激活票据；输入新密钥可重新激活。"
            };

            return new OperationResult(
                true,
                "已成功清除本机激活票据（回到未激活预览模式）。",
                false,
                false);
        }

        /// <summary>
        /// Synchronously verify raw license key strings for local tamper-proofed resolution.
        /// </summary>
        public LicenseStatus VerifyKeyString(string rawKey)
        {
            // Checks run from cheap to costly: format, decoding, JSON, required fields, signature,
            // expiry, fingerprint; the first failure returns a status built by Invalid.
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return Invalid("请输入授权密钥。");
            }

            var keyString = rawKey.Trim();
            // The length limit applies to the trimmed text, before any splitting or decoding.
            if (keyString.Length > MaxKeyInputLength)
            {
                return Invalid("密钥长度超出允许范围。");
            }

            // 格式: ADSW1.<payloadB64url>.<signatureB64url>
            var segments = keyString.Split('.');
            // "ADSW1.abc.def" splits into three segments; a fourth dot gives four and fails, while
            // "ADSW1..x" passes here and is rejected later when the payload decodes empty.
            if (segments.Length != 3 || !string.Equals(segments[0], KeyPrefix, StringComparison.Ordinal))
            {
                return Invalid("密钥格式不正确（应以 ADSW1. 开头并包含三段内容）。");
            }

            byte[] payloadBytes;
            byte[] signatureBytes;
            try
            {
                // Base64UrlDecode throws when a segment has invalid characters or a length
                // remainder of 1; every such exception is mapped to the same message.
                payloadBytes = Base64UrlDecode(segments[1]);
                signatureBytes = Base64UrlDecode(segments[2]);
            }
            catch
            {
                return Invalid("密钥编码损坏，请确认已完整复制。");
            }

            // Ed25519 signatures are always 64 bytes; the payload is capped at 2048 bytes before
            // JSON parsing.
            if (payloadBytes.Length == 0
                || payloadBytes.Length > 2048
                || signatureBytes.Length != 64)
            {
                return Invalid("密钥载荷或签名长度无效。");
            }

            LicensePayload? payload;
            try
            {
                // Property matching is case-insensitive, so the camelCase names emitted by
                // SignLicense bind to the payload's properties.
                payload = System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(
                    payloadBytes,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return Invalid("密钥载荷格式损坏。");
            }

            // The JSON literal null deserializes to a null payload, which is reported as an
            // unsupported version.
            if (payload is null || payload.V != 1)
            {
                return Invalid("不支持的密钥版本。");
            }

            if (string.IsNullOrWhiteSpace(payload.Kid)
                || string.IsNullOrWhiteSpace(payload.Lid)
                || string.IsNullOrWhiteSpace(payload.Product)
                || string.IsNullOrWhiteSpace(payload.FpSource)
                || string.IsNullOrWhiteSpace(payload.FpHash16))
            {
                return Invalid("密钥缺少必要字段。");
            }

            if (!string.Equals(payload.Product, ProductId, StringComparison.Ordinal))
            {
                return Invalid("此密钥不属于当前软件产品。");
            }

            // A null ExpiresAt means no expiry, so the check applies only when an expiry is
            // present.
            if (payload.ExpiresAt is not null && payload.ExpiresAt < payload.IssuedAt)
            {
                return Invalid("密钥时间字段异常。");
            }

            // Kid selects which trusted key verifies the signature; an id absent from the
            // dictionary fails here.
            if (!_trustedPublicKeys.TryGetValue(payload.Kid, out var trustedPublicKey)
                || trustedPublicKey.Length != Ed25519PublicKeyParameters.KeySize)
            {
                return Invalid($"未知的签发公钥标识：{payload.Kid}");
            }

            // Verify Ed25519 signature over the verbatim payload bytes.
            var pubKey = new Ed25519PublicKeyParameters(trustedPublicKey, 0);
            // The signature covers the exact decoded payload bytes rather than a re-serialized
            // form, so changing any byte fails verification.
            var verifier = new Ed25519Signer();
            verifier.Init(false, pubKey);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            if (!verifier.VerifySignature(signatureBytes))
            {
                return Invalid("密钥数字签名验证失败（密钥无效或已被篡改）。");
            }

            // Uses the same strict comparison as CurrentStatus.
            if (payload.ExpiresAt is not null && _timeProvider.GetUtcNow() > payload.ExpiresAt.Value)
            {
                return Invalid($"此密钥已于 {payload.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd} 过期。");
            }

            // Reads the hardware source pinned in the payload, not the current primary one, so the
            // binding survives a higher-priority source appearing later.
            var localFp = _fingerprintResolver(payload.FpSource);
            if (localFp is null)
            {
                return Invalid($"无法读取本机 {payload.FpSource} 硬件特征以核验此密钥。");
            }

            // Match the SHA-256 display hex prefix (first 16 chars of the current digest) against payload.FpHash16.
            if (!string.Equals(localFp.HashHex[..16], payload.FpHash16, StringComparison.OrdinalIgnoreCase))
            {
                return Invalid("此密钥已绑定到其他电脑，无法在当前设备使用。");
            }

            var expiryLabel = payload.ExpiresAt is null
                ? "永久买断授权"
                : $"有效期至 {payload.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}";

            // Payload is attached so CurrentStatus can recheck expiry later without parsing the
            // key again.
            return new LicenseStatus
            {
                IsActivated = true,
                StatusTitle = $"已激活 · {payload.Edition}（{expiryLabel}）",
                DetailMessage = $"授权编号：{payload.Lid} | 已安全绑定本机硬件指纹",
                Payload = payload
            };
        }

        /// <summary>
        /// Signs a license payload with an Ed25519 private key and emits the deterministic ADSW1 token:
        /// <c>ADSW1.&lt;base64url(payloadJSON)&gt;.&lt;base64url(signature)&gt;</c>.
        /// </summary>
        public static string SignLicense(LicensePayload payload, byte[] privateKeyBytes32)
        {
            // These exact bytes are both signed and encoded as the payload segment, so the
            // verifier checks the signature over the same bytes that were signed.
            var payloadJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
            });

            var signer = new Ed25519Signer();
            // Reads a 32-byte private key starting at offset 0.
            signer.Init(true, new Ed25519PrivateKeyParameters(privateKeyBytes32, 0));
            signer.BlockUpdate(payloadJson, 0, payloadJson.Length);
            var signatureBytes = signer.GenerateSignature();

            return $"{KeyPrefix}.{Base64UrlEncode(payloadJson)}.{Base64UrlEncode(signatureBytes)}";
        }

        public static string Base64UrlEncode(byte[] data)
        {
            // Strips padding and switches to URL-safe characters, for example "ab+/Zg==" becomes
            // "ab-_Zg".
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length remainder: "Zg" (remainder 2) becomes "Zg==" and
            // decodes to one byte; remainder 1 is left as is, and FromBase64String rejects it.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }

            return Convert.FromBase64String(s);
        }

        private void TryLoadPersistedLicense()
        {
            var licFile = Path.Combine(_stateDir, LicenseFileName);
            if (!File.Exists(licFile))
            {
                return;
            }

            try
            {
                // Bad Base64, a DPAPI failure (such as a file written by another user) or any
                // other exception leaves the trial status in place.
                var encrypted = Convert.FromBase64String(File.ReadAllText(licFile).Trim());
                var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var keyString = Encoding.UTF8.GetString(bytes);

                // Full re-verification means a key that has expired, or a fingerprint that no
                // longer matches, does not reactivate from disk.
                var verifyResult = VerifyKeyString(keyString);
                if (verifyResult.IsActivated)
                {
                    _storedStatus = verifyResult;
                }
            }
            catch
            {
                // Ignore corrupt/unreadable files and keep trial mode
            }
        }

        private static Dictionary<string, byte[]> LoadDefaultPublicKeys()
        {
            // The ordinal comparer makes Kid lookup case-sensitive.
            var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                var raw = Convert.FromBase64String(DefaultPublicKeyBase64);
                if (raw.Length == Ed25519PublicKeyParameters.KeySize)
                {
                    dict[DefaultPublicKeyId] = raw;
                }
            }
            catch
            {
                // Surfaces as unknown key id during validation when defaults are unusable.
            }

            return dict;
        }

        /// <summary>
        /// Every failure shares this title and is distinguished only by DetailMessage; Payload is
        /// left unset.
        /// </summary>
        private static LicenseStatus Invalid(string reason)
        {
            return new LicenseStatus
            {
                IsActivated = false,
                StatusTitle = "激活失败",
                DetailMessage = reason
            };
        }

    }
}
