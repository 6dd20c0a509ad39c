using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// Finds, picks and describes the certificates replication authenticates with, from the
    /// personal store of the computer.
    /// </summary>
    internal sealed class CertificateUtils
    {
        private readonly HyperVManager manager;

        public CertificateUtils(HyperVManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Gets the certificate with a thumbprint; null when the store has none.
        /// </summary>
        public X509Certificate2 GetCertificateFromThumbprint(string thumbprint)
        {
            if (String.IsNullOrEmpty(thumbprint))
            {
                return null;
            }

            X509Certificate2Collection found = Certificates().Find(X509FindType.FindByThumbprint, thumbprint, false);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// Lets the user pick one certificate of the store; null when cancelled.
        /// </summary>
        public X509Certificate2 SelectCertificate(IntPtr owner)
        {
            X509Certificate2Collection chosen = X509Certificate2UI.SelectFromCollection(Certificates(), "Select Certificate",
                "Select the certificate the replication of " + this.manager.HyperVHost + " authenticates with.", X509SelectionFlag.SingleSelection, owner);
            return chosen.Count > 0 ? chosen[0] : null;
        }

        /// <summary>
        /// Gets the common name of a distinguished name: "CN=host1, O=Contoso" gives "host1"; a
        /// name without CN is returned whole.
        /// </summary>
        public static string ExtractName(string distinguishedName)
        {
            string part = (distinguishedName ?? String.Empty).Split(',').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
            return part != null ? part.Substring(3) : distinguishedName;
        }

        /// <summary>
        /// Gets the purposes of the certificate's enhanced key usage, as "Server Authentication,
        /// Client Authentication".
        /// </summary>
        public static string GetExtendedUsage(X509Certificate2 certificate)
        {
            var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            return usage == null ? String.Empty : String.Join(", ", usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Select(o => o.FriendlyName ?? o.Value));
        }

        private static X509Certificate2Collection Certificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                return store.Certificates;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return new X509Certificate2Collection();
            }
            finally
            {
                store.Close();
            }
        }
    }
}
