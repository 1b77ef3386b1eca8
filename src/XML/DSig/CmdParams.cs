/*
 * Command-line settings returned by CmdParamsParser.Parse and passed to FormSigner and
 * DSigHandler. Any field not assigned stays null, false or 0.
 */
using System.Security.Cryptography.Xml;

namespace com.DraneBex.XML.DSig
{
    public struct CmdParams
    {
        public string InFile; 
        public string OutFile; 
        public string WorkDir; 
        public string RequestFile; 
        public string Password;
        public System.Text.Encoding UseEncoding;
        public int WindowHandle; 
        public bool Debug;
    }
}
