/*
 * Checks PGP cleartext-signed files against the configured public keys and returns the signed text
 * once one key verifies it. The file is read into memory once and each key in PgpPublicKeys is
 * tried in order. For each key the text is copied out line by line without trailing whitespace,
 * the following signature packet is matched to the key by id, and the text is fed to the signature
 * before Verify. Any exception for a key is logged at debug level and counts as no match; a
 * missing file or no verifying key gives null.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using log4net;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Unity;

namespace DraraRel.WindowsAgent.Security
{
    public class PgpEncryptor : IPgpEncryptor
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IFileManager _fileManager;
        private readonly IEnvironmentProvider _environmentProvider;

        public PgpEncryptor([Dependency]ILog logger, IConfiguration configuration, IFileManager fileManager,
            IEnvironmentProvider environmentProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _fileManager = fileManager;
            _environmentProvider = environmentProvider;
        }

        public async Task<string> VerifyFileAndGetMessage(string file)
        {
            if (await _fileManager.ExistsAsync(file) == false)
            {
                return null;
            }
            using (var signedMessageFile = new MemoryStream(await _fileManager.ReadAllBytesAsync(file)))
            {
                // The first key that yields a non-empty message wins; a valid signature over empty
                // text still counts as no match.
                foreach (string key in _configuration.PgpPublicKeys)
                {
                    var message = VerifyFileAndGetMessage(signedMessageFile, key);
                    if (message.IsNotEmpty() == true)
                    {
                        return message;
                    }
                }
            }
            return null;
        }

        string VerifyFileAndGetMessage(MemoryStream inputStream, string key)
        {
            // Rewinds the shared stream, since the attempt with the previous key has already read
            // it.
            inputStream.Position = 0;
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(key)))
            {
                using (var keyIn = PgpUtilities.GetDecoderStream(stream))
                {
                    try
                    {
                        var message = VerifyFile(inputStream, keyIn);
                        if (message.IsNotEmpty() == true)
                        {
                            return message;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Verifing a signed PGP file and returning the message it contains if it is valid", ex);
                    }
                }
            }
            return null;
        }

        private string VerifyFile(Stream inputStream, Stream pgpkey)
        {
            using (var input = new ArmoredInputStream(inputStream))
            {
                using (var output = new MemoryStream())
                {
                    using (var inputToWrite = new MemoryStream())
                    {
                        // WriteInputStream names its parameters the other way round: here output
                        // collects the stripped text and inputToWrite is only a per-line scratch
                        // buffer.
                        WriteInputStream(output, input, inputToWrite);
                        // Reads the signature packet from the armored stream where the cleartext
                        // ended, so it must come after WriteInputStream.
                        var signature = GetSignature(pgpkey, input);
                        output.Seek(0, SeekOrigin.Begin);
                        var message = GetMessage(output);
                        output.Seek(0, SeekOrigin.Begin);
                        // ProcessSignature disposes output, so output must not be read after this
                        // call.
                        ProcessSignature(signature, output, inputToWrite);
                        if (signature.Verify() == false)
                        {
                            throw new Exception("Can't verify the message signature.");
                        }
                        return message;
                    }
                }
            }
        }

        private void WriteInputStream(MemoryStream inputToWrite, ArmoredInputStream input, MemoryStream output)
        {
            // Reads the first line; -1 means the stream ended within or right after it, and then
            // nothing is written.
            var lookAhead = this.ReadInputLine(output, input);
            if (lookAhead == -1)
            {
                return;
            }
            var newLine = Encoding.ASCII.GetBytes(_environmentProvider.NewLine);
            WriteInput(inputToWrite, output, newLine);
            // Stops once the armored stream reports it has left the cleartext section, or at the
            // end of the stream.
            while (lookAhead != -1 && input.IsClearText())
            {
                lookAhead = ReadInputLine(output, lookAhead, input);
                WriteInput(inputToWrite, output, newLine);
            }
            inputToWrite.Flush();
        }

        private void WriteInput(MemoryStream input, MemoryStream output, byte[] newLine)
        {
            var array = output.ToArray();
            // Each line is written without its trailing whitespace and followed by the environment
            // newline, so the returned message ends every line with that newline.
            input.Write(array, 0, GetLengthWithoutWhiteSpaces(array));
            input.Write(newLine, 0, newLine.Length);
        }

        private string GetMessage(MemoryStream input)
        {
            var reader = new StreamReader(input);
            return reader.ReadToEnd();
        }

        private PgpSignature GetSignature(Stream pgpkey, ArmoredInputStream input)
        {
            // Builds a key ring bundle from the one configured key. Only the first signature in
            // the list is checked, and a key id missing from this bundle throws, which makes the
            // caller try the next key.
            var pgpSignatureObject = new PgpPublicKeyRingBundle(pgpkey);
            var pgpSignatures = (PgpSignatureList)new PgpObjectFactory(input).NextPgpObject();
            var pgpSignature = pgpSignatures[0];
            var pgpPKey = pgpSignatureObject.GetPublicKey(pgpSignature.KeyId);
            if (pgpPKey == null)
            {
                throw new Exception("Can't verify the message signature.");
            }
            // InitVerify must come before every Update call made in ProcessSignature.
            pgpSignature.InitVerify(pgpPKey);
            return pgpSignature;
        }

        private void ProcessSignature(PgpSignature signature, MemoryStream input, MemoryStream output)
        {
            using (var stream = input)
            {
                var lookAhead = ReadInputLine(output, stream);
                ProcessLine(signature, output.ToArray());
                if (lookAhead != -1)
                {
                    do
                    {
                        lookAhead = ReadInputLine(output, lookAhead, stream);
                        // CR LF goes between lines but not after the last one, the canonical form
                        // that cleartext signatures are computed over.
                        signature.Update((byte)'\r');
                        signature.Update((byte)'\n');
                        ProcessLine(signature, output.ToArray());
                    }
                    while (lookAhead != -1);
                }
            }
        }
        
        /// <summary>
        /// Clears output and copies bytes up to and including the first line-end byte. Returns the
        /// byte after the line ending, or -1 at end of stream. For example, for 'a\r\nb' output
        /// holds 'a\r\n' and the result is 'b'.
        /// </summary>
        private int ReadInputLine(MemoryStream output, Stream input)
        {
            int c;
            var lookAhead = -1;
            output.SetLength(0);
            while ((c = input.ReadByte()) >= 0)
            {
                var ch = (byte)c;
                output.WriteByte(ch);
                if (ch.IsLineEnd() == true)
                {
                    lookAhead = ReadPassedEol(output, c, input);
                    break;
                }
            }
            return lookAhead;
        }

        private int ReadPassedEol(MemoryStream output, int lastChar, Stream input)
        {
            // A CR followed by LF is one line ending, so the LF is kept in the line and the byte
            // after it becomes the look-ahead; any other byte, or -1 at end of stream, is returned
            // as read.
            var lookAhead = input.ReadByte();
            if (lastChar == '\r' && lookAhead == '\n')
            {
                output.WriteByte((byte)lookAhead);
                lookAhead = input.ReadByte();
            }
            return lookAhead;
        }

        private void ProcessLine(PgpSignature signature, byte[] line)
        {
            var lengthWithoutWhiteSpace = GetLengthWithoutWhiteSpaces(line);
            if (lengthWithoutWhiteSpace > 0)
            {
                signature.Update(line, 0, lengthWithoutWhiteSpace);
            }
        }

        private int GetLengthWithoutWhiteSpaces(byte[] line)
        {
            // Walks back from the last byte while IsWhiteSpace holds. For 'ab  ' with spaces
            // counted as whitespace it stops at index 1 and returns 2; an empty or all-whitespace
            // array gives 0.
            var end = line.IsNotEmpty() ? line.Length - 1 : -1;
            while (end >= 0 && line[end].IsWhiteSpace() == true)
            {
                end--;
            }
            return end + 1;
        }

        /// <summary>
        /// Like the other overload, but the line starts with the look-ahead byte left by the
        /// previous call. If the stream ends before a line end, the partial line stays in output
        /// and -1 is returned.
        /// </summary>
        private int ReadInputLine(MemoryStream output, int lookAhead, Stream input)
        {
            int ch;
            int lastChar = lookAhead;
            output.SetLength(0);
            do
            {
                var newLine = (byte)lastChar;
                output.WriteByte(newLine);
                if (newLine.IsLineEnd() == true)
                {
                    lookAhead = ReadPassedEol(output, lastChar, input);
                    break;
                }
                ch = input.ReadByte();
                lastChar = ch;
            }
            while (ch >= 0);
            if (lastChar < 0)
            {
                lookAhead = -1;
            }
            return lookAhead;
        }
    }
}
