/*
 * Starts Harness.cs as a child process for each case and checks what the FormSigner window shows:
 * the title, the link, the store's certificates, the status text for a selection and the
 * certificate view. It also checks how the buttons and exit codes follow from the arguments. One
 * case swaps the store by pointing CRYPTOAPI_STORE at a temporary folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DSig.Tests
{
    public class FormSignerTests
    {
        [Fact]
        public void WindowListsTheStoreAndSignNeedsActivation()
        {
            Run run = Support.Program("show", "-if=a.xml", "-of=b.xml");

            // Closing the window other than by Cancel signs nothing either.
            Assert.Equal(1, run.ExitCode);
            // An icon that did not load would show its error in a message box.
            Assert.DoesNotContain("box:", run.Output);
            Assert.Contains("title: Избор на сертификат", run.Output);
            Assert.Contains("link: www.dsig-app.example", run.Output);
            // Each item prints as its text, second column and image index, in store order.
            Assert.Contains("item: alice signer | alice signer | 0\nitem: bob signer | bob signer | 0\nitem: nokey signer | nokey signer | 0\n", run.Output);
            // The sign button starts disabled even when both files are given.
            Assert.Contains("sign enabled: False", run.Output);
            Assert.Contains("debug visible: False", run.Output);
        }

        [Fact]
        public void SelectionShowsTheProviderAndItsImagePath()
        {
            string provider = "Microsoft Enhanced Cryptographic Provider v1.0";
            // The expected status text is built from the provider's Image Path under the registry
            // defaults.
            string imagePath = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + provider).GetValue("Image Path");

            Run run = Support.Program("status", "-if=a.xml", "-of=b.xml");

            string status = "status: " + provider + " ( " + imagePath + " )\n";
            // alice and bob show their provider and image path; nokey has no key provider info, so
            // it leaves the status empty.
            Assert.Contains(status + status + "status: \n", run.Output);
        }

        [Fact]
        public void SelectionShowsAProviderMissingFromTheRegistryByName()
        {
            string store = Support.NewFolder();
            Directory.CreateDirectory(store + "MY");
            File.Copy(Support.StoreCertificateFile("alice"), store + "MY/alice.cer");
            // This key provider info names a provider that has no registry entry.
            File.WriteAllText(store + "MY/alice.prov", "alice\nUnregistered Provider\n1\n");
            string defaultStore = Environment.GetEnvironmentVariable("CRYPTOAPI_STORE");
            Environment.SetEnvironmentVariable("CRYPTOAPI_STORE", store);
            try
            {
                Run run = Support.Program("status", "-if=a.xml", "-of=b.xml");

                Assert.Contains("status: Unregistered Provider\nopen: True", run.Output);
            }
            finally
            {
                // The variable is restored in finally so that later tests, which run one at a
                // time, see the default store.
                Environment.SetEnvironmentVariable("CRYPTOAPI_STORE", defaultStore);
            }
        }

        [Fact]
        public void DoubleClickPrintsTheCertificateView()
        {
            // view:1 selects bob, the second item, before calling the double-click handler.
            Run run = Support.Program("view:1", "-if=a.xml", "-of=b.xml");

            Assert.Contains("Описание на сертификата\nCertificate:", run.Output);
            Assert.Contains("Subject: CN=bob signer", run.Output);
        }

        [Fact]
        public void CallWithoutFilesOrRequestIsInvalid()
        {
            Run run = Support.Program("show", "-pin=1");

            // Without files or a request the program ends with -100 before the window shows, so no
            // title is printed.
            Assert.Equal(Support.Exit(-100), run.ExitCode);
            Assert.Contains("box:  | Invalid process call!", run.Output);
            Assert.DoesNotContain("title:", run.Output);
        }

        [Fact]
        public void CancelClosesWithOne()
        {
            Run run = Support.Program("cancel", "-request=r.xml");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("open: False", run.Output);
        }

        [Fact]
        public void DebugShowsTheArgumentsAndSignNeedsFiles()
        {
            Run run = Support.Program("debug", "-debug", "-pin=1");

            Assert.Contains("debug visible: True", run.Output);
            Assert.Contains("sign enabled: False", run.Output);
            // The debug box lists the executable path and then each argument, ACTION included,
            // joined by CRLF.
            Assert.Contains("box: Debug info | " + typeof(Harness).Assembly.Location + "\r\ndebug\r\n-debug\r\n-pin=1\r\n", run.Output);
        }
    }
}
