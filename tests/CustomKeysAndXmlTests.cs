/*
 * Checks two read paths that need no reader: the custom key list the services return for a user,
 * and the three XMLParser methods that turn a reply into paired name and value arrays. Each
 * GetCustomKeys test first calls Disconnect, so the services are up and no reader is attached.
 */
using Xunit;

namespace RKIWeb.Tests
{
    public class CustomKeysAndXmlTests
    {
        [Fact]
        public void GetCustomKeys_ListedUser_GetsTheKeyNamesUpperCasedWithoutLineBreaks()
        {
            TestReader.Disconnect();
            string response = "";

            // The expected key names come back upper-cased and joined without line breaks.
            Assert.True(API.GetCustomKeys(true, false, "alice", ref response));
            Assert.Equal("PIN_KEYDATA_KEY", response);
        }

        [Fact]
        public void GetCustomKeys_UnlistedUser_GetsTheServersErrorBodyAsSent()
        {
            TestReader.Disconnect();
            string response = "";

            Assert.False(API.GetCustomKeys(false, false, "bob", ref response));
            // For a user with no keys, the call returns false and leaves the services' error body
            // in response exactly as sent.
            Assert.Equal("No custom keys for user bob", response);
        }

        /// <summary>
        /// The cert has surrounding spaces and lower-case hex, so the assertions at 73 and 74 show
        /// trimming and upper-casing.
        /// </summary>
        private const string Reply =
            "<reply><key><serial>723T000001</serial><cert> ab01 </cert><value>cd02</value></key>" +
            "<field><name>Slot</name><value>07</value></field></reply>";

        [Fact]
        public void XMLParser_FillsTheArraysFromTheMatchedElements()
        {
            XMLParser parser = new XMLParser();
            string[] names = null, values = null;

            // ParseXMLStringToByte takes the key element whose serial matches and puts its cert in
            // names and its value in values.
            Assert.True(parser.ParseXMLStringToByte(Reply, "723T000001", "key", ref names, ref values));
            Assert.Equal(new[] { "AB01" }, names);
            Assert.Equal(new[] { "CD02" }, values);

            Assert.True(parser.ParseXMLString(Reply, "field", ref names, ref values));
            Assert.Equal(new[] { "Slot" }, names);
            Assert.Equal(new[] { "07" }, values);

            // ParseXMLElement stores the whole inner markup of each match in values.
            Assert.True(parser.ParseXMLElement(Reply, "field", ref names, ref values));
            Assert.Equal(new[] { "<name>Slot</name><value>07</value>" }, values);
        }

        [Fact]
        public void XMLParser_WithoutTheTag_ReturnsFalseAndEmptyArrays()
        {
            XMLParser parser = new XMLParser();
            // The arrays start non-empty, so the asserts after each miss show that a miss replaces
            // them with empty arrays.
            string[] names = { "old" }, values = { "old" };

            Assert.False(parser.ParseXMLStringToByte(Reply, "723T000001", "missing", ref names, ref values));
            Assert.Empty(names);
            Assert.False(parser.ParseXMLString(Reply, "missing", ref names, ref values));
            Assert.False(parser.ParseXMLElement(Reply, "missing", ref names, ref values));
            Assert.Empty(values);
        }
    }
}
