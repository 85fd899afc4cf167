/*
 * Signs a PDF with a Windows-store certificate. iTextSharp reserves a signature field, the signed
 * byte ranges are hashed with SHA-1, and a CMS signature over that hash is embedded. SignHashed
 * places a visible box from a placement code and writes the legend. It then prepares the file with
 * fixed space for the signature and asks SignMsg for the CMS bytes before closing. Errors from
 * creating the stamper and from signing come back as the status text.
 */
using Org.BouncyCastle.X509;
using System;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Disig.TimeStampClient;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Asn1.Cmp;
using System.Collections;

public class SignerPDF
{
    /// <summary>
    /// Last status of SignHashed: "OK" or an exception message.
    /// </summary>
    public string wStatus;

    /// <summary>
    /// Source is read and the signed copy goes to Target, which is created or overwritten. PageSign
    /// 0 means the last page, and TSA is passed on to SignMsg.
    /// </summary>
    public string SignHashed(string Source, string Target, X509Certificate2 Certificate, string Reason, string Location, string Place, string Leyenda, string TSA, int PageSign)
    {
        wStatus = "OK";
        X509CertificateParser X509Parser = new X509CertificateParser();
        Org.BouncyCastle.X509.X509Certificate[] CertOut = { X509Parser.ReadCertificate(Certificate.RawData) };
        PdfReader lector = new PdfReader(Source);
        PdfStamper pdfStamper = null;
        try
        {
            // The '\0' version argument keeps the source PDF version; if Target can't be opened,
            // its message is returned at once.
            pdfStamper = PdfStamper.CreateSignature(lector, new System.IO.FileStream(Target, System.IO.FileMode.Create), '\0');
        }
        catch (Exception ex)
        {
            wStatus = ex.Message;
            return wStatus;
        }
        PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
        if (PageSign == 0)
        {
            PageSign = lector.NumberOfPages;
        }
        // Place codes pick fixed rectangles in PDF points from the lower-left corner; an empty
        // code also gives A4BR, and an unknown code sets no visible rectangle.
        if ((Place == "") | (Place == "A4BR"))
        {
            signatureAppearance.SetVisibleSignature(new Rectangle(340, 5, 600, 150), PageSign, null);
        }
        if (Place == "A4TL")
        {
            signatureAppearance.SetVisibleSignature(new Rectangle(50, 750, 300, 780), PageSign, null);
        }
        if (Place == "A4TR")
        {
            signatureAppearance.SetVisibleSignature(new Rectangle(350, 750, 600, 780), PageSign, null);
        }
        if (Place == "A4BL")
        {
            // A4BL counts the signatures already in the document and uses the next of six slots
            // along the bottom edge. With six or more existing signatures, no rectangle is set.
            // Example: two prior signatures select the slot from x 215 to 325.
            PdfReader reader1 = new PdfReader(lector);
            int totalSigns = reader1.AcroFields.GetSignatureNames().Count;
            if (totalSigns == 0) { signatureAppearance.SetVisibleSignature(new Rectangle(5, 5, 105, 125), PageSign, "Signature"); }
            if (totalSigns == 1) { signatureAppearance.SetVisibleSignature(new Rectangle(110, 5, 210, 125), PageSign, "Signature"); }
            if (totalSigns == 2) { signatureAppearance.SetVisibleSignature(new Rectangle(215, 5, 325, 125), PageSign, "Signature"); }
            if (totalSigns == 3) { signatureAppearance.SetVisibleSignature(new Rectangle(330, 5, 430, 125), PageSign, "Signature"); }
            if (totalSigns == 4) { signatureAppearance.SetVisibleSignature(new Rectangle(435, 5, 535, 125), PageSign, "Signature"); }
            if (totalSigns == 5) { signatureAppearance.SetVisibleSignature(new Rectangle(540, 5, 640, 125), PageSign, "Signature"); }
        }
        try
        {
            signatureAppearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, 9, iTextSharp.text.Font.NORMAL);
            string fieldCN = iTextSharp.text.pdf.PdfPkcs7.GetSubjectFields(CertOut[0]).GetField("CN");
            // The legend time is day/month/year and 24-hour, each part padded to two digits; for
            // example, day 5 and month 3 print as 05/03, and 9:07 as 09:07.
            string sLeyenda = Leyenda + "\nFirmado por: " + fieldCN.ToUpper() + "\nEn fecha y Hora: "
            + DateTime.Now.Day.ToString().PadLeft(2, '0') + "/" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "/" + DateTime.Now.Year.ToString() + " "
            + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0')
            + "\nRazón: " + Reason.ToUpper() + "\nLugar: " + Location.ToUpper();
            signatureAppearance.Layer2Text = sLeyenda;
            signatureAppearance.Reason = Reason;
            signatureAppearance.Location = Location;
            // Only the public certificate chain is given, with no private key, so the signature
            // bytes are supplied later through Close.
            signatureAppearance.SetCrypto(null, CertOut, null, null);
            signatureAppearance.Acro6Layers = true;
            signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;
            #region pdfsign
            // The adbe.pkcs7.sha1 subfilter matches what SignMsg produces: a CMS signature whose
            // content is the SHA-1 digest.
            PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);
            dic.Date = new PdfDate(signatureAppearance.SignDate);
            dic.Name = iTextSharp.text.pdf.PdfPkcs7.GetSubjectFields(CertOut[0]).GetField("CN");
            if (signatureAppearance.Reason != null)
            {
                dic.Reason = signatureAppearance.Reason;
            }
            if (signatureAppearance.Location != null)
            {
                dic.Location = signatureAppearance.Location;
            }
            signatureAppearance.CryptoDictionary = dic;
            // Room is reserved for up to 4000 signature bytes; the excluded Contents entry takes
            // 8002 characters because hex doubles each byte and adds two angle brackets.
            int contentEstimated = 4000;
            System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
            exc.Add(PdfName.Contents, contentEstimated * 2 + 2);
            // PreClose writes the document with that placeholder; RangeStream then yields every
            // byte except the placeholder.
            signatureAppearance.PreClose(exc);
            System.Security.Cryptography.HashAlgorithm sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            System.IO.Stream s = signatureAppearance.RangeStream;
            int read = 0;
            byte[] buff = new byte[8192];
            while ((read = s.Read(buff, 0, 8192)) > 0)
            {
                sha.TransformBlock(buff, 0, read, buff, 0);
            }
            // A zero-length final block completes the digest after the chunked reads.
            sha.TransformFinalBlock(buff, 0, 0);
            byte[] pk = SignMsg(sha.Hash, Certificate, false, Source, TSA);
            byte[] outc = new byte[contentEstimated];
            PdfDictionary dic2 = new PdfDictionary();
            // The CMS bytes are copied into the zero-filled 4000-byte buffer; a longer signature
            // makes Array.Copy throw, and its message becomes the status.
            Array.Copy(pk, 0, outc, 0, pk.Length);
            dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
            // Close writes the reserved Contents as hex and finishes Target.
            signatureAppearance.Close(dic2);
            #endregion
        }
        catch (Exception ex)
        {
            wStatus = ex.Message;
        }
        return wStatus;
    }
    /// <summary>
    /// Wraps the given hash as CMS content, attached because Detached is false at the call, and
    /// signs it with the certificate's private key.
    /// </summary>
    private static byte[] SignMsg(byte[] Message, X509Certificate2 SignerCertificate, bool Detached, string Source, string TSA)
    {
        if (TSA != "S/TSA")
        {
            try
            {
                byte[] Timestamp = TimeStampClient.RequestTimeStampToken(TSA, Source).ToByteArray();
                Pkcs9AttributeObject TimestampAttribute = new Pkcs9AttributeObject("1.2.840.113549.1.9.16.2.14", Timestamp);
            }
            catch (Exception)
            {
                TSA = "S/TSA";
            }
        }
        SignedCms signedcms = new SignedCms(new ContentInfo(Message), Detached);
        CmsSigner signer = new CmsSigner(SignerCertificate);
        // Only the signer certificate goes into the CMS, not its chain.
        signer.IncludeOption = X509IncludeOption.EndCertOnly;
        // With silent set to false, Windows may show a prompt, such as a PIN dialog, if the key
        // needs one.
        signedcms.ComputeSignature(signer, false);
        return signedcms.Encode();
    }
}
