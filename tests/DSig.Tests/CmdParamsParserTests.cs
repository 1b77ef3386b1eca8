/*
 * Checks how CmdParamsParser turns "-name=value" arguments into CmdParams: prefix matching,
 * defaults, the encoding choice, the work directory and parsing of the window handle.
 */
using System;
using System.Text;
using com.DraneBex.XML.DSig;
using Xunit;

namespace DSig.Tests
{
    public class CmdParamsParserTests
    {
        [Fact]
        public void MatchesByPrefixAndTheLastValueWins()
        {
            // The program name and -unknown=x are ignored, -debugging still sets Debug through its
            // prefix, and the later -if= replaces a.xml.
            CmdParams cmd = CmdParamsParser.Parse(new[] { "DSig.exe", "-if=a.xml", "-of=b.xml", "-if=c.xml", "-pin=1", "-request=r.xml", "-hwnd=42", "-debugging", "-unknown=x" });

            Assert.Equal("c.xml", cmd.InFile);
            Assert.Equal("b.xml", cmd.OutFile);
            Assert.Equal("1", cmd.Password);
            Assert.Equal("r.xml", cmd.RequestFile);
            Assert.Equal(42, cmd.WindowHandle);
            Assert.True(cmd.Debug);
            // Without -path the work directory stays null.
            Assert.Null(cmd.WorkDir);
        }

        [Fact]
        public void EncodingIsUtf8UnlessAsciiOrUtf16LE()
        {
            Assert.Equal(Encoding.UTF8, CmdParamsParser.Parse(new string[0]).UseEncoding);
            Assert.Equal(Encoding.ASCII, CmdParamsParser.Parse(new[] { "-encoding=ascii" }).UseEncoding);
            Assert.Equal(Encoding.Unicode, CmdParamsParser.Parse(new[] { "-encoding=Utf16le" }).UseEncoding);
            Assert.Equal(Encoding.UTF8, CmdParamsParser.Parse(new[] { "-encoding=latin1" }).UseEncoding);
            // An unrecognised value after UTF16LE does not reset the choice, and names match in
            // any case.
            Assert.Equal(Encoding.Unicode, CmdParamsParser.Parse(new[] { "-encoding=UTF16LE", "-encoding=latin1" }).UseEncoding);
        }

        [Fact]
        public void EmptyOrDotPathIsTheCurrentDirectory()
        {
            // An empty path or ".\" becomes the current directory with a backslash added, while
            // any other path is kept unchanged.
            string current = Environment.CurrentDirectory + "\\";
            Assert.Equal(current, CmdParamsParser.Parse(new[] { "-path=" }).WorkDir);
            Assert.Equal(current, CmdParamsParser.Parse(new[] { "-path=.\\" }).WorkDir);
            Assert.Equal("dir/", CmdParamsParser.Parse(new[] { "-path=dir/" }).WorkDir);
        }

        [Fact]
        public void WindowHandleMustBeDecimal()
        {
            // 0x10 is not decimal, so parsing fails with FormatException rather than falling back
            // to a default.
            Assert.Throws<FormatException>(() => CmdParamsParser.Parse(new[] { "-hwnd=0x10" }));
        }
    }
}
