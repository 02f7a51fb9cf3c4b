// Stand-in for SQL Server's TDS endpoint: one client connection of stubs/SqlServer. It answers
// PRELOGIN without encryption, checks LOGIN7 against the stand-in instance's login records, and
// runs the sp_executesql calls that ManageMSSQLDatabase sends (see Statements).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Management.Smo;

namespace SqlServer
{
    /// <summary>
    /// A client connection: reads TDS messages and answers each with a tabular result.
    /// </summary>
    internal sealed class TdsConnection
    {
        #region Fields

        private const byte cRpc = 0x03;
        private const byte cReply = 0x04;
        private const byte cLogin = 0x10;
        private const byte cPreLogin = 0x12;
        private const ushort cDoneError = 0x02;
        private const int cPacketSize = 4096;

        /// <summary>
        /// VERSION 11.0.2100 and ENCRYPTION 2 (not supported), so nothing is encrypted.
        /// </summary>
        private static readonly byte[] m_PreLoginAnswer = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 8, 52, 0, 0, 2 };

        /// <summary>
        /// Latin1_General_CI_AS.
        /// </summary>
        private static readonly byte[] m_Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient m_Client;
        private readonly Stream m_Stream;
        private readonly MemoryStream m_Reply = new MemoryStream();
        private readonly BinaryWriter m_Writer;
        private long m_TokenStart;
        private string m_InstanceFolder;
        private string m_Database;

        #endregion

        #region Constructors

        public TdsConnection(TcpClient pClient)
        {
            m_Client = pClient;
            m_Stream = pClient.GetStream();
            m_Writer = new BinaryWriter(m_Reply);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers the client's messages until it closes the connection, a login fails or a
        /// message comes that these callers do not send.
        /// </summary>
        public void Serve()
        {
            using (m_Client)
            {
                try
                {
                    byte type;
                    byte[] message;

                    while ((message = ReadMessage(out type)) != null)
                    {
                        if (type == cPreLogin)
                        {
                            m_Writer.Write(m_PreLoginAnswer);
                        }
                        else if (type == cLogin)
                        {
                            LogIn(message);
                        }
                        else if (type == cRpc && m_Database != null)
                        {
                            Run(message);
                        }
                        else
                        {
                            return;
                        }

                        Send();

                        if (m_Database == null && type == cLogin)
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Checks the login, its password and the database it asks for; sets m_Database when
        /// they are right.
        /// </summary>
        private void LogIn(byte[] pLogin)
        {
            string login = LoginText(pLogin, 40, false);
            string database = LoginText(pLogin, 68, false);
            database = database.Length == 0 ? "master" : database;
            m_InstanceFolder = StandInStore.InstanceFolder(LoginText(pLogin, 52, false));

            if (!StandInStore.CanLogIn(m_InstanceFolder, login, LoginText(pLogin, 44, true)))
            {
                WriteError(18456, 14, string.Format("Login failed for user '{0}'.", login));
            }
            else if (!string.Equals(database, "master", StringComparison.OrdinalIgnoreCase) && !File.Exists(StandInStore.DatabaseFile(m_InstanceFolder, database)))
            {
                WriteError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
            }
            else
            {
                m_Database = database;
                BeginToken(0xE3);
                m_Writer.Write((byte)1);
                WriteText(database);
                WriteText(string.Empty);
                EndToken();
                BeginToken(0xE3);
                m_Writer.Write((byte)7);
                m_Writer.Write((byte)m_Collation.Length);
                m_Writer.Write(m_Collation);
                m_Writer.Write((byte)0);
                EndToken();
                BeginToken(0xAD);
                m_Writer.Write((byte)1);
                m_Writer.Write(new byte[] { 0x74, 0, 0, 4 });
                WriteText("SQL Server stand-in");
                m_Writer.Write(new byte[] { 11, 0, 8, 52 });
                EndToken();
                WriteDone(0);
            }
        }

        /// <summary>
        /// A text field of LOGIN7: its offset and length in characters stand at pField. A
        /// password's bytes are XORed with 0xA5 and their halves swapped, which this undoes.
        /// </summary>
        private static string LoginText(byte[] pLogin, int pField, bool pIsPassword)
        {
            var text = new byte[BitConverter.ToUInt16(pLogin, pField + 2) * 2];
            Array.Copy(pLogin, BitConverter.ToUInt16(pLogin, pField), text, 0, text.Length);

            for (int i = 0; pIsPassword && i < text.Length; i++)
            {
                int value = text[i] ^ 0xA5;
                text[i] = (byte)((value << 4) | (value >> 4));
            }

            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// Runs an RPC of sp_executesql (procedure 10): the statement, its declarations, then the
        /// NVARCHAR or NCHAR parameters.
        /// </summary>
        private void Run(byte[] pRpc)
        {
            try
            {
                var reader = new BinaryReader(new MemoryStream(pRpc));
                reader.ReadBytes(reader.ReadInt32() - 4);

                if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                {
                    throw new StatementException(2812, "The stand-in runs only sp_executesql.");
                }

                reader.ReadUInt16();
                string statement = null;
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    byte type = reader.ReadByte();

                    if ((type != 0xE7 && type != 0xEF) || reader.ReadUInt16() == 0xFFFF)
                    {
                        throw new StatementException(8016, "The stand-in takes only NVARCHAR and NCHAR parameters of up to 4000 characters.");
                    }

                    reader.ReadBytes(m_Collation.Length);
                    ushort length = reader.ReadUInt16();
                    parameters[name] = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    statement = statement ?? parameters[name];
                }

                Statements.Run(m_InstanceFolder, m_Database, statement, parameters);
                WriteDone(0);
            }
            catch (StatementException ex)
            {
                WriteError(ex.Number, 16, ex.Message);
            }
        }

        #endregion

        #region Reading and writing

        /// <summary>
        /// Reads the packets of one message; null when the client closed the connection.
        /// </summary>
        private byte[] ReadMessage(out byte pType)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            pType = 0;

            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }

                pType = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - header.Length];

                if (!ReadFully(body))
                {
                    throw new EndOfStreamException();
                }

                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);

            return message.ToArray();
        }

        private bool ReadFully(byte[] pBuffer)
        {
            for (int read = 0, count; read < pBuffer.Length; read += count)
            {
                if ((count = m_Stream.Read(pBuffer, read, pBuffer.Length - read)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the written reply in packets; the last one has status 1.
        /// </summary>
        private void Send()
        {
            byte[] reply = m_Reply.ToArray();
            m_Reply.SetLength(0);
            byte packetId = 1;

            for (int sent = 0; sent < reply.Length; sent += cPacketSize - 8)
            {
                int length = Math.Min(cPacketSize - 8, reply.Length - sent);
                bool isLast = sent + length == reply.Length;
                m_Stream.Write(new byte[] { cReply, (byte)(isLast ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                m_Stream.Write(reply, sent, length);
            }
        }

        private void BeginToken(byte pToken)
        {
            m_Writer.Write(pToken);
            m_TokenStart = m_Reply.Position;
            m_Writer.Write((ushort)0);
        }

        /// <summary>
        /// Puts the length of the token's data behind its type.
        /// </summary>
        private void EndToken()
        {
            long end = m_Reply.Position;
            m_Reply.Position = m_TokenStart;
            m_Writer.Write((ushort)(end - m_TokenStart - 2));
            m_Reply.Position = end;
        }

        /// <summary>
        /// A text with its length in characters in one byte.
        /// </summary>
        private void WriteText(string pText)
        {
            m_Writer.Write((byte)pText.Length);
            m_Writer.Write(Encoding.Unicode.GetBytes(pText));
        }

        private void WriteDone(ushort pStatus)
        {
            m_Writer.Write((byte)0xFD);
            m_Writer.Write(pStatus);
            m_Writer.Write((ushort)0);
            m_Writer.Write(0UL);
        }

        /// <summary>
        /// An ERROR token and a DONE with its error bit, which SqlClient throws as SqlException.
        /// </summary>
        private void WriteError(int pNumber, byte pClass, string pMessage)
        {
            BeginToken(0xAA);
            m_Writer.Write(pNumber);
            m_Writer.Write((byte)1);
            m_Writer.Write(pClass);
            m_Writer.Write((ushort)pMessage.Length);
            m_Writer.Write(Encoding.Unicode.GetBytes(pMessage));
            WriteText(Environment.MachineName);
            WriteText(string.Empty);
            m_Writer.Write(1);
            EndToken();
            WriteDone(cDoneError);
        }

        #endregion
    }
}
