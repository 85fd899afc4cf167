// Stand-in for the Disig.TimeStampClient library, which no package registry serves.
// It holds only the two members that SignerPDF calls: an RFC 3161 time-stamp request for the
// SHA-256 hash of a file, posted to the TSA URL, with the response checked against the request
// through BouncyCastle's Tsp classes, and the token returned as bytes.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace Disig.TimeStampClient
{
    public class TimeStampToken
    {
        private readonly Org.BouncyCastle.Tsp.TimeStampToken token;

        internal TimeStampToken(Org.BouncyCastle.Tsp.TimeStampToken token)
        {
            this.token = token;
        }

        public byte[] ToByteArray()
        {
            return token.GetEncoded();
        }
    }

    public static class TimeStampClient
    {
        public static TimeStampToken RequestTimeStampToken(string tsaUri, string pathToFile)
        {
            byte[] hash;
            using (FileStream stream = File.OpenRead(pathToFile))
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(stream);
            }
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha256, hash, new BigInteger(64, new SecureRandom()));

            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.ContentType, "application/timestamp-query");
            TimeStampResponse response = new TimeStampResponse(client.UploadData(tsaUri, request.GetEncoded()));
            response.Validate(request);
            if (response.TimeStampToken == null)
            {
                throw new Exception("TSA: " + response.GetStatusString());
            }
            return new TimeStampToken(response.TimeStampToken);
        }
    }
}
