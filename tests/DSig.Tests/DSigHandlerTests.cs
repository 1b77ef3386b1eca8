/*
 * Drives DSigHandler through the example program, and reads its private state to check that the
 * PIN reaches the signer.
 */
using System.IO;
using System.Reflection;
using com.DraneBex.XML.DSig;
using Xunit;

namespace DSig.Tests
{
    public class DSigHandlerTests
    {
        [Fact]
        public void SignsWithTheCertificateChosenInTheDialog()
        {
            string dir = Support.NewFolder();
            File.WriteAllText(dir + "a.xml", "<doc>text</doc>");

            // Under this runtime the selection dialog lists the store on standard error and reads
            // a 1-based choice from standard input, so "2" picks bob and an empty line cancels.
            Run chosen = Support.Child("SignExample.exe", "2\n", "-if=" + dir + "a.xml", "-of=" + dir + "b.xml");
            Run cancelled = Support.Child("SignExample.exe", "\n", "-if=" + dir + "a.xml", "-of=" + dir + "c.xml");

            Assert.Equal(0, chosen.ExitCode);
            Assert.Contains("Моля изберете сертификат\n1. CN=alice signer\n2. CN=bob signer\n3. CN=nokey signer\n", chosen.Error);
            Support.AssertSignedBy(File.ReadAllText(dir + "b.xml"), "bob");
            Assert.NotEqual(0, cancelled.ExitCode);
            Assert.Contains("CryptUIDlgSelectCertificateFromStore - 1223", cancelled.Error);
            // Program returns before writing, so a cancelled run leaves no output file.
            Assert.False(File.Exists(dir + "c.xml"));
        }

        [Fact]
        public void SetPinHandsThePinToTheSigner()
        {
            DSigHandler dSig = new DSigHandler(new CmdParams());
            dSig.SetPin("1234");

            // certificateContainer and pasword are private, so reflection reads them by those
            // exact names.
            object signer = typeof(DSigHandler).GetField("certificateContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dSig);
            Assert.Equal("1234", signer.GetType().GetField("pasword", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(signer));
        }
    }
}
