/*
 * Finds a signing certificate in the Windows personal store of the current user or, when asked for
 * "Local", the local machine, and returns it with a Spanish status text. Seek_Certificate takes
 * one of four paths, chosen by whether the user and issuer filters are empty: an interactive
 * picker, or a search of subjects for a SERIALNUMBER component. Every path ends in the same
 * checks. The certificate is converted to a BouncyCastle object, optionally checked through
 * RevokeAnalize against the CRL it names, and accepted only if it has a private key. The chosen
 * certificate and the intermediate tables stay in public fields.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using System.Text;
using System.Net;

public class SeekerCert
{
    /// <summary>
    /// Last certificate picked or matched by Seek_Certificate; it is set even when the revocation
    /// or private-key check then rejects it.
    /// </summary>
    public X509Certificate2 certSelected;
    /// <summary>
    /// Reset at the start of each search; in the user-search paths it becomes true on a subject
    /// match and stays true even if later checks fail, so pStatus is the final verdict.
    /// </summary>
    public bool CertificateFound;
    /// <summary>
    /// Row of the last subject match in the user-only path; the issuer-and-user path keeps its
    /// match in a local instead.
    /// </summary>
    public int kFound;
    /// <summary>
    /// One column per row: the Subject of the certificate at the same index in collection, rebuilt
    /// by the paths that search by user.
    /// </summary>
    public string[,] Data_Table;
    /// <summary>
    /// Candidates of the latest search, by issuer name or by validity now; the issuer-only picker
    /// path leaves it unchanged.
    /// </summary>
    public X509Certificate2Collection collection;

    /// <summary>
    /// A pStoreCert of exactly "Local" selects the machine store; anything else keeps the user
    /// store. pObjCert stays null unless pStatus is "OK".
    /// </summary>
    public void Seek_Certificate(string pUser, string pIssuerName, string pStoreCert, bool seekRevoke, out X509Certificate2 pObjCert, out string pStatus)
    {
        pObjCert = null;
        pStatus = "";
        CertificateFound = false;
        X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        if (pStoreCert == "Local")
        {
            x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        }
        // Issuer given, user empty: only valid certificates from that issuer (validOnly true) go
        // to a single-selection dialog; cancelling yields an empty collection and the
        // no-certificates status.
        if (pUser == "" & pIssuerName != "")
        {
            x509Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = X509Certificate2UI.SelectFromCollection(x509Store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true),
            "Seleccionar el Certificado para Firmar", "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);
            if (certs.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator x509Certificate2Enumerator = certs.GetEnumerator();
                    // SingleSelection returns at most one entry, so the first item is the user's
                    // choice.
                    x509Certificate2Enumerator.MoveNext();
                    certSelected = x509Certificate2Enumerator.Current;
                    // Passes when the CRL check does not report revocation or when seekRevoke is
                    // false; RevokeAnalize reports any download or parse failure as revoked.
                    if (!RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else { pStatus = "Certificado revocado"; }
                }
                catch (Exception)
                {
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados para esa AC";
            }
        }
        // Both filters given: no dialog; the certificate is found by matching the user text inside
        // a SERIALNUMBER component of the subject.
        if (pUser != "" & pIssuerName != "")
        {
            x509Store.Open(OpenFlags.ReadOnly);
            collection = x509Store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);
            Data_Table = new string[collection.Count, 1];
            X509Certificate2Enumerator x509Certificate2Enumerator = collection.GetEnumerator();
            while (x509Certificate2Enumerator.MoveNext())
            {
                X509Certificate2 item = x509Certificate2Enumerator.Current;
                // IndexOf puts each subject on its certificate's row, so row i of Data_Table
                // describes collection[i].
                Data_Table[collection.IndexOf(item), 0] = item.Subject;
            }
            int certFound = 0;
            for (int i = 0; i < collection.Count; i++)
            {
                // Splitting on commas gives the subject's components; one matches when it contains
                // both SERIALNUMBER and the trimmed user text. Example: " SERIALNUMBER=12345"
                // matches user "12345" and also "234".
                string[] subject = Data_Table[i, 0].Split(',');
                for (int j = 0; j < subject.Length; j++)
                {
                    if ((subject[j].Contains("SERIALNUMBER") && subject[j].Contains(pUser.Trim())))
                    {
                        CertificateFound = true;
                        // Later matches overwrite earlier ones, so the last matching certificate
                        // in collection order wins.
                        certFound = i;
                    }
                }
            }
            if (CertificateFound)
            {
                // A new X509Certificate2 is built from the matched entry's handle.
                certSelected = new X509Certificate2(collection[certFound].Handle);
                if (!RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                {
                    if (certSelected.HasPrivateKey)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else { pStatus = "Certificado revocado"; }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario y esa AC";
            }
        }
        // No filters: every certificate valid at the current time is offered in the picker.
        if (pUser == "" & pIssuerName == "")
        {
            x509Store.Open(OpenFlags.ReadOnly);
            collection = x509Store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            X509Certificate2Collection fcollection = X509Certificate2UI.SelectFromCollection(collection, "Seleccionar el Certificado para Firmar",
            "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);
            if (fcollection.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator x509Certificate2Enumerator = fcollection.GetEnumerator();
                    x509Certificate2Enumerator.MoveNext();
                    certSelected = x509Certificate2Enumerator.Current;
                    if (!RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else { pStatus = "Certificado revocado"; }
                }
                catch (Exception)
                {
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados vigentes";
            }
        }
        // User only: the same SERIALNUMBER search as the issuer path, but over all certificates
        // valid now; the row is kept in kFound.
        if (pUser != "" & pIssuerName == "")
        {
            x509Store.Open(OpenFlags.ReadOnly);
            collection = x509Store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            Data_Table = new string[collection.Count, 1];
            X509Certificate2Enumerator x509Certificate2Enumerator = collection.GetEnumerator();
            while (x509Certificate2Enumerator.MoveNext())
            {
                X509Certificate2 item = x509Certificate2Enumerator.Current;
                Data_Table[collection.IndexOf(item), 0] = item.Subject;
            }
            kFound = 0;
            for (int i = 0; i < collection.Count; i++)
            {
                string[] subject = Data_Table[i, 0].Split(',');
                for (int j = 0; j < subject.Length; j++)
                {
                    if ((subject[j].Contains("SERIALNUMBER") && subject[j].Contains(pUser.Trim())))
                    {
                        CertificateFound = true;
                        kFound = i;
                    }
                }
            }
            if (CertificateFound)
            {
                certSelected = new X509Certificate2(collection[kFound].Handle);
                if (!RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                {
                    if (certSelected.HasPrivateKey)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else { pStatus = "Certificado revocado"; }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario";
            }
        }
    }
    /// <summary>
    /// Returns true when the certificate is listed in the CRL it points to. It also returns true
    /// when any step fails, such as a missing CRL distribution point extension, no "http"…".crl"
    /// text, a download error or an unreadable CRL.
    /// </summary>
    private static bool RevokeAnalize(Org.BouncyCastle.X509.X509Certificate certi)
    {
        bool bRevoke = false;
        try
        {
            Asn1OctetString asn = certi.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            byte[] vUrl = asn.GetEncoded();
            // The extension's DER bytes are read as text only to locate a URL; only the first
            // "http" and the first ".crl" are used.
            string sCadena = Encoding.UTF8.GetString(vUrl);
            int iDel = sCadena.IndexOf("http");
            // The length runs from the start of "http" through the end of ".crl", hence the + 4.
            // Example: "http" at 10 and ".crl" at 40 give 34 characters, covering indexes 10 to
            // 43.
            int iAl = sCadena.IndexOf(".crl") - iDel + 4;
            sCadena = sCadena.Substring(iDel, iAl);
            WebClient client = new WebClient();
            byte[] vdRevoke = client.DownloadData(sCadena);
            // BouncyCastle parses the downloaded CRL and checks whether it lists this certificate.
            bRevoke = new X509CrlParser().ReadCrl(vdRevoke).IsRevoked(certi);
        }
        catch (Exception)
        {
            bRevoke = true;
        }
        return bRevoke;
    }
}
