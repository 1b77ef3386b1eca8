using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace com.DraneBex.XML.DSig
{
    public class DSigHandler
    {
        private XmlDocument xmlDocument;
        private SignerCertificate certificateContainer;
        private string LastErrorMessage;

        /// <summary>
        /// A PIN given on the command line is passed on to unlock the private key.
        /// </summary>
        public DSigHandler(CmdParams cmd)
        {
            if (cmd.Password != null)
            {
                certificateContainer = new SignerCertificate(cmd.Password);
            }
            else
            {
                certificateContainer = new SignerCertificate();
            }
        }

        public string GetLastErrorMessage()
        {
            return LastErrorMessage;
        }

        public bool ChooseCertificate(int hwnd, string title, string msg)
        {
            bool isChoosed = certificateContainer.ChooseCertificate(hwnd, title, msg);
            LastErrorMessage = certificateContainer.GetLastErrorMessage();
            return isChoosed;
        }

        public void SetCertificateContext(IntPtr pCertContextToLoad)
        {
            certificateContainer.SetCertificateContext(pCertContextToLoad);
        }

        public void SetPin(string password)
        {
            certificateContainer.SetPin(password);
        }

        /// <summary>
        /// Loads given xml file and update XmlDocument.
        /// </summary>
        /// <param name="xmlFile">Path to xml file.</param>	
        /// <returns>true on success, false on failure.</returns>
		private bool LoadXml(string xmlFile)
		{
            xmlDocument = new XmlDocument();
            xmlDocument.PreserveWhitespace = false;
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlDocument.XmlResolver = null;

            try
            {
                // Load Xml file.
                xmlDocument.Load(xmlFile);
            }
            catch (XmlException ex)
            {
                LastErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

       

        /// <summary>
        /// Generate signed xml string from xml document.
        /// </summary>
        /// <returns></returns>
        private string GetSignedXMLString()
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xmlDocument.WriteTo(xw);
            xw.Close();
            return sw.ToString();
        }

        /// <summary>
        /// Creates signed xml document (XmlDocument) from SignedXml class.
        /// </summary>
		private bool Sign()
		{
            X509Certificate x509 = certificateContainer.certificate;

			// Create SignedXml object.
            SignedXml signedXml = new SignedXml(xmlDocument);
            try
            {
                // A null key, returned when provider info is missing or opening the key fails, is
                // not caught here; ComputeSignature then fails and its handler reports it.
                signedXml.SigningKey = certificateContainer.RSACryptoServiceProviderFromCertContext();
            }
            catch (CryptographicException ex)
            {
                LastErrorMessage = "Грешка при четене на PrivateKey\r\n";
                LastErrorMessage += ex.Message;
                return false;
            }
			

            // Retrieve the value of the "Signature" element in the SignedXml object.
            Signature xmlSignature = signedXml.Signature;

			Reference reference = new Reference();
            // Reference the whole document.
			reference.Uri = "";

			XmlDsigEnvelopedSignatureTransform envelopedSignature = new XmlDsigEnvelopedSignatureTransform();
			// This canonicalization keeps comments, so comments in the input are covered by the
			// digest.
			XmlDsigC14NWithCommentsTransform c14n = new XmlDsigC14NWithCommentsTransform();
			reference.AddTransform(envelopedSignature);
			reference.AddTransform(c14n);
			xmlSignature.SignedInfo.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();

            // Add the certificate to the keyInfo object.
            KeyInfoX509Data cert_data = new KeyInfoX509Data(x509);
            keyInfo.AddClause(cert_data);

            // Used to validate cert on the other side.
            RSAKeyValue rsaKeyValue = new RSAKeyValue(certificateContainer.GetPublicKeyFromX509Certificate(x509));
            keyInfo.AddClause(rsaKeyValue);

            // Add the keyInfo object to the SignedXml object.
			signedXml.KeyInfo = keyInfo;
			try
			{
                // Computes the signature.
                signedXml.ComputeSignature();
			}
			catch (CryptographicException ex)
			{
                LastErrorMessage = "ComputeSignature\r\nCryptographicException : " + ex.Message + "\r\n" + ex.StackTrace;
				return false;
			}
			catch (Exception ex)
			{
                LastErrorMessage = "ComputeSignature\r\nException : " + ex.Message + "\r\n" + ex.StackTrace;
                return false;
			}

			
			// Append the element to the Xml document.
			XmlElement xmlDigitalSignature = signedXml.GetXml();
            // The signature is appended last inside the root element, after the digest was
            // computed over the document without it, matching the enveloped transform.
            xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xmlDigitalSignature, true));

            return true;
		}

        /// <summary>
        /// Signs the given xml file and returns the signed xml.
        /// </summary>
        /// <param name="hwnd">Parent window of the certificate selection dialog.</param>
        /// <param name="xmlToSign">Input xml file path.</param>
        /// <param name="title">Title of the certificate selection dialog.</param>
        /// <param name="msg">Message of the certificate selection dialog.</param>
        /// <param name="err">Receives the error message on failure.</param>
        /// <returns>The signed xml, or an empty string on failure.</returns>
		public string CreateSignedXML(int hwnd, string xmlToSign, string title, string msg, ref String err)
		{
            err = "";
            if (!LoadXml(xmlToSign))
            {
                err = GetLastErrorMessage();
                return "";
            }

            // The dialog is shown only when no certificate context was set in advance.
            if (!certificateContainer.IsCertificateLoaded())
            {
                if (!ChooseCertificate(hwnd, title, msg))
                {
                    err = GetLastErrorMessage();
                    return "";
                }
            }

            if (!Sign())
            {
                err = "Sign error - " + GetLastErrorMessage();
                return "";
            }

            return GetSignedXMLString();
        }
	}

}
