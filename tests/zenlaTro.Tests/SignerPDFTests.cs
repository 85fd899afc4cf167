/*
 * Tests of SignerPDF.SignHashed on a two-page A4 PDF written with iTextSharp into a temporary
 * directory that Dispose deletes. One test opens the signed output and checks the signature by
 * hand. The other checks that failures come back as a status string instead of an exception.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

public class SignerPDFTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("zenlaTro").FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private string TwoPagePdf()
    {
        string path = Path.Combine(dir, "examen.pdf");
        using (FileStream stream = new FileStream(path, FileMode.Create))
        {
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("Hoja 1"));
            document.NewPage();
            document.Add(new Paragraph("Hoja 2"));
            document.Close();
        }
        return path;
    }

    private static X509Certificate2 RsaCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=Daniel Gomez", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
    }

    [Fact]
    public void SignHashed_SignsTheLastPageWithAVerifiablePkcs7OverTheByteRange()
    {
        string target = Path.Combine(dir, "firmado.pdf");

        string status = new SignerPDF().SignHashed(TwoPagePdf(), target, RsaCertificate(), "Proforma", "Consultorio", "A4BR", "", "S/TSA", 0);

        Assert.Equal("OK", status);
        byte[] signedPdf = File.ReadAllBytes(target);
        AcroFields fields = new PdfReader(signedPdf).AcroFields;
        string name = Assert.Single(fields.GetSignatureNames().Cast<string>());
        // The first entry of a field position is its page number, so 2 means the signature sits on
        // the last page.
        Assert.Equal(2, (int)fields.GetFieldPositions(name)[0]);

        PdfDictionary signature = fields.GetSignatureDictionary(name);
        byte[] contents = signature.GetAsString(PdfName.Contents).GetOriginalBytes();
        // Contents is padded after the signature structure. ReadEncodedValue gives the length of
        // the encoded value alone, and only that prefix is decoded.
        AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out int length);
        SignedCms cms = new SignedCms();
        cms.Decode(contents.Take(length).ToArray());
        // Verifies the signature only, without building a chain, since the certificate is
        // self-signed.
        cms.CheckSignature(true);

        PdfArray range = signature.GetAsArray(PdfName.Byterange);
        int[] r = Enumerable.Range(0, 4).Select(i => range.GetAsNumber(i).IntValue).ToArray();
        // ByteRange is offset, length, offset, length: the two spans around the Contents hole,
        // concatenated.
        byte[] signedBytes = signedPdf.Skip(r[0]).Take(r[1]).Concat(signedPdf.Skip(r[2]).Take(r[3])).ToArray();
        // The signed content must be the SHA-1 hash of exactly those bytes, embedded in the
        // PKCS#7.
        Assert.Equal(SHA1.HashData(signedBytes), cms.ContentInfo.Content);
    }

    [Fact]
    public void SignHashed_WithoutPrivateKeyOrWritableTarget_ReturnsTheErrorAsStatus()
    {
        // Reloading from RawData leaves a certificate with no private key.
        X509Certificate2 publicOnly = X509CertificateLoader.LoadCertificate(RsaCertificate().RawData);

        string status = new SignerPDF().SignHashed(TwoPagePdf(), Path.Combine(dir, "firmado.pdf"), publicOnly, "Proforma", "Consultorio", "A4BR", "", "S/TSA", 0);

        Assert.NotEqual("OK", status);

        // The target's directory does not exist, so the output can't be written.
        status = new SignerPDF().SignHashed(TwoPagePdf(), Path.Combine(dir, "no-existe", "firmado.pdf"), RsaCertificate(), "Proforma", "Consultorio", "A4BR", "", "S/TSA", 0);

        Assert.NotEqual("OK", status);
    }
}
