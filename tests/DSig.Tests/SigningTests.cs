/*
 * Runs real signing through Harness.cs with the sign action and checks the written files: the
 * signer, the kept content, the output encoding and request files resolved under -path. It also
 * checks the exit codes and message boxes for bad calls, bad requests and failed signing.
 * WorkDirPathRejectsWhatLeavesIt calls the private path check directly on a form that is never
 * shown.
 */
using System.IO;
using System.Reflection;
using System.Text;
using com.DraneBex.XML.DSig;
using Xunit;

namespace DSig.Tests
{
    public class SigningTests
    {
        /// <summary>
        /// The comment and the Cyrillic text check that the signed output keeps comments and is
        /// written as UTF-8.
        /// </summary>
        const string Content = "<doc><!-- kept --><name>Подпис</name></doc>";

        [Fact]
        public void SignsTheFilePairAndCloses()
        {
            string dir = Support.NewFolder();
            File.WriteAllText(dir + "a.xml", Content);

            // sign:0 selects alice, and the relative -if and -of names are taken under -path.
            Run run = Support.Program("sign:0", "-if=a.xml", "-of=b.xml", "-path=" + dir, "-pin=1234");

            Assert.Equal(0, run.ExitCode);
            // A successful sign closes the window itself, before the harness would.
            Assert.Contains("open: False", run.Output);
            byte[] bytes = File.ReadAllBytes(dir + "b.xml");
            // A first byte of '<' shows that the UTF-8 file has no byte order mark.
            Assert.Equal((byte)'<', bytes[0]);
            string xml = Encoding.UTF8.GetString(bytes);
            // The Signature element is appended as the root's last child, after the untouched
            // original content.
            Assert.StartsWith("<doc><!-- kept --><name>Подпис</name><Signature", xml);
            Support.AssertSignedBy(xml, "alice");
        }

        [Fact]
        public void WritesInTheGivenEncodingWithoutByteOrderMark()
        {
            string dir = Support.NewFolder();
            File.WriteAllText(dir + "a.xml", "<doc><name>Signer</name></doc>");

            Assert.Equal(0, Support.Program("sign:1", "-if=a.xml", "-of=ascii.xml", "-path=" + dir, "-encoding=ASCII").ExitCode);
            Assert.Equal(0, Support.Program("sign:1", "-if=a.xml", "-of=utf16.xml", "-path=" + dir, "-encoding=UTF16LE").ExitCode);

            byte[] ascii = File.ReadAllBytes(dir + "ascii.xml");
            Assert.Equal((byte)'<', ascii[0]);
            // Every byte being below 0x80 shows that the ASCII encoding was applied.
            Assert.All(ascii, b => Assert.True(b < 0x80));
            Support.AssertSignedBy(Encoding.ASCII.GetString(ascii), "bob");
            byte[] utf16 = File.ReadAllBytes(dir + "utf16.xml");
            // UTF-16LE shows as '<', 0, 'd', 0, with no leading byte order mark.
            Assert.Equal(new byte[] { (byte)'<', 0, (byte)'d', 0 }, new[] { utf16[0], utf16[1], utf16[2], utf16[3] });
            Support.AssertSignedBy(Encoding.Unicode.GetString(utf16), "bob");
        }

        [Fact]
        public void SignsEveryFileOfTheRequestUnderPath()
        {
            string dir = Support.NewFolder();
            Directory.CreateDirectory(dir + "in");
            File.WriteAllText(dir + "in/1.xml", Content);
            File.WriteAllText(dir + "in/2.xml", "<other/>");
            // Each File entry names an input and an output relative to -path, so an output may
            // land in a different folder from its input.
            File.WriteAllText(dir + "req.xml", "<Request><File><in>in/1.xml</in><out>1.signed.xml</out></File><File><in>in/2.xml</in><out>in/2.signed.xml</out></File></Request>");

            Run run = Support.Program("sign:1", "-request=req.xml", "-path=" + dir);

            Assert.Equal(0, run.ExitCode);
            Support.AssertSignedBy(File.ReadAllText(dir + "1.signed.xml"), "bob");
            Support.AssertSignedBy(File.ReadAllText(dir + "in/2.signed.xml"), "bob");
        }

        [Fact]
        public void RequestEntryLeavingPathStops()
        {
            string dir = Support.NewFolder();
            Directory.CreateDirectory(dir + "work");
            File.WriteAllText(dir + "a.xml", Content);
            File.WriteAllText(dir + "work/req.xml", "<Request><File><in>../a.xml</in><out>b.xml</out></File></Request>");

            // The request itself is found under work/, and its entry ../a.xml points outside that
            // folder.
            Run run = Support.Program("sign:0", "-request=req.xml", "-path=" + dir + "work/");

            // The escaping entry ends the run with -200 and writes nothing.
            Assert.Equal(Support.Exit(-200), run.ExitCode);
            Assert.Contains("box: Грешка | Invalid process call!", run.Output);
            Assert.False(File.Exists(dir + "work/b.xml"));
        }

        [Fact]
        public void WorkDirPathRejectsWhatLeavesIt()
        {
            string dir = Support.NewFolder();
            // A name that steps out and back in is accepted and returned in its normalised form.
            Assert.Equal(dir + "in/a.xml", WorkDirPath(dir, "in/../in/a.xml"));
            Assert.Null(WorkDirPath(dir, "../a.xml"));
            // The work directory is prefixed as it is, so without its separator the name leaves it.
            Assert.Null(WorkDirPath(dir.TrimEnd('/'), "a.xml"));
        }

        [Fact]
        public void RequestFileThatCannotBeLoadedGivesMinus300()
        {
            string dir = Support.NewFolder();
            File.WriteAllText(dir + "broken.xml", "<Request>");

            // A missing request file and one with unclosed XML both give -300, with the load
            // error's message in the box.
            Run missing = Support.Program("sign:0", "-request=missing.xml", "-path=" + dir);
            Run broken = Support.Program("sign:0", "-request=broken.xml", "-path=" + dir);

            Assert.Equal(Support.Exit(-300), missing.ExitCode);
            Assert.Contains("box: Invalid process call! | Could not find file", missing.Output);
            Assert.Equal(Support.Exit(-300), broken.ExitCode);
            Assert.Contains("box: Invalid process call! |", broken.Output);
        }

        [Fact]
        public void SignWithoutSelectionAsksForACertificate()
        {
            Run run = Support.Program("sign", "-if=a.xml", "-of=b.xml");

            // With nothing selected the sign handler asks for a certificate, keeps the window open
            // and leaves the result at 1.
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("box: Грешка | Моля изберете сертификат.", run.Output);
            Assert.Contains("open: True", run.Output);
        }

        [Fact]
        public void FailedSigningShowsTheErrorAndStaysOpen()
        {
            string dir = Support.NewFolder();
            File.WriteAllText(dir + "text.xml", "not xml");
            File.WriteAllText(dir + "a.xml", Content);

            Run notXml = Support.Program("sign:0", "-if=text.xml", "-of=b.xml", "-path=" + dir);
            // Text that is not XML fails at load, and nokey, the third item, fails at
            // ComputeSignature; both end with -200 and keep the window open.
            Run noKey = Support.Program("sign:2", "-if=a.xml", "-of=b.xml", "-path=" + dir);

            Assert.Equal(Support.Exit(-200), notXml.ExitCode);
            Assert.Contains("box: Грешка | Data at the root level is invalid", notXml.Output);
            Assert.Contains("open: True", notXml.Output);
            Assert.Equal(Support.Exit(-200), noKey.ExitCode);
            Assert.Contains("box: Грешка | Sign error - ComputeSignature", noKey.Output);
            Assert.Contains("open: True", noKey.Output);
            // Neither failure leaves an output file.
            Assert.False(File.Exists(dir + "b.xml"));
        }

        static string WorkDirPath(string workDir, string fileName)
        {
            // The form is only constructed; its private cmd field is set by reflection so that
            // GetWorkDirPath sees the given -path.
            FormSigner form = new FormSigner();
            typeof(FormSigner).GetField("cmd", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, CmdParamsParser.Parse(new[] { "-path=" + workDir }));
            return (string)typeof(FormSigner).GetMethod("GetWorkDirPath", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { fileName });
        }
    }
}
