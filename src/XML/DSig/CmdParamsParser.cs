/*
 * Turns command-line arguments into a CmdParams by testing each argument against fixed prefixes
 * and storing the text after the matched prefix. UTF-8 is the default encoding, and arguments that
 * match no prefix are ignored.
 */
using System;
using System.Text;

namespace com.DraneBex.XML.DSig
{
    public abstract class CmdParamsParser
    {
        /// <summary>
        /// Parse tests these prefixes in the order of its if-chain. No prefix begins another, so
        /// the order only matters for -debug, which is tested by StartsWith and so also matches a
        /// longer argument such as -debugger.
        /// </summary>
        static String spInFile = "-if=";
        static String spOutFile = "-of=";
        static String spWorkDir = "-path=";
        static String spWindowHandle = "-hwnd=";
        static String spDebug = "-debug";
        static String spRequest = "-request=";
        static String spEncoding = "-encoding=";
        static String spPassword = "-pin=";

        public static CmdParams Parse(String[] args)
        {
            CmdParams cmd = new CmdParams();
            cmd.UseEncoding = Encoding.UTF8;
            // A repeated prefix overwrites the earlier value, so -of=a.xml -of=b.xml leaves
            // OutFile as b.xml.
            foreach (String arg in args)
            {
                if (arg.StartsWith(spInFile))
                {
                    cmd.InFile = arg.Substring(spInFile.Length);
                }
                else if (arg.StartsWith(spOutFile))
                {
                    cmd.OutFile = arg.Substring(spOutFile.Length);
                }
                else if (arg.StartsWith(spPassword))
                {
                    cmd.Password = arg.Substring(spPassword.Length);
                }
                else if (arg.StartsWith(spRequest))
                {
                    cmd.RequestFile = arg.Substring(spRequest.Length);
                }
                else if (arg.StartsWith(spEncoding))
                {
                    // ToUpper makes the match case-insensitive, so -encoding=utf16le selects
                    // Encoding.Unicode. Any other value keeps the encoding already set, which is
                    // UTF-8 unless an earlier -encoding changed it.
                    String encValue = arg.Substring(spEncoding.Length).ToUpper();
                    if (encValue.Equals("ASCII"))
                    {
                        cmd.UseEncoding = Encoding.ASCII;
                    }
                    else if (encValue.Equals("UTF16LE"))
                    {
                        cmd.UseEncoding = Encoding.Unicode;
                    }
                }
                else if (arg.StartsWith(spWorkDir))
                {
                    cmd.WorkDir = arg.Substring(spWorkDir.Length);
                    // An empty value or .\ is replaced by the process's current directory with a
                    // trailing backslash appended.
                    if ("".Equals(cmd.WorkDir) || ".\\".Equals(cmd.WorkDir))
                    {
                        cmd.WorkDir = System.Environment.CurrentDirectory + "\\";
                    }
                }
                else if (arg.StartsWith(spWindowHandle))
                {
                    // Convert.ToInt32 throws on non-numeric text or values outside the Int32
                    // range, and the exception leaves Parse.
                    cmd.WindowHandle = Convert.ToInt32(arg.Substring(spWindowHandle.Length));
                }
                else if (arg.StartsWith(spDebug))
                {
                    cmd.Debug = true;
                }
            }
            return cmd;

        }
    }
}
