using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using System.Security.Cryptography.X509Certificates;

namespace MelvaVex.Core.Certificate
{
    /// <summary>
    /// Reads personal certificates from the current user's My store. Every lookup returns null
    /// instead of throwing when the store cannot be opened or searched, so callers must check for
    /// null.
    /// </summary>
    public class DigitalCertificateInfo
    {

        /// <summary>
        /// Get list certificates by serial number
        /// </summary>
        /// <param name="serial">serial number</param>
        /// <returns></returns>
        public static List<X509Certificate2> GetListCert(string serial)
        {
            // Several serials may be passed separated by semicolons, so "A;B" yields two lookups.
            // An empty entry from a trailing semicolon is searched like any other value.
            string[] arrDigitalCert = serial.Split(new char[] { ';' });
            List<X509Certificate2> collection = new List<X509Certificate2>();
            // Create store for current user (requires security permissions)
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                // Open a connection to the certificate store
                store.Open(OpenFlags.OpenExistingOnly);

                // Results keep the input order, and a serial that matches nothing adds nothing, so
                // the list can be shorter than the input.
                foreach (var certSerialNumber in arrDigitalCert)
                {
                    X509Certificate2Collection certificates = new X509Certificate2Collection();
                    // Passing true keeps only certificates that pass chain validation, so an
                    // expired or untrusted certificate with a matching serial is left out.
                    foreach (X509Certificate2 item in store.Certificates.Find(X509FindType.FindBySerialNumber, certSerialNumber, true))
                    {
                        collection.Add(item);

                    }


                }

                // An empty list means that no serial matched, while null means that the store
                // failed.
                return collection;
            }
            catch (Exception ex)
            {
                _logger.Error("Get List Certificates From Store " + ex);
                // The store is still closed by the finally block after this return.
                return null;
            }
            finally
            {
                // Close the store even if an exception was thrown
                store.Close();
            }

        }

        /// <summary>
        /// Get  certificates by serial number
        /// </summary>
        /// <param name="serial">serial number</param>
        /// <returns></returns>
        public static X509Certificate2 GetCert(string serial)
        {
            // If no certificate matches, the caller gets this empty certificate rather than null.
            // Null is returned only when an exception occurs.
            X509Certificate2 oCert = new X509Certificate2();
            // Create store for current user (requires security permissions)
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {

                // Open a connection to the certificate store
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certificates = new X509Certificate2Collection();

                // Only valid certificates are considered. When several match, the last one
                // enumerated wins.
                foreach (X509Certificate2 item in store.Certificates.Find(X509FindType.FindBySerialNumber, serial, true))
                {
                    oCert = item;
                }
                return oCert;
            }
            catch (Exception ex)
            {
                _logger.Error("Get Certificates From Store " + ex);
                return null;
            }
            finally
            {
                // Close the store even if an exception was thrown
                store.Close();
            }

        }

        /// <summary>
        /// The logger is static, so it is initialised before any of the static methods can log.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns every certificate in the store whose issuer name contains the empty string,
        /// without any validity filtering.
        /// </summary>
        public static List<X509Certificate2> GetListCert()
        {
            List<X509Certificate2> collection = new List<X509Certificate2>();
            // Create store for current user (requires security permissions)
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                // Open a connection to the certificate store
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certificates = new X509Certificate2Collection();

                // Passing false means expired and untrusted certificates are included as well.
                foreach (X509Certificate2 item in store.Certificates.Find(X509FindType.FindByIssuerName, "", false))
                {
                    collection.Add(item);
                }
                return collection;
            }
            catch (Exception ex)
            {
                _logger.Error("Get List Certificates From Store " + ex);
                return null;
            }
            finally
            {
                // Close the store even if an exception was thrown
                store.Close();
            }

        }
    }
}
