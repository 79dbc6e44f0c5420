/*
 * Tests for property sources and property lookup. A file-backed BaseProperties subclass reads
 * "diffusion.properties" from a fresh temp folder, which the constructor registers as the global
 * properties directory. The tests cover embedded defaults read through APIProperties and the
 * DiffusionProperties singleton, reload of a changed file, saving, parsing of properties text,
 * JavaProperties escaping and default chains, and the trimming and validation done by
 * PropertyHandlerImpl. The folder is deleted in Dispose.
 */
using System;
using System.IO;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.PropertyHandler;
using EvteNex.DiffusionCore.PropertyHandlers;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class PropertiesTests : IDisposable
    {
        /// <summary>
        /// File-backed properties named "diffusion", found in the folder given to SetPropertiesDirectory.
        /// </summary>
        private class FileProperties : BaseProperties
        {
            public FileProperties(bool dynamic) : base(dynamic, true, false) {}

            protected override string GetPropertiesName() { return "diffusion"; }
        }

        /// <summary>
        /// Unlike a lazily made folder, this one is created as each instance is constructed, so
        /// every test starts with an empty folder.
        /// </summary>
        private readonly string theFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "props-" + Guid.NewGuid())).FullName;

        private string PropertiesFile { get { return Path.Combine(theFolder, "diffusion.properties"); } }

        public PropertiesTests()
        {
            // The directory is a static setting, so each test instance points it at its own
            // folder.
            BaseProperties.SetPropertiesDirectory(theFolder);
        }

        public void Dispose()
        {
            Directory.Delete(theFolder, true);
        }

        [Fact]
        public void APIPropertiesGiveTheEmbeddedDefaultsAndKeepAValueSetThroughTheSetter()
        {
            // These figures come from the embedded defaults, since no properties file is present.
            Assert.Equal("4096", DiffusionProperties.Instance.GetProperty(DiffusionProperties.maxMessageSize));
            Assert.Equal(4096, APIProperties.GetMaximumMessageSize());
            Assert.Equal(4, APIProperties.GetMessageLengthSize());
            Assert.Equal(4096, APIProperties.GetDefaultLoadMessageCapacity());
            Assert.Equal(4096, APIProperties.GetDefaultDeltaMessageCapacity());
            Assert.Equal(5000, APIProperties.GetConnectionTimeout());

            try
            {
                // The setter writes through to the singleton, so the changed value is seen both
                // ways.
                APIProperties.SetConnectionTimeout(5001);
                Assert.Equal(5001, APIProperties.GetConnectionTimeout());
                Assert.Equal("5001", DiffusionProperties.Instance.GetProperty(DiffusionProperties.connectionTimeout));
            }
            finally
            {
                // The singleton is shared, so the default is restored even if an assertion fails.
                APIProperties.SetConnectionTimeout(5000);
            }
        }

        [Fact]
        public void DynamicPropertiesReloadAChangedFileButNotAnUnchangedOne()
        {
            File.WriteAllText(PropertiesFile, "k = file\n");
            var properties = new FileProperties(true);
            // An in-memory value wins while the file is unchanged.
            properties.SetProperty("k", "memory");

            Assert.Equal("memory", properties.GetProperty("k"));

            File.WriteAllText(PropertiesFile, "k = changed\n");
            // Moving the write time a minute ahead makes the change visible even if both writes
            // landed within the same timestamp.
            File.SetLastWriteTime(PropertiesFile, DateTime.Now.AddMinutes(1));

            // The reload replaces the in-memory value with the file's.
            Assert.Equal("changed", properties.GetProperty("k"));
        }

        [Fact]
        public void SavedPropertiesAreReadBackFromTheFile()
        {
            // "kept: 1" uses a colon separator, and the comment line must not become a key.
            File.WriteAllText(PropertiesFile, "# saved\nkept: 1\n");
            var properties = new FileProperties(false);
            // The surrounding spaces are dropped when the value is read back.
            properties.SetProperty("added", " two words ");
            properties.SaveProperties(null);

            var loaded = new FileProperties(false);

            Assert.Equal(1, loaded.GetIntegerProperty("kept"));
            Assert.Equal("two words", loaded.GetProperty("added"));

            var stored = new Properties();
            stored.SetProperty("path", @"C:\dir\temp");
            stored.SetProperty("folder", @"C:\dir\");
            var stream = new MemoryStream();
            // Backslashes are escaped on store and unescaped on load.
            stored.Store(stream, "Saved by x");
            var reloaded = new Properties();
            reloaded.Load(new MemoryStream(stream.ToArray()));
            Assert.Equal(@"C:\dir\temp", reloaded.GetProperty("path"));
            // The trailing backslash is not mistaken for a line continuation.
            Assert.Equal(@"C:\dir\", reloaded.GetProperty("folder"));
            // Only the two properties are counted; the header comment adds nothing.
            Assert.Equal(2, reloaded.Count);
        }

        [Fact]
        public void AMissingFileGivesTheEmbeddedDefaults()
        {
            // With no file in the folder, the embedded timeout of 5000 applies.
            Assert.Equal(5000, new FileProperties(false).GetIntegerProperty(DiffusionProperties.connectionTimeout));
        }

        [Fact]
        public void PropertiesLoadSeparatorsCommentsAndContinuedLines()
        {
            var properties = new Properties();
            // The lines cover leading spaces with spaces around '=', a ':' separator, a plain
            // whitespace separator, a line ending in '\' continued with its next line's leading
            // spaces dropped, a \t escape, a repeated key and an empty key.
            properties.Load(new StringReader("# comment\n  a = 1\nb:2\nc 3\nd = long \\\n    value\ne=tab\\there\n# again\na = 1\n=x\n"));

            Assert.Equal("1", properties.GetProperty("a"));
            Assert.Equal("2", properties.GetProperty("b"));
            Assert.Equal("3", properties.GetProperty("c"));
            Assert.Equal("long value", properties.GetProperty("d"));
            Assert.Equal("tab\there", properties.GetProperty("e"));
            Assert.Equal("x", properties.GetProperty(""));
            // The repeated "a" is counted once, so the total is a, b, c, d, e and the empty key.
            Assert.Equal(6, properties.Count);
        }

        [Fact]
        public void JavaPropertiesStoreAndLoadEscapedKeysAndValuesOverTheirDefaults()
        {
            var stored = new JavaProperties();
            // The key holds spaces, '=' and ':', which must be escaped in a key. The value starts
            // with a space and holds '#', '!', a tab and non-ASCII characters.
            stored.SetProperty("key with = and :", " a#b!c\t\u00e9\u20ac");
            var stream = new MemoryStream();
            stored.Store(stream, "header");

            var defaults = new JavaProperties();
            defaults.SetProperty("other", "default");
            // Keys that are missing here are looked up in the defaults.
            var loaded = new JavaProperties(defaults);
            loaded.Load(new MemoryStream(stream.ToArray()));

            Assert.Equal(" a#b!c\t\u00e9\u20ac", loaded.GetProperty("key with = and :"));
            Assert.Equal("default", loaded.GetProperty("other"));
            // Keys lists only the stored key, while "other" still resolves through the defaults.
            Assert.Single(loaded.Keys);
            loaded.SetProperty("other", "own");
            var names = loaded.PropertyNames();
            // After "other" is set locally it is listed once, not twice, giving exactly two names.
            Assert.True(names.MoveNext() && names.MoveNext() && !names.MoveNext());
        }

        [Fact]
        public void PropertyHandlerTrimsValuesAndRejectsWrongOnes()
        {
            var properties = new Properties();
            properties.SetProperty("n", " 10 ");
            properties.SetProperty("blank", "  ");
            properties.SetProperty("mode", "x");
            var handler = new PropertyHandlerImpl(properties);

            // " 10 " is trimmed before it is parsed.
            Assert.Equal(10, handler.GetIntegerProperty("n"));
            // An all-blank value counts as missing, so the default is returned.
            Assert.Equal("def", handler.GetProperty("blank", "def"));
            // The arguments after the name are the default, then the permitted values. "x" matches
            // "X" without regard to case, and the permitted spelling "X" is returned.
            Assert.Equal("X", handler.GetProperty("mode", "a", "a", "X"));
            var wrong = Assert.Throws<DiffusionPropertyException>(() => handler.GetProperty("mode", "a", "a", "b"));
            Assert.Equal("Property 'mode' value 'x' is not one of the permitted values - 'a','b'", wrong.Message);
            // "x" cannot be read as an integer.
            Assert.Throws<DiffusionPropertyException>(() => handler.GetIntegerProperty("mode"));
            // A blank value does not satisfy a mandatory property.
            Assert.Throws<DiffusionPropertyException>(() => handler.GetMandatoryProperty("blank"));
        }
    }
}
