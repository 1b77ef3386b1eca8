/*
 * Starts the program or the example as a mono child process, feeds its standard input, and
 * captures its output, error stream and exit code. It also checks that a signed XML file verifies
 * against a certificate from the test store. The store folder comes from CRYPTOAPI_STORE. Tests
 * run one at a time, which matters because one test changes that variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSig.Tests
{
    class Run
    {
        public int ExitCode;
        public string Output;
        public string Error;
    }

    /// <summary>
    /// tests/run makes the store: alice and bob imported with their keys, nokey without key
    /// provider info, listed in that order.
    /// </summary>
    static class Support
    {
        /// <summary>
        /// The child executables are looked up next to this test assembly.
        /// </summary>
        static readonly string Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>Runs the program through Harness.cs.</summary>
        public static Run Program(params string[] args)
        {
            return Child("DSig.Tests.exe", "", args);
        }

        public static Run Child(string exe, string input, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path with spaces stays one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, exe) }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // child that fills either pipe cannot block both processes.
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing input lets a child that is waiting for a line see the end of input.
                process.StandardInput.Close();
                Run run = new Run { Output = process.StandardOutput.ReadToEnd() };
                // A child that runs longer than 60 seconds fails the test.
                Assert.True(process.WaitForExit(60000), exe + " did not end");
                run.Error = error.Result;
                run.ExitCode = process.ExitCode;
                return run;
            }
        }

        /// <summary>The exit code a process sees for the program's result.</summary>
        public static int Exit(int result)
        {
            // Only the low byte survives as the exit code, so -100 becomes 156, -200 becomes 56
            // and -300 becomes 212.
            return result & 0xFF;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The trailing slash lets callers append file names directly.
            return folder + "/";
        }

        public static string StoreCertificateFile(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("CRYPTOAPI_STORE"), "MY", name + ".cer");
        }

        public static X509Certificate2 StoreCertificate(string name)
        {
            return new X509Certificate2(StoreCertificateFile(name));
        }

        /// <summary>
        /// Checks the enveloped signature against the certificate, and that KeyInfo carries the
        /// certificate and its RSA key.
        /// </summary>
        public static void AssertSignedBy(string xml, string name)
        {
            X509Certificate2 certificate = StoreCertificate(name);
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.DocumentElement.SelectSingleNode("ds:Signature", ns));
            // Passing true verifies only the signature, not the certificate's chain.
            Assert.True(signedXml.CheckSignature(certificate, true));
            // The reference must use the canonicalization-with-comments transform.
            Assert.NotNull(document.SelectSingleNode("//ds:Transform[@Algorithm='" + SignedXml.XmlDsigC14NWithCommentsTransformUrl + "']", ns));
            Assert.Equal(Convert.ToBase64String(certificate.RawData), document.SelectSingleNode("//ds:X509Certificate", ns).InnerText);
            RSAParameters key = ((RSA)certificate.PublicKey.Key).ExportParameters(false);
            // The RSA modulus and exponent in KeyInfo must equal the certificate's public key.
            Assert.Equal(Convert.ToBase64String(key.Modulus), document.SelectSingleNode("//ds:RSAKeyValue/ds:Modulus", ns).InnerText);
            Assert.Equal(Convert.ToBase64String(key.Exponent), document.SelectSingleNode("//ds:RSAKeyValue/ds:Exponent", ns).InnerText);
        }
    }
}
