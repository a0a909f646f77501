using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Production <see cref="IChinaProbeTrustAnchors"/>: the bundled root CA for the currently resolved
    /// environment, loaded from one of the three embedded PEM roots and memoised per flavor. The environment
    /// is resolved lazily, on each call, rather than captured at construction time.
    ///
    /// If the exact resource name is not found, <see cref="OpenEmbeddedResource"/> falls back to a unique
    /// basename match, so a relocated resource degrades into a logged mismatch instead of a probe that never runs.
    /// </summary>
    public sealed class ChinaProbeTrustAnchors : IChinaProbeTrustAnchors
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        internal const string ResourcePrefix = "DorlaTor.Core.Certs.";
        internal const string ResourceFileNameFormat = "china_probe_root_{0}.pem";
        internal const string ResourceNameFormat = ResourcePrefix + ResourceFileNameFormat;

        internal const string SoloFlavor = "solo";
        internal const string StagingFlavor = "staging";
        internal const string ProductionFlavor = "production";

        private readonly ConcurrentDictionary<string, IReadOnlyList<X509Certificate2>> _cache =
            new(StringComparer.Ordinal);

        private readonly Func<string> _resolveEnvironment;
        private readonly Func<string, Stream> _openResource;

        /// <summary>
        /// Uses the configured environment snapshot and the assembly's embedded resources.
        /// </summary>
        public ChinaProbeTrustAnchors()
            : this(null, null)
        {
        }

        internal ChinaProbeTrustAnchors(Func<string> resolveEnvironment, Func<string, Stream> openResource = null)
        {
            _resolveEnvironment = resolveEnvironment ?? ConfigurationManager.SnapshotEnvironment;
            _openResource = openResource ?? OpenEmbeddedResource;
        }

        /// <summary>
        /// Resolves the environment on every call, so a changed environment picks up another
        /// flavor's anchors; an environment with no flavor gets an empty list.
        /// </summary>
        public IReadOnlyList<X509Certificate2> GetAnchors()
        {
            var environment = _resolveEnvironment();
            var flavor = ConfigurationManager.GetChinaProbeAnchorFlavor(environment);
            if (flavor == null)
            {
                _logger.Warn(
                    $"No China probe trust anchor is bundled for environment '{environment ?? "<none>"}'; " +
                    $"the probe cannot validate its endpoint");
                return Array.Empty<X509Certificate2>();
            }

            // Results are cached per flavor, including empty results, so a failed load is not
            // retried for the life of this instance.
            return _cache.GetOrAdd(flavor, LoadAnchors);
        }

        private IReadOnlyList<X509Certificate2> LoadAnchors(string flavor)
        {
            // For example, the flavor "staging" gives
            // "DorlaTor.Core.Certs.china_probe_root_staging.pem".
            var resourceName = string.Format(CultureInfo.InvariantCulture, ResourceNameFormat, flavor);

            string pem;
            using (var stream = _openResource(resourceName))
            {
                // A missing resource falls through to "no anchors" instead of throwing.
                if (stream == null)
                {
                    _logger.Error($"China probe trust anchor '{resourceName}' is not embedded");
                    return Array.Empty<X509Certificate2>();
                }

                using var reader = new StreamReader(stream);
                pem = reader.ReadToEnd();
            }

            X509Certificate2Collection parsed;
            try
            {
                parsed = new X509Certificate2Collection();
                // The PEM may hold several certificates; each one is checked on its own below.
                parsed.ImportFromPem(pem.AsSpan());
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                _logger.Error(e, $"China probe trust anchor '{resourceName}' is not a parsable PEM");
                return Array.Empty<X509Certificate2>();
            }

            var anchors = new List<X509Certificate2>(parsed.Count);
            foreach (var candidate in parsed)
            {
                if (IsUsableAnchor(candidate, resourceName))
                {
                    anchors.Add(candidate);
                }
                else
                {
                    // Rejected certificates are disposed here; accepted ones stay alive in the
                    // cache.
                    candidate.Dispose();
                }
            }

            if (anchors.Count == 0)
            {
                _logger.Error($"China probe trust anchor '{resourceName}' yielded no usable anchor");
                return Array.Empty<X509Certificate2>();
            }

            // The thumbprint is an identifier rather than a secret, so it tells which shipped root was loaded.
            _logger.Info(
                $"Loaded {anchors.Count} China probe trust anchor(s) for '{flavor}'; " +
                $"thumbprints={string.Join(",", anchors.ConvertAll(anchor => anchor.Thumbprint))}");
            return anchors;
        }

        private static Stream OpenEmbeddedResource(string resourceName)
        {
            var assembly = typeof(ChinaProbeTrustAnchors).Assembly;
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                return stream;
            }

            // Falling back to a unique basename match turns a renamed resource into a logged mismatch
            // instead of a probe that never establishes.
            var fileName = resourceName.Substring(ResourcePrefix.Length);
            var candidates = assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith("." + fileName, StringComparison.Ordinal))
                .ToArray();
            if (candidates.Length != 1)
            {
                return null;
            }

            _logger.Warn(
                $"China probe trust anchor '{resourceName}' not found; matched '{candidates[0]}' by suffix. " +
                $"The embedded resource name has drifted from the loader's contract");
            return assembly.GetManifestResourceStream(candidates[0]);
        }

        /// <summary>
        /// Rejects an entry that cannot anchor a trust decision: it must be self-signed, be a CA per its
        /// Basic Constraints, and not name a different key as its issuer's.
        /// </summary>
        private static bool IsUsableAnchor(X509Certificate2 candidate, string resourceName)
        {
            // Subject and issuer are compared as names only; the signature is not verified here.
            if (!string.Equals(candidate.Subject, candidate.Issuer, StringComparison.Ordinal))
            {
                _logger.Error($"China probe trust anchor '{resourceName}' entry {candidate.Thumbprint} is not self-signed");
                return false;
            }

            X509BasicConstraintsExtension basicConstraints = null;
            foreach (var extension in candidate.Extensions)
            {
                basicConstraints = extension as X509BasicConstraintsExtension;
                if (basicConstraints != null)
                {
                    break;
                }
            }

            if (basicConstraints == null || !basicConstraints.CertificateAuthority)
            {
                _logger.Error($"China probe trust anchor '{resourceName}' entry {candidate.Thumbprint} is not a CA");
                return false;
            }

            if (!AuthorityMatchesSubjectKey(candidate))
            {
                _logger.Error(
                    $"China probe trust anchor '{resourceName}' entry {candidate.Thumbprint} names itself " +
                    $"but was issued by a different key");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires a self-signed anchor to name its own key as its issuer's.
        ///
        /// A self-signed root carries its own subject key identifier as the authority key identifier, so the
        /// two agree for every genuine root. When either identifier is absent the check passes.
        /// </summary>
        private static bool AuthorityMatchesSubjectKey(X509Certificate2 candidate)
        {
            X509SubjectKeyIdentifierExtension subjectKeyIdentifier = null;
            X509AuthorityKeyIdentifierExtension authorityKeyIdentifier = null;

            foreach (var extension in candidate.Extensions)
            {
                // Keeps the first extension of each kind if there are duplicates.
                subjectKeyIdentifier ??= extension as X509SubjectKeyIdentifierExtension;
                authorityKeyIdentifier ??= extension as X509AuthorityKeyIdentifierExtension;
            }

            var keyIdentifier = authorityKeyIdentifier?.KeyIdentifier;
            if (subjectKeyIdentifier == null || keyIdentifier == null)
            {
                return true;
            }

            // The authority key identifier bytes become uppercase hex, and the comparison ignores
            // case to match the subject key identifier string.
            return string.Equals(
                Convert.ToHexString(keyIdentifier.Value.Span),
                subjectKeyIdentifier.SubjectKeyIdentifier,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
