/*
 * Tests the EvtaBex.Framework helpers: the two-key collection and the read-only keyed wrapper, the
 * XML attribute and element readers, CDATA output, BaseSettings lookups and StringMarker tag
 * replacement. The collections are tested through small private subclasses that supply the keys:
 * Id is the first key and Email the second. The settings tests rely on the test program's
 * configuration file holding an Enabled key set to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using EvtaBex.Framework.DataStructures;
using EvtaBex.Framework.Text;
using EvtaBex.Framework.XML;
using Xunit;

namespace Backend.Tests
{
    public class FrameworkTests
    {
        #region Collections

        private class Person
        {
            public int Id;
            public string Email;
        }

        private class People : MultiKeyedCollection<int, string, Person>
        {
            public People(int threshold) : base(null, StringComparer.OrdinalIgnoreCase, threshold)
            {
            }

            protected override int GetKey1ForItem(Person item) => item.Id;
            protected override string GetKey2ForItem(Person item) => item.Email;

            public void ChangeEmail(Person person, string email)
            {
                // ChangeItemKey2 runs before the field changes, while GetKey2ForItem still returns
                // the old email.
                ChangeItemKey2(person, email);
                person.Email = email;
            }
        }

        [Theory]
        [InlineData(-1)] // never creates its dictionaries
        [InlineData(2)]  // creates them once past the threshold
        [InlineData(1)]  // creates them inside the second key's add
        public void MultiKeyedCollection_FindsReplacesAndRemovesByEitherKey(int threshold)
        {
            // Trace: people 1 to 4 are added. Slot 0 is replaced by 10, dropping keys 1 and p1.
            // Removing 2 by Id and p4 by email leaves [10, 3], so removing Id 4 again returns
            // false. A thrown clash must leave no partial keys, such as Id 5 or 11. The same holds
            // when a replacement keeps the old Id 10 but takes item 3's email.
            var people = new People(threshold);
            for (var id = 1; id <= 4; id++)
                people.Add(new Person { Id = id, Email = "p" + id + "@x.org" });

            Assert.Equal(3, people.GetItemByKey2("P3@X.ORG").Id);
            Assert.Equal("p2@x.org", people.GetItemByKey1(2).Email);
            Assert.Equal("p1@x.org", people.GetItemByKey1(1).Email);
            people[0] = new Person { Id = 10, Email = "ten@x.org" };
            Assert.True(people.ContainsKey1(10) && people.ContainsKey2("ten@x.org"));
            Assert.False(people.ContainsKey1(1) || people.ContainsKey2("p1@x.org"));
            Assert.True(people.RemoveByKey1(2));
            Assert.True(people.RemoveByKey2("p4@x.org"));
            Assert.False(people.RemoveByKey1(4));
            Assert.Equal(new[] { 10, 3 }, new[] { people[0].Id, people[1].Id });
            Assert.Throws<KeyNotFoundException>(() => people.GetItemByKey1(2));
            Assert.Throws<ArgumentException>(() => people.Add(new Person { Id = 3, Email = "new@x.org" }));
            Assert.Throws<ArgumentException>(() => people.Add(new Person { Id = 5, Email = "TEN@x.org" }));
            Assert.False(people.ContainsKey1(5));
            Assert.Throws<ArgumentException>(() => people[0] = new Person { Id = 11, Email = "p3@x.org" });
            Assert.Throws<ArgumentException>(() => people[0] = new Person { Id = 10, Email = "P3@x.org" });
            Assert.False(people.ContainsKey1(11));
            Assert.Equal("ten@x.org", people.GetItemByKey1(10).Email);
            // Threshold -1 is accepted and -2 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new People(-2));
        }

        [Fact]
        public void MultiKeyedCollection_ChangesTheSecondKey_OfItemsWithOneKeyUnset()
        {
            // One person keeps the default Id 0 and the other a null Email, and both must still
            // change their second key.
            var unnumbered = new Person { Email = "a@x.org" };
            var unmailed = new Person { Id = 2 };
            var people = new People(0) { unnumbered, unmailed };

            people.ChangeEmail(unnumbered, "c@x.org");
            people.ChangeEmail(unmailed, "b@x.org");

            Assert.Same(unnumbered, people.GetItemByKey2("c@x.org"));
            Assert.Same(unmailed, people.GetItemByKey2("b@x.org"));
            Assert.False(people.ContainsKey2("a@x.org"));
        }

        private class KeyedPeople : KeyedCollection<int, Person>
        {
            protected override int GetKeyForItem(Person item) => item.Id;
        }

        [Fact]
        public void ReadOnlyKeyedCollection_ReadsTheWrappedItems_AndRefusesChanges()
        {
            var keyed = new KeyedPeople { new Person { Id = 1 }, new Person { Id = 2 } };
            ICollection<Person> readOnly = new ReadOnlyKeyedCollection<int, Person>(keyed);

            Assert.Equal(2, readOnly.Count);
            Assert.True(readOnly.IsReadOnly);
            Assert.Throws<NotSupportedException>(() => readOnly.Add(new Person { Id = 3 }));
            Assert.Throws<NotSupportedException>(() => readOnly.Remove(keyed[1]));
            Assert.Throws<NotSupportedException>(() => readOnly.Clear());
            // Copying from index 1 fills slots 1 and 2. keyed[2] uses KeyedCollection's key
            // indexer, giving the person with Id 2.
            var copy = new object[3];
            ((System.Collections.ICollection)readOnly).CopyTo(copy, 1);
            Assert.Same(keyed[2], copy[2]);
            // A two-slot array from index 1 has room for only one of the two items.
            Assert.Throws<ArgumentException>(() => ((System.Collections.ICollection)readOnly).CopyTo(new object[2], 1));
            Assert.Throws<ArgumentNullException>(() => new ReadOnlyKeyedCollection<int, Person>(null));
        }

        #endregion

        #region XML

        [Fact]
        public void XmlExtension_ReadsRequiredAndOptionalAttributesAndElements()
        {
            var root = XElement.Parse("<root count='3'><name>alpha</name><size>12</size></root>");

            // The generic form converts "3" to an int. OptionalAttribute gives the raw string,
            // null when missing, or the supplied default.
            Assert.Equal(3, root.RequiredAttribute<int>("count"));
            Assert.Equal("3", root.OptionalAttribute("count"));
            Assert.Null(root.OptionalAttribute("missing"));
            Assert.Equal(7, root.OptionalAttribute("missing", 7));
            Assert.Equal("alpha", root.RequiredElement("name").Value);
            Assert.Equal(12, root.OptionalElement("size", 0));
            Assert.Equal(5, root.OptionalElement("missing", 5));
            // For a missing element the result is null, not the converter's value.
            Assert.Null(root.OptionalElement("missing", element => "found"));
            Assert.Throws<ArgumentException>(() => root.RequiredAttribute("missing"));
            Assert.Throws<ArgumentException>(() => root.RequiredElement("missing"));
            Assert.Throws<ArgumentNullException>(() => ((XElement)null).OptionalAttribute("count"));
        }

        [Fact]
        public void XEnumerableCData_WritesItsTextsAsOneCDataSection()
        {
            // Both strings are joined into one CDATA section, and the < inside it stays unescaped.
            var element = new XElement("query", new XEnumerableCData(new[] { "select * ", "from t where a < b" }));

            Assert.Equal("<query><![CDATA[select * from t where a < b]]></query>", element.ToString(SaveOptions.DisableFormatting));
        }

        #endregion

        #region Settings and text

        private class TestSettings : EvtaBex.Framework.Application.BaseSettings
        {
        }

        [Fact]
        public void BaseSettings_FailsOnAMissingRequiredKey_NamingIt()
        {
            var settings = new TestSettings();
            // Enabled must be present in the configuration and true. A missing required key throws
            // an exception naming it, the optional lookup gives null, and a missing connection
            // string throws as well.
            Assert.True(settings.GetRequiredValue<bool>("Enabled"));

            var exception = Assert.Throws<ConfigurationErrorsException>(() => settings.GetRequiredValue("Missing.Key"));
            Assert.Contains("Missing.Key", exception.Message);
            Assert.Null(settings.GetOptionalValue("Missing.Key"));
            Assert.Throws<ConfigurationErrorsException>(() => settings.GetConnectionString("Missing"));
        }

        [Fact]
        public void StringMarker_ReplacesMarkedTags_AndLeavesUnknownOnes()
        {
            var tags = new Dictionary<string, string> { { "NAME", "Ada" }, { "SUPPORT_EMAIL", "help@x.org" } };

            // Only {{TAG}} forms with a known key are replaced. {{OTHER}} stays as written, and
            // the bare word NAME is left alone.
            Assert.Equal("Dear Ada, write to help@x.org. {{OTHER}} NAME", StringMarker.Replace("Dear {{NAME}}, write to {{SUPPORT_EMAIL}}. {{OTHER}} NAME", tags));
        }

        #endregion
    }
}
