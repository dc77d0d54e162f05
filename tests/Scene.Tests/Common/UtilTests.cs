/*
 * Checks three helpers from the common utility library: the sort-key generator that places a new
 * key between two neighbours, the formatter that must never throw on a bad format, and the
 * properties reader and writer. The constructor runs the process-wide setup from TestRoot before
 * any test. The sort-key test grows one list by random inserts and checks order after each step.
 * The property tests write a real file into a fresh temp folder and remove that folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zalritia.Common.Util;

namespace Scene.Tests.Common
{
    public class UtilTests
    {
        public UtilTests()
        {
            // PropertyFile builds its regex through FrameworkBridge, which the program sets up first.
            TestRoot.Ensure();
        }

        /// <summary>
        /// LogicUtil.GetSortKey and the folder registration insert keys at the head, between two
        /// neighbours and after the last; the stored keys must stay in ordinal order.
        /// </summary>
        [Fact]
        public void SortKeys_AlwaysSortBetweenTheirNeighbours()
        {
            // Starts from one key made with no neighbours, so every later insert has at least one
            // neighbour in the list.
            var keys = new List<string> { RxSortKeyUtil.GetSortKey(null, null) };
            // A fixed seed gives the same positions on every run, so a failing sequence can be
            // reproduced.
            var random = new Random(20240601);
            for (int i = 0; i < 500; i++)
            {
                // Head and tail are drawn often, because repeated edge inserts make the longest keys.
                int pos = i % 5 == 0 ? 0 : i % 5 == 1 ? keys.Count : random.Next(keys.Count + 1);
                // pos runs from 0 to Count inclusive; at 0 there is no previous key and at Count
                // no next key, which are the null cases GetSortKey accepts (e.g. pos 0 with 3 keys
                // gives prev null, next keys[0]).
                string prev = pos > 0 ? keys[pos - 1] : null;
                string next = pos < keys.Count ? keys[pos] : null;
                string key = RxSortKeyUtil.GetSortKey(prev, next);
                // Order here is ordinal, not culture-aware; the message shows the offending pair
                // on failure.
                Assert.True(prev == null || string.CompareOrdinal(prev, key) < 0, prev + " < " + key);
                Assert.True(next == null || string.CompareOrdinal(key, next) < 0, key + " < " + next);
                keys.Insert(pos, key);
            }
            // After the 500 inserts the 501 keys, as built, must equal their ordinal sort.
            Assert.Equal(keys.OrderBy(k => k, StringComparer.Ordinal), keys);
        }

        /// <summary>
        /// In each pair next is not ordinally greater than prev, so no key can lie between them.
        /// </summary>
        [Theory]
        [InlineData("b", "a")]
        [InlineData("V", "V")]
        [InlineData("V", "")]
        public void SortKey_RejectsNeighboursOutOfOrder(string prev, string next)
        {
            Assert.Throws<ArgumentException>(() => RxSortKeyUtil.GetSortKey(prev, next));
        }

        /// <summary>
        /// A well-formed format is filled normally (3 and 5 into {0} and {1}); an unclosed brace,
        /// an index past the two arguments or a bad alignment instead returns the format unchanged,
        /// followed by the arguments in brackets.
        /// </summary>
        [Theory]
        [InlineData("Copied {0} of {1}.", "Copied 3 of 5.")]
        [InlineData("Copied {0} of {1.", "Copied {0} of {1. [3, 5]")]
        [InlineData("Copied {2} files.", "Copied {2} files. [3, 5]")]
        [InlineData("Copied {0,x} files.", "Copied {0,x} files. [3, 5]")]
        public void SafeFormat_NeverThrows_AndKeepsTextAndArgumentsOnABadFormat(string format, string expected)
        {
            Assert.Equal(expected, RxStringUtil.SafeFormat(format, 3, 5));
        }

        /// <summary>
        /// FileSceneConfig and UserSettingsImpl read scene.conf with PropertyFile, change one key
        /// and write the whole file back.
        /// </summary>
        [Fact]
        public void PropertyFile_LoadAndSave_KeepsCommentsOrderAndEscapedValues()
        {
            // Each run writes into its own temp folder, removed in finally even when an assert
            // fails.
            var dir = TestRoot.NewTempDir();
            try
            {
                var path = Path.Combine(dir, "scene.conf");
                // The input holds a comment, a blank line, a value with a trailing space, and a
                // value with an escaped colon, escaped backslashes and non-ASCII characters.
                File.WriteAllText(path, "# Scene settings\n\nserver = http://127.0.0.1:5080/rest/1 \nlang=ja\nfolder=C\\:\\\\Users\\\\写真\n", RxStringUtil.UTF8NoBOM);

                var props = new PropertyFile();
                props.Load(File.ReadAllText(path, RxStringUtil.UTF8NoBOM));
                // The trailing space after the server value is not part of the value, and the
                // FOLDER lookup shows that key lookup ignores case.
                Assert.Equal("http://127.0.0.1:5080/rest/1", props["server"]);
                Assert.Equal(@"C:\Users\写真", props["FOLDER"]);
                // A missing key reads as null rather than throwing.
                Assert.Null(props["missing"]);

                // Changing an existing key keeps its place; the new caption key is added after the
                // last key, as the order check below expects.
                props["lang"] = "en";
                // The caption has leading and trailing spaces, an '=', a tab, a '#' and non-ASCII
                // characters, yet must be saved as ASCII and read back unchanged.
                props["caption"] = " Tōkyō = photos\t#1 ";
                File.WriteAllText(path, props.Save(), RxStringUtil.UTF8NoBOM);

                var saved = File.ReadAllText(path, RxStringUtil.UTF8NoBOM);
                // Non-ASCII characters must be written as escapes, so every saved char is below
                // 128.
                Assert.All(saved, c => Assert.True(c < 128, "saved text is ASCII"));
                var lines = saved.Split('\n');
                Assert.Equal("# Scene settings", lines[0]);
                Assert.Equal("", lines[1]);
                // Past the comment and blank line, keys keep the file's order with the new key
                // last; each key is the text before the first '=' on its line.
                Assert.Equal(new[] { "server", "lang", "folder", "caption" }, lines.Skip(2).Where(l => l.Length > 0).Select(l => l.Substring(0, l.IndexOf('='))));

                var reread = new PropertyFile();
                reread.Load(saved);
                Assert.Equal("http://127.0.0.1:5080/rest/1", reread["server"]);
                Assert.Equal("en", reread["lang"]);
                Assert.Equal(@"C:\Users\写真", reread["folder"]);
                Assert.Equal(" Tōkyō = photos\t#1 ", reread["caption"]);
                // Saving the reread content must give the same text, so load and save are stable
                // after one round.
                Assert.Equal(saved, reread.Save());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("lang=ja\nserver http://x\n", "lineNo=2")]
        [InlineData("lang=ja\nname=\\u12\n", "lineNo=2")]
        [InlineData("=value\n", "lineNo=1")]
        public void PropertyFile_Load_RejectsABrokenLine_NamingIt(string content, string where)
        {
            var ex = Assert.Throws<ArgumentException>(() => new PropertyFile().Load(content));
            Assert.Contains(where, ex.Message);
        }
    }
}
