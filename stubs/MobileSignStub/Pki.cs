// STAND-IN, for tests and local runs only: plays the certificate authority of the mobile signature
// service (root CA, subscriber keys and certificates, CRL, OCSP responder), its RFC 3161 time-stamp
// authority, and the subscribers' SIM cards (each phone signs with its own key). Not the real CA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace MobileSignStub
{
    /// <summary>
    /// Keeps a small file-backed certificate authority under dir and answers for it. The
    /// constructor loads or creates, in order, the root CA, a time-stamping certificate, a PKCS#12
    /// client key and one key and certificate per subscriber line (six '|' fields; blank and '#'
    /// lines skipped; a sixth field of "revoked" marks revocation). A changed port, or missing CA
    /// files, reissues everything, because the CRL and OCSP addresses in each certificate carry the
    /// port. Every issued serial goes into the issued map with its revocation time, and both Crl
    /// and Ocsp answer from that map alone. Find looks a subscriber up by trimmed phone, whose key
    /// then signs through SignDigestInfo or SignPss. Timestamp answers RFC 3161 requests and
    /// rejects unreadable ones.
    /// </summary>
    class Subscriber
    {
        public string Phone, Name, Email, O, OU;
        public bool Revoked;
        public X509Certificate Cert;
        public AsymmetricKeyParameter Key;
    }

    class Pki
    {
        public const string ApP12Password = "ap-p12-secret";
        const string TsaPolicy = "2.999.1.1";
        static readonly SecureRandom Random = new SecureRandom();

        readonly string dir;
        readonly string baseUrl;
        X509Certificate caCert;
        AsymmetricKeyParameter caKey;
        X509Certificate tsaCert;
        AsymmetricKeyParameter tsaKey;
        readonly Dictionary<string, Subscriber> subscribers = new Dictionary<string, Subscriber>();
        // Serial number -> revocation time (null: good) of every certificate this CA issued.
        readonly Dictionary<BigInteger, DateTime?> issued = new Dictionary<BigInteger, DateTime?>();

        public Pki(string dir, int port, string subscribersFile)
        {
            this.dir = dir;
            this.baseUrl = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(dir);
            string portFile = Path.Combine(dir, "port.txt");
            bool renew = !File.Exists(portFile) || File.ReadAllText(portFile).Trim() != port.ToString();

            if (renew || !Load("ca", out caCert, out caKey))
            {
                renew = true;
                AsymmetricCipherKeyPair kp = NewKey();
                X509Name name = Name("C", "VN", "O", "Example Mobile PKI (stub)", "CN", "MobileSign Stub Root CA");
                X509V3CertificateGenerator gen = NewGenerator(name, name, kp.Public, 10);
                gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
                caCert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", kp.Private, Random));
                caKey = kp.Private;
                Save("ca", caCert, caKey);
            }

            if (renew || !Load("tsa", out tsaCert, out tsaKey))
            {
                AsymmetricCipherKeyPair kp = NewKey();
                tsaCert = Issue(Name("C", "VN", "O", "Example Mobile PKI (stub)", "CN", "MobileSign Stub TSA"), kp.Public,
                                KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, KeyPurposeID.id_kp_timeStamping);
                tsaKey = kp.Private;
                Save("tsa", tsaCert, tsaKey);
            }
            issued[tsaCert.SerialNumber] = null;

            string p12 = Path.Combine(dir, "ap.p12");
            if (renew || !File.Exists(p12))
            {
                AsymmetricCipherKeyPair kp = NewKey();
                X509Certificate apCert = Issue(Name("C", "VN", "O", "Example Application Provider", "CN", "AP client (stub)"), kp.Public,
                                               KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment, KeyPurposeID.id_kp_clientAuth);
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                store.SetKeyEntry("ap", new AsymmetricKeyEntry(kp.Private),
                                  new[] { new X509CertificateEntry(apCert), new X509CertificateEntry(caCert) });
                using (FileStream fs = File.Create(p12))
                    store.Save(fs, ApP12Password.ToCharArray(), Random);
            }
            using (FileStream fs = File.OpenRead(p12))
            {
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                store.Load(fs, ApP12Password.ToCharArray());
                foreach (string alias in store.Aliases.Where(store.IsKeyEntry))
                    issued[store.GetCertificate(alias).Certificate.SerialNumber] = null;
            }

            foreach (string line in File.ReadAllLines(subscribersFile, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] f = line.Split('|').Select(x => x.Trim()).ToArray();
                if (f.Length != 6) throw new FormatException("subscribers.txt: expected 6 fields separated by '|': " + line);
                Subscriber s = new Subscriber { Phone = f[0], Name = f[1], Email = f[2], O = f[3], OU = f[4], Revoked = f[5] == "revoked" };
                if (renew || !Load(s.Phone, out s.Cert, out s.Key))
                {
                    AsymmetricCipherKeyPair kp = NewKey();
                    s.Cert = Issue(Name("C", "VN", "O", s.O, "OU", s.OU, "CN", s.Name, "E", s.Email), kp.Public,
                                   KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, null);
                    s.Key = kp.Private;
                    Save(s.Phone, s.Cert, s.Key);
                }
                // Revoked at the moment it was made (a day after its NotBefore).
                issued[s.Cert.SerialNumber] = s.Revoked ? s.Cert.NotBefore.AddDays(1) : (DateTime?)null;
                subscribers[s.Phone] = s;
            }
            File.WriteAllText(portFile, port.ToString());
        }

        public IEnumerable<Subscriber> Subscribers { get { return subscribers.Values; } }

        public Subscriber Find(string phone)
        {
            Subscriber s;
            return phone != null && subscribers.TryGetValue(phone.Trim(), out s) ? s : null;
        }

        /// <summary>PKCS#1 v1.5 signature over the given bytes, which already are the DigestInfo (NONEwithRSA).</summary>
        public static byte[] SignDigestInfo(AsymmetricKeyParameter key, byte[] digestInfo)
        {
            ISigner signer = SignerUtilities.GetSigner("NONEwithRSA");
            signer.Init(true, key);
            signer.BlockUpdate(digestInfo, 0, digestInfo.Length);
            return signer.GenerateSignature();
        }

        /// <summary>RSASSA-PSS, SHA-256, MGF1 with SHA-256, salt 32 bytes, over the data as given.</summary>
        public static byte[] SignPss(AsymmetricKeyParameter key, byte[] data)
        {
            PssSigner signer = new PssSigner(new RsaBlindedEngine(), new Sha256Digest(), 32);
            signer.Init(true, new ParametersWithRandom(key, Random));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public byte[] Crl()
        {
            DateTime now = DateTime.UtcNow;
            X509V2CrlGenerator gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(caCert.SubjectDN);
            gen.SetThisUpdate(now.AddMinutes(-1));
            gen.SetNextUpdate(now.AddDays(7));
            foreach (KeyValuePair<BigInteger, DateTime?> e in issued)
                if (e.Value.HasValue) gen.AddCrlEntry(e.Key, e.Value.Value, CrlReason.KeyCompromise);
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caCert));
            gen.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
            return gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey, Random)).GetEncoded();
        }

        public byte[] Ocsp(byte[] body, out string note)
        {
            OCSPRespGenerator respGen = new OCSPRespGenerator();
            OcspReq req;
            try
            {
                req = new OcspReq(body);
            }
            catch (Exception)
            {
                note = "malformed request";
                return respGen.Generate(OCSPRespGenerator.MalformedRequest, null).GetEncoded();
            }
            DateTime now = DateTime.UtcNow;
            BasicOcspRespGenerator gen = new BasicOcspRespGenerator(new RespID(caCert.SubjectDN));
            List<string> notes = new List<string>();
            foreach (Req r in req.GetRequestList())
            {
                CertificateID id = r.GetCertID();
                DateTime? revoked;
                CertificateStatus status = new UnknownStatus();
                string text = "unknown";
                if (id.MatchesIssuer(caCert) && issued.TryGetValue(id.SerialNumber, out revoked))
                {
                    status = revoked.HasValue ? new RevokedStatus(revoked.Value, CrlReason.KeyCompromise) : CertificateStatus.Good;
                    text = revoked.HasValue ? "revoked" : "good";
                }
                gen.AddResponse(id, status, now, now.AddDays(1), null);
                notes.Add(id.SerialNumber.ToString(16) + " " + text);
            }
            Asn1OctetString nonce = req.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
            {
                X509ExtensionsGenerator ext = new X509ExtensionsGenerator();
                ext.AddExtension(OcspObjectIdentifiers.PkixOcspNonce, false, nonce.GetOctets());
                gen.SetResponseExtensions(ext.Generate());
            }
            BasicOcspResp basic = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey, Random), new[] { caCert }, now);
            note = string.Join(", ", notes);
            return respGen.Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
        }

        public byte[] Timestamp(byte[] body, out string note)
        {
            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(tsaKey, tsaCert, TspAlgorithms.Sha256, TsaPolicy);
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert, caCert }));
            tokenGen.SetAccuracySeconds(1);
            TimeStampResponseGenerator respGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);
            TimeStampResponse resp;
            try
            {
                resp = respGen.Generate(new TimeStampRequest(body), new BigInteger(64, Random), DateTime.UtcNow);
            }
            catch (Exception e)
            {
                resp = respGen.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, e.Message);
            }
            note = resp.Status == 0 ? "granted" : "rejected: " + resp.GetStatusString();
            return resp.GetEncoded();
        }

        X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, int keyUsage, KeyPurposeID purpose)
        {
            X509V3CertificateGenerator gen = NewGenerator(caCert.SubjectDN, subject, publicKey, 2);
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caCert));
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            if (purpose != null)
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, purpose == KeyPurposeID.id_kp_timeStamping, new ExtendedKeyUsage(purpose));
            GeneralName crl = new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ca/crl");
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] {
                new DistributionPoint(new DistributionPointName(new GeneralNames(crl)), null, null) }));
            gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ca/ocsp"))));
            X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey, Random));
            issued[cert.SerialNumber] = null;
            return cert;
        }

        static X509V3CertificateGenerator NewGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, int years)
        {
            DateTime from = DateTime.UtcNow.AddDays(-1);
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(64, Random).SetBit(63));
            gen.SetIssuerDN(issuer);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(from);
            gen.SetNotAfter(from.AddYears(years));
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
            return gen;
        }

        static AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(Random, 2048));
            return gen.GenerateKeyPair();
        }

        /// <summary>Pairs of attribute short name and value, in DER order, e.g. "C", "VN", "CN", "...".</summary>
        static X509Name Name(params string[] pairs)
        {
            List<DerObjectIdentifier> oids = new List<DerObjectIdentifier>();
            List<string> values = new List<string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                oids.Add((DerObjectIdentifier)X509Name.DefaultLookup[pairs[i].ToLowerInvariant()]);
                values.Add(pairs[i + 1]);
            }
            return new X509Name(oids, values);
        }

        // name.cer: DER certificate; name.key: PKCS#8 DER private key.
        bool Load(string name, out X509Certificate cert, out AsymmetricKeyParameter key)
        {
            string cer = Path.Combine(dir, name + ".cer"), pk = Path.Combine(dir, name + ".key");
            cert = null;
            key = null;
            if (!File.Exists(cer) || !File.Exists(pk)) return false;
            cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(cer));
            key = PrivateKeyFactory.CreateKey(File.ReadAllBytes(pk));
            return true;
        }

        void Save(string name, X509Certificate cert, AsymmetricKeyParameter key)
        {
            File.WriteAllBytes(Path.Combine(dir, name + ".cer"), cert.GetEncoded());
            File.WriteAllBytes(Path.Combine(dir, name + ".key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded());
        }
    }
}
