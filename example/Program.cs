using System;
using System.IO;
using com.DraneBex.XML.DSig;

namespace SignExample
{
    /// <summary>
    /// A program that signs through DSigHandler: -if= is signed into -of= with the certificate
    /// chosen in the system's selection dialog, -pin= unlocks its key.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            CmdParams cmd = CmdParamsParser.Parse(args);
            DSigHandler dSig = new DSigHandler(cmd);
            dSig.SetPin(cmd.Password);
            string err = "";
            string signedXML = dSig.CreateSignedXML(0, cmd.InFile, "Избор на сертификат", "Моля изберете сертификат", ref err);
            if (signedXML == "")
            {
                Console.Error.WriteLine(err);
                return 1;
            }
            File.WriteAllText(cmd.OutFile, signedXML);
            return 0;
        }
    }
}
