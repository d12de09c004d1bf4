/*
 * Checks the shared helpers on small inputs built inline. The configuration reader's required
 * getters throw, its optional getters fall back to defaults, escaping is idempotent, encryption
 * round-trips, and the encoding is chosen from a byte order mark. SQL text is built with bracketed
 * names and quoted values. No test shares state with another.
 */
using System;
using System.Text;
using System.Xml;
using corelib;
using lanvaTro2Service;
using Xunit;

namespace Tests.corelib
{
    public class ConfigurationFileReaderTests
    {
        /// <summary>
        /// Parses the string and returns its root element, the node every getter below searches
        /// from.
        /// </summary>
        private static XmlNode Root(string xml)
        {
            return ConfigurationFileReader.LoadDocumentFromString(xml).DocumentElement;
        }

        [Fact]
        public void RequiredValuesAreReadAndOptionalOnesFallBack()
        {
            // The boolean text has surrounding spaces and upper case, and GetBooleanValue still
            // reads it as true.
            XmlNode root = Root("<config><!-- c --><port>53101</port><name id=\"7\">svc</name><on> TRUE </on></config>");
            Assert.Equal(53101, ConfigurationFileReader.GetIntegerValue(root, "port"));
            Assert.Equal("svc", ConfigurationFileReader.GetStringValue(root, "name"));
            Assert.Equal(7, ConfigurationFileReader.GetIntegerAttributeValue(root, "name", "id"));
            Assert.True(ConfigurationFileReader.GetBooleanValue(root, "on"));
            // Optional getters return the caller's default when the node or attribute is missing:
            // 5, "d" and null here.
            Assert.Equal(5, ConfigurationFileReader.GetOptionalIntegerValue(root, "missing", 5));
            Assert.Equal("d", ConfigurationFileReader.GetOptionalStringAttributeValue(root, "name", "lang", "d"));
            Assert.Null(ConfigurationFileReader.GetOptionalBooleanValue(root, "missing", null));
            Assert.Single(ConfigurationFileReader.GetChildNodes(root, "name"));
        }

        [Fact]
        public void MissingNodesAndBadValuesThrow()
        {
            XmlNode root = Root("<config><on>yes</on><port>x</port></config>");
            // A missing required node throws with a message saying it does not exist.
            System.Exception missing = Assert.ThrowsAny<System.Exception>(() => ConfigurationFileReader.GetStringValue(root, "name"));
            Assert.Contains("doesn't exist", missing.Message);
            Assert.ThrowsAny<System.Exception>(() => ConfigurationFileReader.SelectNode(root, "nothere"));
            // "yes" is not accepted as a boolean, and "x" as an integer throws FormatException.
            Assert.Contains("Invalid boolean value", Assert.ThrowsAny<System.Exception>(() => ConfigurationFileReader.GetBooleanValue(root, "on")).Message);
            Assert.Throws<FormatException>(() => ConfigurationFileReader.GetIntegerValue(root, "port"));
        }

        [Fact]
        public void XmlFileHelperThrowsTheXmlErrorForAMissingNode()
        {
            XmlNode root = Root("<config><a/></config>");
            // With the third argument true, a missing child throws instead of returning null.
            // global:: is needed because inside Tests.corelib a bare corelib would name this test
            // namespace.
            Assert.NotNull(XmlFileHelper.GetFirstChildByName(root, "a", true));
            Assert.Null(XmlFileHelper.GetFirstChildByName(root, "b"));
            Assert.Throws<global::corelib.XmlException>(() => XmlFileHelper.GetFirstChildByName(root, "b", true));
        }
    }

    public class EncodingTests
    {
        [Fact]
        public void EscapeEncodesOnceAndUnescapeDecodes()
        {
            // Escaping input that is already escaped leaves it alone, so a second pass never turns
            // &#39; into &amp;#39;.
            Assert.Equal("O&#39;Neil &amp; Co", lanvaTro2Service.Utils.EscapeString("O'Neil & Co"));
            Assert.Equal("O&#39;Neil &amp; Co", lanvaTro2Service.Utils.EscapeString("O&#39;Neil &amp; Co"));
            Assert.Equal("O'Neil & Co", lanvaTro2Service.Utils.UnescapeString("O&#39;Neil &amp; Co"));
        }

        [Fact]
        public void DecryptGivesBackWhatEncryptTook()
        {
            Encryptor encryptor = new Encryptor();
            // The encrypted text must differ from the input, and Decrypt must give back the exact
            // input.
            string secret = encryptor.Encrypt("Server=127.0.0.1;Password=p@ss");
            Assert.NotEqual("Server=127.0.0.1;Password=p@ss", secret);
            Assert.Equal("Server=127.0.0.1;Password=p@ss", encryptor.Decrypt(secret));
        }

        [Fact]
        public void FileEncodingFollowsTheByteOrderMark()
        {
            int bom;
            // The second argument is the offset to look at. bom receives the length of the mark
            // found, which the caller skips: 3 for the UTF-8 mark here.
            Assert.Same(Encoding.UTF8, FileUtils.DetermineFileEncoding(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, 0, out bom));
            Assert.Equal(3, bom);
            Assert.Same(Encoding.Unicode, FileUtils.DetermineFileEncoding(new byte[] { 0xFF, 0xFE, 0x41, 0 }, 0, out bom));
            Assert.Same(Encoding.BigEndianUnicode, FileUtils.DetermineFileEncoding(new byte[] { 0xFE, 0xFF, 0, 0x41 }, 0, out bom));
            // Equal rather than Same, because a newly built UTF32Encoding compares by value. The
            // mark is 4 bytes long.
            Assert.Equal(new UTF32Encoding(true, true), FileUtils.DetermineFileEncoding(new byte[] { 0, 0, 0xFE, 0xFF }, 0, out bom));
            Assert.Equal(4, bom);
            // With no mark the system default encoding is returned and bom is 0.
            Assert.Same(Encoding.Default, FileUtils.DetermineFileEncoding(new byte[] { 0x41, 0x42, 0x43, 0x44 }, 0, out bom));
            Assert.Equal(0, bom);
            // The method needs four bytes from the offset, so a three-byte buffer throws even
            // though it holds a complete UTF-8 mark.
            Assert.Throws<ArgumentOutOfRangeException>(() => FileUtils.DetermineFileEncoding(new byte[] { 0xEF, 0xBB, 0xBF }, 0, out bom));
        }
    }

    public class SqlTextTests
    {
        [Fact]
        public void SqlBuilderBracketsNamesAndQuotesValues()
        {
            // AppendTable splits the schema-qualified name at the dot and brackets each part.
            // AppendQuoted doubles the single quote inside the value.
            string sql = new SqlBuilder().Append("SELECT * FROM ").AppendTable("dbo.Users")
                .Append(" WHERE ").AppendColumn("Name").Append(" = ").AppendQuoted("O'Neil").ToString();
            Assert.Equal("SELECT * FROM [dbo].[Users] WHERE [Name] = 'O''Neil'", sql);
        }

        [Fact]
        public void TableDefinitionMakesCreateTable()
        {
            TableDefinition table = new TableDefinition("dbo.Towns");
            table.Columns.Add(new IntColumn("Id", ColumnOptions.PrimaryKey | ColumnOptions.Identity));
            table.Columns.Add(new StringColumn("Name", 50, ColumnOptions.AllowNulls));
            Assert.Equal("dbo", table.Schema);
            // The table name's schema part becomes Schema. Columns are joined by commas with no
            // space, and each column's options become NOT NULL or NULL, then PRIMARY KEY and
            // IDENTITY.
            Assert.Equal("CREATE TABLE [dbo].[Towns] ([Id] INT NOT NULL PRIMARY KEY IDENTITY,[Name] NVARCHAR(50) NULL)", table.MakeSql());
            // This overload sets the SQL type and a collation, and the collation is written after
            // the size.
            table.Columns.Add(new StringColumn("Code", "VARCHAR", 10, "Latin1_General_CI_AS", ColumnOptions.None));
            Assert.EndsWith(",[Code] VARCHAR(10) COLLATE Latin1_General_CI_AS NOT NULL)", table.MakeSql());
            table.Columns.Add(new UnknownColumn("Odd", "GEOGRAPHY"));
            // An unknown column type is accepted when added but raises DataException when the
            // statement is built.
            Assert.Throws<DataException>(() => table.MakeSql());
        }
    }
}
